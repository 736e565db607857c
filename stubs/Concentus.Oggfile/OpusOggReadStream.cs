// Stand-in for Concentus.Oggfile's OpusOggReadStream: splits Ogg pages into Opus packets and decodes them with Concentus,
// dropping the OpusHead pre-skip and trimming the end to the final granule position (RFC 7845 §4).
using System.Buffers.Binary;

namespace Concentus.Oggfile;

public class OpusOggReadStream
{
    private readonly IOpusDecoder _decoder;
    private readonly Stream _input;
    private readonly Queue<(byte[] Packet, long EndGranule)> _packets = new();
    private readonly List<byte> _partial = new();
    private readonly short[] _pcm;
    private int _headers, _skip;
    private long _position48;
    private bool _ended;

    public OpusOggReadStream(IOpusDecoder decoder, Stream oggStream)
    {
        _decoder = decoder;
        _input = oggStream;
        _pcm = new short[decoder.SampleRate * 120 / 1000 * decoder.NumChannels];
    }

    public bool HasNextPacket
    {
        get
        {
            while (_packets.Count == 0 && !_ended)
            {
                if (OggPage.Read(_input) is not { } page) { _ended = true; break; }
                var complete = new List<byte[]>();
                int pos = 0;
                foreach (var l in page.Lacing)
                {
                    _partial.AddRange(page.Body.AsSpan(pos, l));
                    pos += l;
                    if (l < 255) { complete.Add(_partial.ToArray()); _partial.Clear(); }
                }
                bool eos = (page.Flags & OggPage.Eos) != 0;
                for (int i = 0; i < complete.Count; i++)
                {
                    if (_headers < 2)
                    {
                        if (_headers++ == 0)
                            _skip = BinaryPrimitives.ReadUInt16LittleEndian(complete[i].AsSpan(10)) * _decoder.SampleRate / 48000;
                        continue;
                    }
                    _packets.Enqueue((complete[i], eos && i == complete.Count - 1 ? page.Granule : long.MaxValue));
                }
                _ended = eos;
            }
            return _packets.Count > 0;
        }
    }

    public short[] DecodeNextPacket()
    {
        if (!HasNextPacket) return null;
        var (packet, end) = _packets.Dequeue();
        int channels = _decoder.NumChannels, rate = _decoder.SampleRate;
        int n = _decoder.Decode(packet, _pcm, _pcm.Length / channels, false);
        _position48 += (long)n * 48000 / rate;
        int keep = _position48 > end ? Math.Max(0, n - (int)((_position48 - end) * rate / 48000)) : n;
        int skip = Math.Min(_skip, keep);
        _skip -= skip;
        return _pcm.AsSpan(skip * channels, (keep - skip) * channels).ToArray();
    }
}
