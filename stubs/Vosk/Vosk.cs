// Stands in for the Vosk package (Vosk, Model, VoskRecognizer): grammar-restricted recognition is handed on to
// Debian's pocketsphinx 0.8 (libpocketsphinx3, model pocketsphinx-en-us). A Model directory holds the acoustic
// model in en-us/ and the dictionary cmudict-en-us.dict, i.e. a copy or symlink of /usr/share/pocketsphinx/model/en-us.
// Results are Vosk-shaped JSON; "[unk]" in the grammar becomes a phone loop whose words are left out of the text.
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Vosk;

public static class Vosk
{
    public static void SetLogLevel(int level)
    {
        // Only a negative level has an effect here, turning logging off. Vosk also raises
        // verbosity for positive levels.
        if (level < 0)
        {
            Native.err_set_logfp(IntPtr.Zero);
        }
    }
}

public class Model : IDisposable
{
    internal readonly string HmmPath;
    internal readonly string DictPath;

    public Model(string modelPath)
    {
        HmmPath = Path.Combine(modelPath, "en-us");
        DictPath = Path.Combine(modelPath, "cmudict-en-us.dict");
        if (!File.Exists(Path.Combine(HmmPath, "mdef")) || !File.Exists(DictPath))
        {
            throw new Exception($"Failed to create a model from {modelPath}");
        }
    }

    /// <summary>
    /// This stub holds no native model, so there is nothing to free, unlike Vosk's Model.
    /// </summary>
    public void Dispose()
    {
    }
}

public class VoskRecognizer : IDisposable
{
    private const string GarbagePrefix = "unkphone";
    private static readonly string[] Phones = "AA AE AH AO AW AY B CH D DH EH ER EY F G HH IH IY JH K L M N NG OW OY P R S SH T TH UH UW V W Y Z ZH".Split(' ');

    private readonly float _sampleRate;
    private IntPtr _ps;
    private bool _words;
    private bool _speechSeen;
    private long _samplesFed;
    private long _uttStartSample;

    public VoskRecognizer(Model model, float sampleRate, string grammarJson)
    {
        _sampleRate = sampleRate;
        var grammar = JsonDocument.Parse(grammarJson).RootElement.EnumerateArray()
            .Select(e => string.Join(' ', (e.GetString() ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))).ToList();
        // "[unk]" becomes a loop of one-phone words, kept in check by a low word insertion penalty; fillers are
        // left out so that silence and noise words do not swallow speech.
        bool garbage = grammar.Remove("[unk]");
        string[] args = ["-hmm", model.HmmPath, "-dict", model.DictPath, "-samprate", sampleRate.ToString(System.Globalization.CultureInfo.InvariantCulture),
            .. garbage ? new[] { "-wip", "1e-3", "-fsgusefiller", "no", "-beam", "1e-200", "-pbeam", "1e-200", "-wbeam", "1e-200" } : []];
        IntPtr config = Native.cmd_ln_parse_r(IntPtr.Zero, Native.ps_args(), args.Length, args, 1);
        _ps = config == IntPtr.Zero ? IntPtr.Zero : Native.ps_init(config);
        Native.cmd_ln_free_r(config);
        if (_ps == IntPtr.Zero)
        {
            throw new Exception("Failed to create a recognizer");
        }

        var alternatives = grammar.Where(p => p.Length > 0 && p.Split(' ').All(InDictionary)).ToList();
        if (garbage)
        {
            foreach (string phone in Phones)
            {
                Native.ps_add_word(_ps, GarbagePrefix + phone.ToLowerInvariant(), phone, 0);
                alternatives.Add(GarbagePrefix + phone.ToLowerInvariant());
            }
        }
        string jsgf = $"#JSGF V1.0;\ngrammar vosk;\npublic <utt> = ( {string.Join(" | ", alternatives)} )*;\n";
        if (alternatives.Count == 0 || Native.ps_set_jsgf_string(_ps, "vosk", jsgf) < 0 || Native.ps_set_search(_ps, "vosk") < 0)
        {
            Dispose();
            throw new Exception("Failed to set the grammar");
        }
        Restart();
    }

    public void SetWords(bool words) => _words = words;

    /// <summary>Returns true once speech has been followed by silence (an endpoint); Result() then ends the utterance.</summary>
    public bool AcceptWaveform(byte[] data, int len)
    {
        var samples = new short[len / 2];
        Buffer.BlockCopy(data, 0, samples, 0, samples.Length * 2);
        Native.ps_process_raw(_ps, samples, (UIntPtr)samples.Length, 0, 0);
        _samplesFed += samples.Length;
        bool inSpeech = Native.ps_get_in_speech(_ps) != 0;
        _speechSeen |= inSpeech;
        return _speechSeen && !inSpeech;
    }

