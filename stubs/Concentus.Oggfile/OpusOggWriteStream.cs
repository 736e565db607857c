// Stand-in for Concentus.Oggfile's OpusOggWriteStream: packs Concentus-encoded 20 ms Opus frames into Ogg pages (RFC 7845).
using System.Buffers.Binary;
using System.Text;

namespace Concentus.Oggfile;

public class OpusOggWriteStream
{
    private readonly IOpusEncoder _encoder;
    private readonly Stream _output;
    private readonly bool _leaveOpen;
    private readonly int _frameSize, _frame48, _preSkip48;
    private readonly short[] _frame;
    private readonly byte[] _packet = new byte[4000];
    private readonly List<byte[]> _pagePackets = new();
    private readonly uint _serial = (uint)Random.Shared.Next();
    private uint _sequence;
    private int _frameFill, _lacing;
    private long _inputSamples, _granule;

    public OpusOggWriteStream(IOpusEncoder encoder, Stream output, OpusTags tags, int inputSampleRate, int resamplerQuality, bool leaveOpen = false)
    {
        // Unlike Concentus.Oggfile, which resamples input given at another rate, this stub throws,
        // and resamplerQuality is never used.
        if (inputSampleRate != encoder.SampleRate)
            throw new NotSupportedException("Input sample rate must match the encoder sample rate.");
        _encoder = encoder;
        _output = output;
        _leaveOpen = leaveOpen;
        _frameSize = encoder.SampleRate / 50;
        _frame48 = 960;
        _preSkip48 = encoder.Lookahead * 48000 / encoder.SampleRate;
        _frame = new short[_frameSize * encoder.NumChannels];

        var head = new byte[19];
        "OpusHead"u8.CopyTo(head);
        head[8] = 1;
        head[9] = (byte)encoder.NumChannels;
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(10), (ushort)_preSkip48);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(12), (uint)inputSampleRate);
        OggPage.Write(output, OggPage.Bos, 0, _serial, _sequence++, [head]);

        var vendor = Encoding.UTF8.GetBytes(encoder.GetVersionString());
        // The tags argument is ignored: the comment list here is always empty, whereas the library
        // writes the given tags.
        var comments = new byte[16 + vendor.Length]; // vendor string, then a zero user-comment count
        "OpusTags"u8.CopyTo(comments);
        BinaryPrimitives.WriteUInt32LittleEndian(comments.AsSpan(8), (uint)vendor.Length);
        vendor.CopyTo(comments, 12);
        OggPage.Write(output, 0, 0, _serial, _sequence++, [comments]);
    }

    public void WriteSamples(short[] data, int offset, int count)
    {
        _inputSamples += count / _encoder.NumChannels;
        while (count > 0)
        {
            int n = Math.Min(count, _frame.Length - _frameFill);
            Array.Copy(data, offset, _frame, _frameFill, n);
            _frameFill += n;
            offset += n;
            count -= n;
            if (_frameFill == _frame.Length) EncodeFrame();
        }
    }

    /// <summary>Encodes the zero-padded tail plus enough silence to flush the encoder delay, then writes the EOS page.</summary>
    public void Finish()
    {
        long end = _preSkip48 + _inputSamples * 48000 / _encoder.SampleRate;
        while (_granule < end) EncodeFrame();
        FlushPage(OggPage.Eos, end);
        _output.Flush();
        if (!_leaveOpen) _output.Dispose();
    }

    private void EncodeFrame()
    {
        Array.Clear(_frame, _frameFill, _frame.Length - _frameFill);
        _frameFill = 0;
        int length = _encoder.Encode(_frame, _frameSize, _packet, _packet.Length);
        if (_lacing + OggPage.LacingCount(length) > 255 || _pagePackets.Count == 50) FlushPage(0, _granule); // pages of at most 1 s
        _pagePackets.Add(_packet[..length]);
        _lacing += OggPage.LacingCount(length);
        _granule += _frame48;
    }

    private void FlushPage(byte flags, long granule)
    {
        OggPage.Write(_output, flags, granule, _serial, _sequence++, _pagePackets);
        _pagePackets.Clear();
        _lacing = 0;
    }
}
