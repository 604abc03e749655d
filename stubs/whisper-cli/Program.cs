// STAND-IN for whisper.cpp's command-line engine, whisper-cli, whose binary and model can't be
// had here. It takes the real one's arguments (-m model -f file.wav -l lang -t/-p/-bs/-bo/...,
// -otxt/-oj/-ojf, -of outbase, -np, -nt) and writes the same outputs: segments on stdout
// ("[00:00:00.000 --> 00:00:02.500]   text"), <outbase>.txt and <outbase>.json (with -ojf the
// tokens and their probabilities too), <outbase> defaulting to the input path as with the real
// one. It does not recognise speech: it measures the WAV's samples itself, and answers nothing
// for a WAV with no voiced samples, else the text of the environment variable
// SELVILOR_WHISPER_STUB_TEXT (default below), one segment per sentence, spread over the voiced
// stretch of the WAV. The model file must exist, as the real engine must load it; its content is
// not read. Exit codes as the real one: 2 no input file, 3 model not loadable, 1 bad argument.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WhisperCliStandIn;

internal static class Program
{
    private const string TextVariable = "SELVILOR_WHISPER_STUB_TEXT";
    private const string DefaultText = "This is the stand-in transcript.";

    /// <summary>20 ms frames whose RMS reaches 0.01 of full scale (about -40 dBFS) count as voiced.</summary>
    private const int FrameMs = 20;
    private const double VoicedRms = 0.01;

    /// <summary>
    /// Each option here has its value read and then dropped, so settings such as -t threads or -bs
    /// beam size change nothing, whereas the real engine applies them.
    /// </summary>
    private static readonly HashSet<string> ValueOptions = new(StringComparer.Ordinal)
    {
        "-t", "--threads", "-p", "--processors", "-ot", "--offset-t", "-on", "--offset-n",
        "-d", "--duration", "-mc", "--max-context", "-ml", "--max-len", "-bo", "--best-of",
        "-bs", "--beam-size", "-ac", "--audio-ctx", "-wt", "--word-thold", "-et", "--entropy-thold",
        "-lpt", "--logprob-thold", "-tp", "--temperature", "-tpi", "--temperature-inc",
        "--prompt", "-dev", "--device", "-fp", "--font-path", "-oved", "--ov-e-device",
    };

    /// <summary>
    /// These flags are accepted and ignored: -tr gives no translation, -di gives no speaker marks,
    /// and the -ovtt, -osrt, -olrc and -ocsv files are never written, unlike in the real engine.
    /// </summary>
    private static readonly HashSet<string> Flags = new(StringComparer.Ordinal)
    {
        "-np", "--no-prints", "-nt", "--no-timestamps", "-pp", "--print-progress",
        "-pc", "--print-colors", "-ps", "--print-special", "-fa", "--flash-attn",
        "-nfa", "--no-flash-attn", "-nf", "--no-fallback", "-ng", "--no-gpu", "-tr", "--translate",
        "-di", "--diarize", "-sow", "--split-on-word", "-debug", "--debug-mode", "-dl", "--detect-language",
        "-ovtt", "--output-vtt", "-osrt", "--output-srt", "-olrc", "--output-lrc", "-ocsv", "--output-csv",
    };

    private static int Main(string[] args)
    {
        string model = "models/ggml-base.en.bin";
        string language = "en";
        var inputs = new List<string>();
        var outBases = new List<string>();
        bool txt = false, json = false, jsonFull = false, noPrints = false, noTimestamps = false;

        for (int i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (!arg.StartsWith("-", StringComparison.Ordinal))
            {
                inputs.Add(arg);
                continue;
            }

            string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("missing value for " + arg);
            try
            {
                switch (arg)
                {
                    case "-m" or "--model": model = Value(); break;
                    case "-f" or "--file": inputs.Add(Value()); break;
                    case "-l" or "--language": language = Value(); break;
                    case "-of" or "--output-file": outBases.Add(Value()); break;
                    case "-otxt" or "--output-txt": txt = true; break;
                    case "-oj" or "--output-json": json = true; break;
                    case "-ojf" or "--output-json-full": json = jsonFull = true; break;
                    case "-np" or "--no-prints": noPrints = true; break;
                    case "-nt" or "--no-timestamps": noTimestamps = true; break;
                    default:
                        if (ValueOptions.Contains(arg)) Value();
                        else if (!Flags.Contains(arg)) throw new ArgumentException("unknown argument: " + arg);
                        break;
                }
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine("error: " + ex.Message);
                return 1;
            }
        }

        if (inputs.Count == 0)
        {
            Console.Error.WriteLine("error: no input files specified");
            return 2;
        }

        if (!File.Exists(model))
        {
            Console.Error.WriteLine($"whisper_init_from_file_with_params_no_state: failed to open '{model}'");
            Console.Error.WriteLine("error: failed to initialize whisper context");
            return 3;
        }

        if (!noPrints)
            Console.Error.WriteLine($"whisper stand-in: model '{model}' (not read), language '{language}'");

        for (int f = 0; f < inputs.Count; f++)
        {
            var input = inputs[f];
            var outBase = f < outBases.Count && outBases[f].Length > 0 ? outBases[f] : input;

            (long StartMs, long EndMs)? voiced;
            try
            {
                voiced = MeasureVoicedStretch(input);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"error: failed to read audio file '{input}' ({ex.Message})");
                continue;
            }

            var text = Environment.GetEnvironmentVariable(TextVariable);
            var segments = voiced is { } span
                ? Spread(string.IsNullOrWhiteSpace(text) ? DefaultText : text!, span.StartMs, span.EndMs)
                : new List<Segment>();

            foreach (var seg in segments)
                Console.WriteLine(noTimestamps ? seg.Text : $"[{Stamp(seg.FromMs, '.')} --> {Stamp(seg.ToMs, '.')}]  {seg.Text}");

            // With -l auto the reported language is always en, whereas the real engine detects the
            // language from the audio.
            var detected = language == "auto" ? "en" : language;
            if (txt)
                Save(outBase + ".txt", string.Concat(segments.Select(s => s.Text + "\n")), noPrints);
            if (json)
                Save(outBase + ".json", Json(segments, model, language, detected, jsonFull), noPrints);
        }