    public string PartialResult() => JsonSerializer.Serialize(new Dictionary<string, string> { ["partial"] = string.Join(' ', Words().Select(w => w.Word)) });

    public string Result() => FinalResult();

    public string FinalResult()
    {
        Native.ps_end_utt(_ps);
        var words = Words();
        var result = new Dictionary<string, object>();
        if (_words)
        {
            // These entries lack the conf field that Vosk gives each word.
            result["result"] = words.Select(w => new Dictionary<string, object> { ["word"] = w.Word, ["start"] = w.Start, ["end"] = w.End }).ToList();
        }
        result["text"] = string.Join(' ', words.Select(w => w.Word));
        Restart();
        return JsonSerializer.Serialize(result);
    }

    public void Reset()
    {
        Native.ps_end_utt(_ps);
        Restart();
    }

    private void Restart()
    {
        Native.ps_start_utt(_ps);
        _speechSeen = false;
        _uttStartSample = _samplesFed;
    }

    public void Dispose()
    {
        if (_ps != IntPtr.Zero)
        {
            Native.ps_free(_ps);
            _ps = IntPtr.Zero;
        }
    }

    private bool InDictionary(string word)
    {
        IntPtr phones = Native.ps_lookup_word(_ps, word);
        Native.ckd_free(phones);
        return phones != IntPtr.Zero;
    }

    // Word segments of the current hypothesis, without silences, fillers and phone-loop words; times in seconds.
    private List<(string Word, double Start, double End)> Words()
    {
        var words = new List<(string, double, double)>();
        double offset = _uttStartSample / (double)_sampleRate;
        for (IntPtr seg = Native.ps_seg_iter(_ps); seg != IntPtr.Zero; seg = Native.ps_seg_next(seg))
        {
            string word = Marshal.PtrToStringUTF8(Native.ps_seg_word(seg)) ?? "";
            int paren = word.IndexOf('(');
            word = paren > 0 ? word[..paren] : word;
            if (word.Length == 0 || word[0] is '<' or '[' or '(' || word.StartsWith(GarbagePrefix, StringComparison.Ordinal))
            {
                continue;
            }
            Native.ps_seg_frames(seg, out int sf, out int ef);
            words.Add((word, Math.Round(offset + sf / 100.0, 2), Math.Round(offset + (ef + 1) / 100.0, 2)));
        }
        return words;
    }
}

internal static class Native
{
    private const string Ps = "libpocketsphinx.so.3";
    private const string Sb = "libsphinxbase.so.3";

    [DllImport(Sb)] public static extern void err_set_logfp(IntPtr stream);
    [DllImport(Sb)] public static extern IntPtr cmd_ln_parse_r(IntPtr inout, IntPtr defn, int argc, string[] argv, int strict);
    [DllImport(Sb)] public static extern int cmd_ln_free_r(IntPtr cmdln);
    [DllImport(Sb)] public static extern void ckd_free(IntPtr ptr);
    [DllImport(Ps)] public static extern IntPtr ps_args();
    [DllImport(Ps)] public static extern IntPtr ps_init(IntPtr config);
    [DllImport(Ps)] public static extern int ps_free(IntPtr ps);
    [DllImport(Ps)] public static extern IntPtr ps_lookup_word(IntPtr ps, string word);
    [DllImport(Ps)] public static extern int ps_add_word(IntPtr ps, string word, string phones, int update);
    [DllImport(Ps)] public static extern int ps_set_jsgf_string(IntPtr ps, string name, string jsgf);
    [DllImport(Ps)] public static extern int ps_set_search(IntPtr ps, string name);
    [DllImport(Ps)] public static extern int ps_start_utt(IntPtr ps);
    [DllImport(Ps)] public static extern int ps_process_raw(IntPtr ps, short[] data, UIntPtr nSamples, int noSearch, int fullUtt);
    [DllImport(Ps)] public static extern int ps_end_utt(IntPtr ps);
    [DllImport(Ps)] public static extern byte ps_get_in_speech(IntPtr ps);
    [DllImport(Ps)] public static extern IntPtr ps_seg_iter(IntPtr ps);
    [DllImport(Ps)] public static extern IntPtr ps_seg_next(IntPtr seg);
    [DllImport(Ps)] public static extern IntPtr ps_seg_word(IntPtr seg);
    [DllImport(Ps)] public static extern void ps_seg_frames(IntPtr seg, out int sf, out int ef);
}
