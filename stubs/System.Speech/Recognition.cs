// Replacement for the Windows speech engine (System.Speech) on Linux: recognition by Debian's
// pocketsphinx_continuous with the models under /usr/share/pocketsphinx/model, every input turned by sox
// into the 16 kHz mono 16-bit WAV that it reads. The microphone is the stand-in WAV file named by
// STUB_MICROPHONE, heard from the start.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Speech.AudioFormat;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace System.Speech.Recognition
{
    public enum RecognizeMode { Single, Multiple }

    public class RecognizerInfo
    {
        internal readonly string Folder;

        internal RecognizerInfo(string folder)
        {
            Folder = folder;
            Culture = new CultureInfo(Path.GetFileName(folder));
            Description = "pocketsphinx " + Culture.Name + " (" + Culture.EnglishName + ")";
        }

        public CultureInfo Culture { get; }
        public string Description { get; }
    }

    public class Choices
    {
        internal readonly List<string> Phrases = new List<string>();

        public void Add(params string[] phrases) { Phrases.AddRange(phrases); }
    }

    public class GrammarBuilder
    {
        internal readonly Choices Choices;

        public GrammarBuilder(Choices alternateChoices) { Choices = alternateChoices; }

        /// <summary>
        /// Culture is stored but never read by this stub. System.Speech checks it and refuses, at
        /// LoadGrammar, a grammar whose culture differs from the recognizer's.
        /// </summary>
        public CultureInfo Culture { get; set; }
    }

    /// <summary>A command list: only its phrases can be recognised.</summary>
    public class Grammar
    {
        internal readonly List<string> Phrases;

        protected Grammar() { }

        public Grammar(GrammarBuilder builder) { Phrases = builder.Choices.Phrases; }
    }

    /// <summary>Free speech, through the model's language model.</summary>
    public class DictationGrammar : Grammar
    {
    }

    public class RecognizedPhrase
    {
        internal RecognizedPhrase(string text, float confidence) { Text = text; Confidence = confidence; }

        public string Text { get; }
        public float Confidence { get; }
    }

    public class RecognitionResult : RecognizedPhrase
    {
        internal RecognitionResult(string text, float confidence) : base(text, confidence)
        {
            // Alternates holds only this result in this stub, while System.Speech can list several
            // candidate phrases.
            Alternates = new ReadOnlyCollection<RecognizedPhrase>(new RecognizedPhrase[] { this });
        }

        public ReadOnlyCollection<RecognizedPhrase> Alternates { get; }
    }

    public class SpeechRecognizedEventArgs : EventArgs
    {
        internal SpeechRecognizedEventArgs(RecognitionResult result) { Result = result; }

        public RecognitionResult Result { get; }
    }

    public class RecognizeCompletedEventArgs : EventArgs
    {
        internal RecognizeCompletedEventArgs(Exception error) { Error = error; }

        public Exception Error { get; }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        private const string ModelRoot = "/usr/share/pocketsphinx/model";
        private static readonly Regex WordLine = new Regex(@"^(\S+) [0-9.]+ [0-9.]+ ([0-9.]+)$");

        private readonly RecognizerInfo recognizer;
        private readonly Dictionary<string, int> settings = new Dictionary<string, int>();
        private Grammar grammar;
        private Func<string, string> input;
        private Process running;

        public SpeechRecognitionEngine(RecognizerInfo recognizerInfo) { recognizer = recognizerInfo; }

        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers()
        {
            var list = new List<RecognizerInfo>();
            if (Directory.Exists(ModelRoot))
                foreach (string folder in Directory.GetDirectories(ModelRoot).OrderBy(f => f, StringComparer.Ordinal))
                    list.Add(new RecognizerInfo(folder));
            return list.AsReadOnly();
        }

        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;

        /// <summary>Sets pocketsphinx's end-of-speech time (-vad_postspeech, in 10 ms frames).</summary>
        public TimeSpan EndSilenceTimeout { get; set; } = TimeSpan.FromSeconds(0.5);

        /// <summary>Has no pocketsphinx counterpart: accepted and kept.</summary>
        public TimeSpan EndSilenceTimeoutAmbiguous { get; set; } = TimeSpan.FromSeconds(0.5);

        /// <summary>
        /// A second call replaces the grammar here, so only the last one is heard. System.Speech
        /// keeps every loaded grammar active together.
        /// </summary>
        public void LoadGrammar(Grammar grammar) { this.grammar = grammar; }

        /// <summary>Has no pocketsphinx counterpart: accepted and kept.</summary>
        public void UpdateRecognizerSetting(string settingName, int updatedValue) { settings[settingName] = updatedValue; }

        // Each input is a step that writes the 16 kHz mono 16-bit WAV for pocketsphinx to the given path.
        public void SetInputToWaveFile(string path)
        {
            input = wav => { ToPocketsphinxWav(wav, path); return wav; };
        }

        public void SetInputToAudioStream(Stream audioSource, SpeechAudioFormatInfo audioFormat)
        {
            input = wav =>
            {
                string raw = Path.ChangeExtension(wav, ".raw");
                // The whole stream is copied to a file before recognition starts, so nothing is
                // heard until the stream ends. System.Speech reads the stream as the audio
                // arrives.
                using (FileStream f = File.Create(raw)) audioSource.CopyTo(f);
                try
                {
                    ToPocketsphinxWav(wav, "-t", "raw", "-r", audioFormat.Rate.ToString(CultureInfo.InvariantCulture), "-e", audioFormat.Bits == AudioBitsPerSample.Eight ? "unsigned-integer" : "signed-integer",
                        "-b", ((int)audioFormat.Bits).ToString(CultureInfo.InvariantCulture), "-c", ((int)audioFormat.Channels).ToString(CultureInfo.InvariantCulture), raw);
                }
                finally { File.Delete(raw); }
                return wav;
            };
        }

        /// <summary>sox turns the source (its format options and file) into the 16 kHz mono 16-bit WAV that pocketsphinx reads.</summary>
        private static void ToPocketsphinxWav(string wav, params string[] source)
        {
            Tools.Run("sox", source.Concat(new[] { "-r", "16000", "-c", "1", "-b", "16", "-e", "signed-integer", wav }).ToArray());
        }

        /// <summary>The stand-in microphone: the WAV file named by STUB_MICROPHONE.</summary>
        public void SetInputToDefaultAudioDevice()
        {
            string heard = Environment.GetEnvironmentVariable("STUB_MICROPHONE");
            if (string.IsNullOrEmpty(heard)) throw new InvalidOperationException("there is no microphone on this computer (STUB_MICROPHONE is not set)");
            SetInputToWaveFile(heard);
        }

        /// <summary>Recognises in the background: SpeechRecognized for each utterance, then RecognizeCompleted.</summary>
        public void RecognizeAsync(RecognizeMode mode)
        {
            // The mode is ignored: the whole input is recognised and every utterance reported,
            // whereas RecognizeMode.Single in System.Speech ends after the first recognition.
            Task.Run(delegate()
            {
                Exception error = null;
                string wav = Tools.TempFile(".wav"), gram = null;
                try
                {
                    input(wav);
                    string model = recognizer.Folder, name = Path.GetFileName(model);
                    var args = new List<string> { "-hmm", Path.Combine(model, name), "-dict", Directory.GetFiles(model, "*.dict").First(), "-infile", wav, "-time", "yes",
                        "-vad_postspeech", ((int)(EndSilenceTimeout.TotalMilliseconds / 10)).ToString(CultureInfo.InvariantCulture) };
                    var spelling = new Dictionary<string, string>();
                    if (grammar.Phrases == null) args.AddRange(new[] { "-lm", Path.Combine(model, name + ".lm.bin") });
                    else
                    {
                        foreach (string phrase in grammar.Phrases) spelling[phrase.ToLowerInvariant()] = phrase;
                        gram = Tools.TempFile(".gram");
                        File.WriteAllText(gram, "#JSGF V1.0;\ngrammar commands;\npublic <command> = " + string.Join(" | ", spelling.Keys) + ";\n");
                        args.AddRange(new[] { "-jsgf", gram });
                    }
                    Process p = running = Tools.Start("pocketsphinx_continuous", args);
                    var log = p.StandardError.ReadToEndAsync();
                    string text = null, line;
                    var posteriors = new List<double>();
                    while ((line = p.StandardOutput.ReadLine()) != null)
                    {
                        Match word = WordLine.Match(line);
                        if (!word.Success) { Report(text); text = line.Trim(); posteriors.Clear(); }
                        else if (!word.Groups[1].Value.StartsWith("<") && !word.Groups[1].Value.StartsWith("[") && !word.Groups[1].Value.StartsWith("+"))
                            posteriors.Add(double.Parse(word.Groups[2].Value, CultureInfo.InvariantCulture));
                    }
                    p.WaitForExit();
                    Report(text);
                    if (p.ExitCode != 0 && running != null)
                        throw new InvalidOperationException(string.Join(" ", log.Result.Split('\n').Where(l => l.StartsWith("ERROR") || l.StartsWith("FATAL"))));
                    // One utterance: its text, spelled as the phrase was added, and the mean posterior of its words.
                    void Report(string heard)
                    {
                        if (string.IsNullOrEmpty(heard)) return;
                        float confidence = posteriors.Count == 0 ? 0 : (float)posteriors.Average();
                        SpeechRecognized?.Invoke(this, new SpeechRecognizedEventArgs(new RecognitionResult(spelling.GetValueOrDefault(heard, heard), confidence)));
                    }
                }
                catch (Exception e) { error = e; }
                finally
                {
                    File.Delete(wav);
                    if (gram != null) File.Delete(gram);
                }
                RecognizeCompleted?.Invoke(this, new RecognizeCompletedEventArgs(error));
            });
        }

        /// <summary>The input is a finished file, so what is under way ends by itself.</summary>
        public void RecognizeAsyncStop() { }

        public void RecognizeAsyncCancel()
        {
            Process p = running;
            running = null;
            // A cancelled run still ends with RecognizeCompleted, and its arguments have no
            // Cancelled flag, unlike those of System.Speech.
            try { p?.Kill(true); } catch (InvalidOperationException) { }
        }

        public void Dispose() { RecognizeAsyncCancel(); }
    }
}