        return 0;
    }

    private sealed class Segment(long fromMs, long toMs, string text)
    {
        public long FromMs { get; } = fromMs;
        public long ToMs { get; } = toMs;
        public string Text { get; } = text;
    }

    /// <summary>
    /// First to last voiced 20 ms frame of the WAV (all channels mixed), or null when no frame is
    /// voiced. Reads 8/16/24/32-bit PCM and 32-bit float WAVs.
    /// </summary>
    private static (long StartMs, long EndMs)? MeasureVoicedStretch(string path)
    {
        var (samples, rate) = ReadWav(path);
        var frame = Math.Max(1, rate * FrameMs / 1000);
        long first = -1, last = -1;
        for (long start = 0, index = 0; start < samples.Length; start += frame, index++)
        {
            var end = Math.Min(samples.Length, start + frame);
            double sum = 0;
            for (long i = start; i < end; i++)
                sum += samples[i] * samples[i];
            if (Math.Sqrt(sum / (end - start)) < VoicedRms)
                continue;
            if (first < 0) first = index;
            last = index;
        }

        if (first < 0)
            return null;
        var endMs = Math.Min((last + 1) * FrameMs, samples.Length * 1000L / rate);
        return (first * FrameMs, endMs);
    }

    private static (float[] Samples, int Rate) ReadWav(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        if (new string(reader.ReadChars(4)) != "RIFF")
            throw new InvalidDataException("not a RIFF file");
        reader.ReadInt32();
        if (new string(reader.ReadChars(4)) != "WAVE")
            throw new InvalidDataException("not a WAVE file");

        int format = 0, channels = 0, rate = 0, bits = 0;
        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            var id = new string(reader.ReadChars(4));
            var size = reader.ReadInt32();
            var next = reader.BaseStream.Position + size + (size & 1);
            if (id == "fmt ")
            {
                format = reader.ReadUInt16();
                channels = reader.ReadUInt16();
                rate = reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadUInt16();
                bits = reader.ReadUInt16();
                // WAVE_FORMAT_EXTENSIBLE: the real format is the first two bytes of the sub-format GUID.
                if (format == 0xFFFE && size >= 26)
                {
                    reader.ReadBytes(8);
                    format = reader.ReadUInt16();
                }
            }
            else if (id == "data")
            {
                if (channels == 0)
                    throw new InvalidDataException("data before fmt");
                var bytes = reader.ReadBytes((int)Math.Min(size, reader.BaseStream.Length - reader.BaseStream.Position));
                return (Decode(bytes, format, channels, bits), rate);
            }

            reader.BaseStream.Position = Math.Min(next, reader.BaseStream.Length);
        }

        throw new InvalidDataException("no data chunk");
    }

    private static float[] Decode(byte[] bytes, int format, int channels, int bits)
    {
        var bytesPerSample = bits / 8;
        var frames = bytes.Length / (bytesPerSample * channels);
        var samples = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            double mix = 0;
            for (int c = 0; c < channels; c++)
            {
                var o = (f * channels + c) * bytesPerSample;
                mix += (format, bits) switch
                {
                    (3, 32) => BitConverter.ToSingle(bytes, o),
                    (1, 8) => (bytes[o] - 128) / 128.0,
                    (1, 16) => BitConverter.ToInt16(bytes, o) / 32768.0,
                    (1, 24) => ((bytes[o] << 8 | bytes[o + 1] << 16 | bytes[o + 2] << 24) >> 8) / 8388608.0,
                    (1, 32) => BitConverter.ToInt32(bytes, o) / 2147483648.0,
                    _ => throw new InvalidDataException($"unsupported WAV format {format}/{bits}-bit"),
                };
            }

            samples[f] = (float)(mix / channels);
        }

        return samples;
    }

    /// <summary>One segment per sentence, each given a share of the stretch by its length; times on the engine's 10 ms grid.</summary>
    private static List<Segment> Spread(string text, long startMs, long endMs)
    {
        var sentences = Regex.Split(text.Trim(), @"(?<=[.!?…])\s+").Where(s => s.Length > 0).ToList();
        var total = sentences.Sum(s => s.Length);
        var segments = new List<Segment>();
        long done = 0;
        foreach (var sentence in sentences)
        {
            var from = startMs + (endMs - startMs) * done / total;
            done += sentence.Length;
            var to = startMs + (endMs - startMs) * done / total;
            segments.Add(new Segment(from / 10 * 10, to / 10 * 10, " " + sentence));
        }

        return segments;
    }

    private static string Json(List<Segment> segments, string model, string language, string detected, bool full)
    {
        var sb = new StringBuilder();
        sb.Append("{\n\t\"systeminfo\": \"SELVILOR whisper-cli stand-in\",\n");
        // The model block holds fixed values, and so does systeminfo: the real engine reports the
        // loaded model's type and whether it is multilingual, and describes the machine in
        // systeminfo.
        sb.Append("\t\"model\": {\n\t\t\"type\": \"stand-in\",\n\t\t\"multilingual\": true\n\t},\n");
        // translate is written as false even when -tr was passed.
        sb.Append($"\t\"params\": {{\n\t\t\"model\": {Str(model)},\n\t\t\"language\": {Str(language)},\n\t\t\"translate\": false\n\t}},\n");
        sb.Append($"\t\"result\": {{\n\t\t\"language\": {Str(detected)}\n\t}},\n");
        sb.Append("\t\"transcription\": [");
        for (int i = 0; i < segments.Count; i++)
        {
            var seg = segments[i];
            sb.Append(i == 0 ? "\n" : ",\n");
            sb.Append("\t\t{\n");
            sb.Append($"\t\t\t\"timestamps\": {{\n\t\t\t\t\"from\": \"{Stamp(seg.FromMs, ',')}\",\n\t\t\t\t\"to\": \"{Stamp(seg.ToMs, ',')}\"\n\t\t\t}},\n");
            sb.Append($"\t\t\t\"offsets\": {{\n\t\t\t\t\"from\": {seg.FromMs},\n\t\t\t\t\"to\": {seg.ToMs}\n\t\t\t}},\n");
            sb.Append($"\t\t\t\"text\": {Str(seg.Text)}");
            if (full)
            {
                // The tokens are whole words, each keeping its leading spaces, and every one gets
                // the same id and a p of 0.95, while the real engine lists its model's subword
                // tokens with their computed probabilities.
                var tokens = new List<(string Text, int Id, double P)> { ("[_BEG_]", 50365, 0.99) };
                tokens.AddRange(Regex.Matches(seg.Text, @"\s*\S+").Cast<Match>().Select(m => (m.Value, 1000, 0.95)));
                sb.Append(",\n\t\t\t\"tokens\": [");
                for (int t = 0; t < tokens.Count; t++)
                {
                    sb.Append(t == 0 ? "\n" : ",\n");
                    sb.Append($"\t\t\t\t{{\n\t\t\t\t\t\"text\": {Str(tokens[t].Text)},\n\t\t\t\t\t\"id\": {tokens[t].Id},\n");
                    sb.Append($"\t\t\t\t\t\"p\": {tokens[t].P.ToString("0.000000", CultureInfo.InvariantCulture)}\n\t\t\t\t}}");
                }

                sb.Append("\n\t\t\t]");
            }

            sb.Append("\n\t\t}");
        }

        sb.Append(segments.Count == 0 ? "]\n}\n" : "\n\t]\n}\n");
        return sb.ToString();
    }

    private static string Str(string value)
    {
        var sb = new StringBuilder("\"");
        foreach (var c in value)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }

        return sb.Append('"').ToString();
    }

    private static string Stamp(long ms, char separator) =>
        $"{ms / 3600000:00}:{ms / 60000 % 60:00}:{ms / 1000 % 60:00}{separator}{ms % 1000:000}";

    private static void Save(string path, string content, bool noPrints)
    {
        if (!noPrints)
            Console.Error.WriteLine($"output: saving output to '{path}'");
        File.WriteAllText(path, content, new UTF8Encoding(false));
    }
}
