/*
 * Measures how regularly audio frames arrive by timing each Add against the playback length of
 * that frame. Counts and worst-case gaps are kept under a lock for readers on other threads. The
 * first Add after construction or Reset only records a timestamp, and later calls compare against
 * it. Reset clears all statistics.
 */
namespace BrasaVik.Core.Pipeline;

public sealed class CaptureCadenceTracker
{
    private const double BytesPerMs = 32.0;

    private const double LateFactor = 2.0;

    private const int StarvedLateFrameCount = 2;

    private readonly TimeProvider _time;

    private long _lastStamp;

    private bool _hasPrevious;

    private int _frameCount;

    private int _lateFrameCount;

    private double _maxGapMs;

    private double _maxLatenessMs;

    private readonly object _lock = new object();

    public int FrameCount
    {
        get
        {
            lock (_lock)
            {
                return _frameCount;
            }
        }
    }

    public int LateFrameCount
    {
        get
        {
            lock (_lock)
            {
                return _lateFrameCount;
            }
        }
    }

    public double MaxGapMs
    {
        get
        {
            lock (_lock)
            {
                return _maxGapMs;
            }
        }
    }

    public double MaxLatenessMs
    {
        get
        {
            lock (_lock)
            {
                return _maxLatenessMs;
            }
        }
    }

    /// <summary>
    /// Counts late frames since the last Reset, not consecutive ones, so any two late frames make
    /// this true.
    /// </summary>
    public bool IsStarved
    {
        get
        {
            lock (_lock)
            {
                return _lateFrameCount >= 2;
            }
        }
    }

    public CaptureCadenceTracker(TimeProvider? timeProvider = null)
    {
        _time = timeProvider ?? TimeProvider.System;
    }

    public void Add(int frameBytes)
    {
        // The timestamp is taken before the lock, so time spent waiting for the lock is not added
        // to this frame's gap.
        long timestamp = _time.GetTimestamp();
        lock (_lock)
        {
            _frameCount++;
            if (_hasPrevious)
            {
                double gapMs = (timestamp - _lastStamp) * 1000.0 / _time.TimestampFrequency;
                // Frame length uses 32 bytes per millisecond, and a frame is late when the gap
                // exceeds twice that length. For example, a 640-byte frame lasts 20 ms, so a 45 ms
                // gap is late by 25 ms.
                double frameMs = frameBytes / 32.0;
                if (gapMs > _maxGapMs)
                {
                    _maxGapMs = gapMs;
                }

                if (gapMs > frameMs * 2.0)
                {
                    _lateFrameCount++;
                    double latenessMs = gapMs - frameMs;
                    if (latenessMs > _maxLatenessMs)
                    {
                        _maxLatenessMs = latenessMs;
                    }
                }
            }

            _lastStamp = timestamp;
            _hasPrevious = true;
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _hasPrevious = false;
            _lastStamp = 0L;
            _frameCount = 0;
            _lateFrameCount = 0;
            _maxGapMs = 0.0;
            _maxLatenessMs = 0.0;
        }
    }
}
