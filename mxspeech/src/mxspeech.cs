/*
 * Wraps Windows speech and sound recording in a console command: it lists installed recognizers,
 * recognises speech from the microphone or a WAV file, records WAV files, speaks text into a WAV
 * file, and sends recorded audio to the Gemini or OpenAI service for transcription. Main picks the
 * command from the first argument and reports results as key=value lines (status=, text=,
 * confidence=, alt=, language=, engine=) or as a single "ERR:" line, with exit code 0, 1 for an
 * exception and 2 for bad arguments or a missing key. Live recognition falls back to recording a
 * temporary WAV file and recognising that file, and every recording goes through RecordWav, which
 * chooses between MCI and the waveIn API. The environment variables MXREC, MXSPEECH_MARK and
 * MXSPEECH_CLOUD_URL are read on each call and change the recording method, write marker files and
 * redirect cloud requests.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Speech.AudioFormat;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Threading;

/// <summary>
/// Holds no static fields, so each command shares nothing with another except the environment
/// variables and the MCI alias mxrec.
/// </summary>
internal static class MxSpeech
{
    /// <summary>
    /// Sends an MCI command string and returns 0 on success or an MCI error code; Mci wraps it to
    /// throw on failure.
    /// </summary>
    [DllImport("winmm.dll", CharSet = CharSet.Auto)]
    private static extern int mciSendString(string command, System.Text.StringBuilder ret, int retLen, IntPtr cb);

    /// <summary>
    /// Turns an MCI error code into readable text for the exception message.
    /// </summary>
    [DllImport("winmm.dll", CharSet = CharSet.Auto)]
    private static extern bool mciGetErrorString(int err, System.Text.StringBuilder buf, int len);

    /// <summary>
    /// Number of waveIn input devices; RecordWavApi refuses to start when it is below one.
    /// </summary>
    [DllImport("winmm.dll")]
    private static extern int waveInGetNumDevs();

    /// <summary>
    /// Opened with no callback (callback and instance zero, flags 0), so finished buffers are found
    /// by polling the done bit in each header.
    /// </summary>
    [DllImport("winmm.dll")]
    private static extern int waveInOpen(out IntPtr h, uint device, ref WAVEFORMATEX fmt, IntPtr cb, IntPtr inst, uint flags);

    /// <summary>
    /// A header must be prepared before it is queued with waveInAddBuffer, and it must be
    /// unprepared before its memory is freed.
    /// </summary>
    [DllImport("winmm.dll")]
    private static extern int waveInPrepareHeader(IntPtr h, IntPtr hdr, int size);

    [DllImport("winmm.dll")]
    private static extern int waveInUnprepareHeader(IntPtr h, IntPtr hdr, int size);

    [DllImport("winmm.dll")]
    private static extern int waveInAddBuffer(IntPtr h, IntPtr hdr, int size);

    [DllImport("winmm.dll")]
    private static extern int waveInStart(IntPtr h);

    [DllImport("winmm.dll")]
    private static extern int waveInStop(IntPtr h);

    /// <summary>
    /// Reset makes the driver hand back every queued buffer, marked done, with whatever data it has
    /// captured so far.
    /// </summary>
    [DllImport("winmm.dll")]
    private static extern int waveInReset(IntPtr h);

    [DllImport("winmm.dll")]
    private static extern int waveInClose(IntPtr h);

    [DllImport("winmm.dll", CharSet = CharSet.Auto)]
    private static extern int waveInGetErrorText(int err, System.Text.StringBuilder buf, int len);

    /// <summary>
    /// Sequential layout mirrors the native structure, so the field order must stay as it is;
    /// RecordWavApi also copies these same values into the header of the WAV file it writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEFORMATEX
    {
        /// <summary>
        /// 1 is plain PCM, the only format this code asks for.
        /// </summary>
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        /// <summary>
        /// Bytes per sample frame: channels times 2 for 16-bit samples.
        /// </summary>
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        /// <summary>
        /// 0 for PCM, which carries no extra format bytes.
        /// </summary>
        public ushort cbSize;
    }

    /// <summary>
    /// Describes one capture buffer owned by the driver while it is queued; its marshalled size is
    /// passed to every waveIn call that takes a header.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEHDR
    {
        public IntPtr lpData;
        public uint dwBufferLength;
        /// <summary>
        /// Filled by the driver with the number of valid bytes in lpData.
        /// </summary>
        public uint dwBytesRecorded;
        public IntPtr dwUser;
        /// <summary>
        /// Bit 1 is the done bit that RecordWavApi polls and clears.
        /// </summary>
        public uint dwFlags;
        public uint dwLoops;
        public IntPtr lpNext;
        public IntPtr reserved;
    }

    /// <summary>
    /// A command with too few arguments prints its own ERR line and returns 2, while any exception
    /// that escapes a command ends up in the catch below with exit code 1.
    /// </summary>
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length == 0)
            {
                Console.WriteLine("ERR: usage: mxspeech recognizers | listen <seconds> [words] [culture] | file <wav> [words] [culture] | say <text> <out.wav>");
                return 2;
            }
            // Lowercased so the command name is matched without regard to case.
            string mode = args[0].ToLowerInvariant();
            if (mode == "recognizers") return Recognizers();
            if (mode == "listen") return ListenSafe(args);
            if (mode == "file") return Recognise(args, false);
            if (mode == "say") return Say(args);
            if (mode == "record") return Record(args);
            if (mode == "cloud") return Cloud(args, true);
            if (mode == "cloudfile") return Cloud(args, false);
            Console.WriteLine("ERR: unknown command " + args[0]);
            return 2;
        }
        catch (Exception e)
        {
            // InvalidOperationException messages are printed without a type name and all other
            // exceptions with one; line breaks become spaces so the error stays on one output
            // line.
            string msg = (e is InvalidOperationException ? "" : e.GetType().Name + ": ") + e.Message.Replace("\r", " ").Replace("\n", " ");
            Console.WriteLine("ERR: " + msg);
            return 1;
        }
    }

    /// <summary>
    /// Asks for the installed recognizers up to four times, 300 ms apart, when the list is empty or
    /// the call throws InvalidOperationException; the fifth call is unguarded, so its exception
    /// propagates or an empty list is returned after about 1.2 s.
    /// </summary>
    private static System.Collections.ObjectModel.ReadOnlyCollection<RecognizerInfo> Installed()
    {
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                var r = SpeechRecognitionEngine.InstalledRecognizers();
                if (r.Count > 0) return r;
            }
            catch (InvalidOperationException) { }
            Thread.Sleep(300);
        }
        return SpeechRecognitionEngine.InstalledRecognizers();
    }

    /// <summary>
    /// Prints one "index|culture|description" line per recognizer and a count line, returning 0
    /// even when the count is zero.
    /// </summary>
    private static int Recognizers()
    {
        var items = Installed();
        for (int i = 0; i < items.Count; i++)
            Console.WriteLine(i + "|" + items[i].Culture.Name + "|" + items[i].Description);
        Console.WriteLine("count=" + items.Count);
        return 0;
    }

    /// <summary>
    /// Order of preference: the requested culture, matched by full name or two-letter code (so "de"
    /// takes the first "de-XX" recognizer in list order), then the current UI culture, then the
    /// first installed one; an empty culture or "-" skips the first step.
    /// </summary>
    private static RecognizerInfo Pick(string culture)
    {
        var items = Installed();
        // Thrown as InvalidOperationException, so Main prints only this message.
        if (items.Count == 0) throw new InvalidOperationException("no Windows speech recognizer is installed (Settings > Time & language > Speech)");
        if (!string.IsNullOrEmpty(culture) && culture != "-")
        {
            foreach (var r in items)
                if (r.Culture.Name.Equals(culture, StringComparison.OrdinalIgnoreCase) ||
                    r.Culture.TwoLetterISOLanguageName.Equals(culture, StringComparison.OrdinalIgnoreCase))
                    return r;
        }
        foreach (var r in items)
            if (r.Culture.Name.Equals(CultureInfo.CurrentUICulture.Name, StringComparison.OrdinalIgnoreCase)) return r;
        return items[0];
    }

    /// Never let one failure hide the other: when live recognition fails, the sound is recorded and
    /// recognised from a file, and if that fails too both errors are reported
    private static int ListenSafe(string[] args)
    {
        // Holds the live engine's error, flattened to one line, until it is known whether the
        // fallback works.
        string engineError;
        try { return Recognise(args, true); }
        catch (Exception e) { engineError = e.GetType().Name + ": " + e.Message.Replace("\r", " ").Replace("\n", " "); }
        // A GUID in the name keeps runs from sharing one temporary file; the finally block deletes
        // it whatever happens.
        string file = Path.Combine(Path.GetTempPath(), "mxspeech_" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            double seconds = 5;
            // TryParse leaves 0 on failure, which the next line turns into 5; for example "90"
            // becomes 60 and "0.5" becomes 5.
            if (args.Length > 1) double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
            if (seconds < 1) seconds = 5;
            if (seconds > 60) seconds = 60;
            RecordWav(seconds, file);
            // Rebuilt in the shape the file command expects, with "-" for no word list and an
            // empty culture when none was given.
            string[] fileArgs = new string[] { "file", file, args.Length > 2 ? args[2] : "-", args.Length > 3 ? args[3] : "" };
            return Recognise(fileArgs, false);
        }
        catch (Exception re)
        {
            // The catch also covers a failure while recognising the recorded file, which is
            // reported under the same label after the live engine's error.
            Console.WriteLine("ERR: " + engineError + " / recording: " + re.GetType().Name + ": " + re.Message.Replace("\r", " ").Replace("\n", " "));
            return 1;
        }
        finally { try { File.Delete(file); } catch { } }
    }

    /// <summary>
    /// Walks the RIFF chunks after the 12-byte "RIFF", size and "WAVE" header, each chunk being a
    /// 4-byte id and a 4-byte little-endian length, and reads channels, rate and bit depth from the
    /// fmt chunk.
    /// </summary>
    private static void SetInputFromWav(SpeechRecognitionEngine engine, string file)
    {
        byte[] all = File.ReadAllBytes(file);
        int rate = 16000, bits = 16, chans = 1;
        int offset = 12;
        int dataOffset = -1, dataLen = 0;
        while (offset + 8 <= all.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(all, offset, 4);
            int len = BitConverter.ToInt32(all, offset + 4);
            if (id == "fmt " && offset + 24 <= all.Length)
            {
                // Offsets inside the fmt chunk: the 8-byte chunk header plus a 2-byte format tag
                // puts channels at 10, the rate at 12 and bits per sample at 22.
                chans = BitConverter.ToUInt16(all, offset + 10);
                rate = BitConverter.ToInt32(all, offset + 12);
                bits = BitConverter.ToUInt16(all, offset + 22);
            }
            else if (id == "data")
            {
                dataOffset = offset + 8;
                dataLen = len;
                break;
            }
            // A length read as negative would move the offset backwards, so the walk stops.
            if (len < 0) break;
            // Chunks are padded to an even length; a chunk of length 17 at offset 12 puts the next
            // chunk at 12 + 8 + 17 + 1 = 38.
            offset += 8 + len + (len & 1);
        }
        // Without a data chunk, with other than 16-bit samples or with more than two channels, the
        // file is handed to the engine unchanged.
        if (dataOffset < 0 || bits != 16 || (chans != 1 && chans != 2))
        {
            // Nothing parseable - let the engine try to read the file itself
            engine.SetInputToWaveFile(file);
            return;
        }
        // A zero or out-of-range data length falls back to everything from the data start to the
        // end of the file.
        if (dataLen <= 0 || dataOffset + dataLen > all.Length) dataLen = all.Length - dataOffset;
        // A read-only stream over just the data chunk's bytes.
        MemoryStream raw = new MemoryStream(all, dataOffset, dataLen, false);
        // A raw stream carries no header, so rate and channels are given here; the bit depth can
        // only be 16 at this point.
        engine.SetInputToAudioStream(raw, new SpeechAudioFormatInfo(rate, AudioBitsPerSample.Sixteen, chans == 2 ? AudioChannel.Stereo : AudioChannel.Mono));
    }

    private static string Clean(string s)
    {
        // Null becomes empty, and line breaks become spaces so a value cannot break the one-line
        // key=value output.
        return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
    }

    /// <summary>
    /// Tries first with the command-list rejection threshold lowered and, on
    /// InvalidOperationException, once more at the default threshold; a live run therefore listens
    /// a second time for the full duration.
    /// </summary>
    private static int Recognise(string[] args, bool live)
    {
        try { return RecogniseOnce(args, live, true); }
        catch (InvalidOperationException) { return RecogniseOnce(args, live, false); }
    }

    /// <summary>
    /// Builds an engine for the picked recognizer, loads either a command grammar or dictation,
    /// collects every recognised phrase while the input runs, and prints one result block.
    /// </summary>
    private static int RecogniseOnce(string[] args, bool live, bool lowThreshold)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("ERR: missing argument");
            return 2;
        }
        double seconds = 5;
        string file = null;
        if (live)
        {
            // An unparsable duration leaves 0 here, which becomes 5 seconds.
            double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
            if (seconds < 1) seconds = 5;
            if (seconds > 60) seconds = 60;
        }
        else file = args[1];
        string words = args.Length > 2 ? args[2] : "-";
        string culture = args.Length > 3 ? args[3] : "";
        RecognizerInfo pick = Pick(culture);
        using (SpeechRecognitionEngine engine = new SpeechRecognitionEngine(pick))
        {
            // A command list means only those words can come out at all
            if (!string.IsNullOrEmpty(words) && words != "-")
            {
                Choices ch = new Choices();
                // Comma, semicolon and pipe all separate words, so "yes, no;stop" yields three
                // choices; blank entries are dropped.
                foreach (string w in words.Split(new char[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string t = w.Trim();
                    if (t.Length > 0) ch.Add(t);
                }
                GrammarBuilder gb = new GrammarBuilder(ch);
                // The grammar's culture is set to the recognizer's culture.
                gb.Culture = pick.Culture;
                engine.LoadGrammar(new Grammar(gb));
                if (lowThreshold)
                {
                    // Lowers the confidence a command match needs to 0 so weak matches of the
                    // listed words are still reported; a failure here is ignored and the default
                    // threshold stays.
                    try { engine.UpdateRecognizerSetting("CFGConfidenceRejectionThreshold", 0); } catch { }
                }
            }
            else engine.LoadGrammar(new DictationGrammar());
            // A phrase ends after 0.8 s of silence, or 1.2 s when what was heard is still
            // ambiguous.
            engine.EndSilenceTimeout = TimeSpan.FromSeconds(0.8);
            engine.EndSilenceTimeoutAmbiguous = TimeSpan.FromSeconds(1.2);
            if (live) engine.SetInputToDefaultAudioDevice();
            else SetInputFromWav(engine, file);

            string best = "";
            float conf = 0;
            System.Collections.Generic.List<string> alts = new System.Collections.Generic.List<string>();
            {
                // Filled from the engine's event thread and read here, so every access goes
                // through the sync lock.
                System.Collections.Generic.List<RecognitionResult> found = new System.Collections.Generic.List<RecognitionResult>();
                Exception err = null;
                object sync = new object();
                engine.SpeechRecognized += delegate(object s, SpeechRecognizedEventArgs e)
                {
                    // Results with empty text are not collected.
                    if (e.Result != null && !string.IsNullOrEmpty(e.Result.Text))
                        lock (sync) { found.Add(e.Result); }
                };
                // Set by RecognizeCompleted; only the file branch waits on it.
                ManualResetEvent fileDone = new ManualResetEvent(false);
                engine.RecognizeCompleted += delegate(object s, RecognizeCompletedEventArgs e)
                {
                    // Written on the engine's thread and read only after the wait below.
                    if (e.Error != null) err = e.Error;
                    fileDone.Set();
                };
                // Multiple keeps recognising phrase after phrase until stopped or until the input
                // ends.
                engine.RecognizeAsync(RecognizeMode.Multiple);
                if (live)
                {
                    Mark(".rec");
                    // The marker files bracket exactly the listening window.
                    Thread.Sleep((int)(seconds * 1000));
                    Mark(".recend");
                    // Stopping lets the current phrase finish; the 900 ms sleep gives its last
                    // SpeechRecognized event time to arrive.
                    try { engine.RecognizeAsyncStop(); } catch { }
                    Thread.Sleep(900);
                }
                else
                {
                    // A file is already complete, so waiting ends at RecognizeCompleted
                    if (!fileDone.WaitOne(40000)) { try { engine.RecognizeAsyncCancel(); } catch { } }
                    Thread.Sleep(300);
                }
                // An engine error matters only when nothing was recognised, and it is thrown as
                // InvalidOperationException so Recognise retries at the default threshold.
                if (err != null && found.Count == 0) throw new InvalidOperationException(err.Message);
                lock (sync)
                {
                    if (found.Count > 0)
                    {
                        // Command mode keeps the single most confident phrase; dictation joins all
                        // phrases in order and averages their confidences, so "hello" at 0.9 and
                        // "world" at 0.5 give "hello world" at 0.70, while command mode gives
                        // "hello" at 0.90.
                        bool listed = !string.IsNullOrEmpty(words) && words != "-";
                        RecognitionResult bestResult = found[0];
                        double sum = 0;
                        System.Text.StringBuilder joined = new System.Text.StringBuilder();
                        foreach (RecognitionResult r in found)
                        {
                            if (r.Confidence > bestResult.Confidence) bestResult = r;
                            sum += r.Confidence;
                            if (joined.Length > 0) joined.Append(' ');
                            joined.Append(Clean(r.Text));
                        }
                        if (listed) { best = bestResult.Text; conf = bestResult.Confidence; }
                        else
                        {
                            best = joined.ToString();
                            conf = (float)(sum / found.Count);
                        }
                        // Alternates come only from the most confident result, stored as
                        // "text|0.00".
                        foreach (RecognizedPhrase p in bestResult.Alternates)
                            alts.Add(Clean(p.Text) + "|" + p.Confidence.ToString("0.00", CultureInfo.InvariantCulture));
                    }
                }
            }
            // Reached when nothing was collected, and also when the chosen text is empty.
            if (string.IsNullOrEmpty(best))
            {
                Console.WriteLine("status=nospeech");
                Console.WriteLine("text=");
                Console.WriteLine("confidence=0");
            }
            else
            {
                Console.WriteLine("status=ok");
                Console.WriteLine("text=" + Clean(best));
                Console.WriteLine("confidence=" + conf.ToString("0.00", CultureInfo.InvariantCulture));
                // At most two alt= lines are written, skipping alternates with empty text or equal
                // to the main text regardless of case.
                int written = 0;
                foreach (string alt in alts)
                {
                    // The last pipe is the separator because the formatted confidence contains
                    // none, so a pipe inside the text is kept.
                    int cut = alt.LastIndexOf('|');
                    if (cut <= 0) continue;
                    string text = alt.Substring(0, cut);
                    if (text.Length == 0 || text.Equals(Clean(best), StringComparison.OrdinalIgnoreCase)) continue;
                    Console.WriteLine("alt=" + alt);
                    if (++written >= 2) break;
                }
            }
            // Written for both outcomes, naming the culture of the recognizer actually used.
            Console.WriteLine("language=" + pick.Culture.Name);
        }
        // No speech is still exit code 0; only status= tells it apart.
        return 0;
    }

    /// <summary>
    /// Speaks args[1] into the WAV file args[2]; disposing the synthesizer ends the output before
    /// "OK" is printed.
    /// </summary>
    private static int Say(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("ERR: usage: mxspeech say <text> <out.wav>");
            return 2;
        }
        using (SpeechSynthesizer syn = new SpeechSynthesizer())
        {
            syn.SetOutputToWaveFile(args[2]);
            syn.Speak(args[1]);
        }
        Console.WriteLine("OK");
        return 0;
    }

    /// Writes a marker file next to the path in MXSPEECH_MARK, so the caller can see that a recording
    /// actually started and ended.
    private static void Mark(string suffix)
    {
        try
        {
            // Any failure is swallowed so a marker problem can never stop a recording.
            string marker = Environment.GetEnvironmentVariable("MXSPEECH_MARK");
            if (!string.IsNullOrEmpty(marker)) File.WriteAllText(marker + suffix, "1");
        }
        catch { }
    }

    /// <summary>
    /// Throws InvalidOperationException with the "microphone:" prefix, which RecordWav uses to
    /// decide whether to try the waveIn method.
    /// </summary>
    private static void Mci(string cmd)
    {
        int err = mciSendString(cmd, null, 0, IntPtr.Zero);
        if (err != 0)
        {
            var buf = new System.Text.StringBuilder(256);
            mciGetErrorString(err, buf, 256);
            throw new InvalidOperationException("microphone: " + buf.ToString().Trim());
        }
    }

    /// Records uncompressed sound. With MXREC=api the waveIn API is used directly; otherwise the MCI
    /// waveaudio driver is tried first and the waveIn API second.
    private static void RecordWav(double seconds, string file)
    {
        if (Environment.GetEnvironmentVariable("MXREC") == "api")
        {
            RecordWavApi(seconds, file);
            return;
        }
        try
        {
            RecordWavMci(seconds, file);
        }
        catch (InvalidOperationException e)
        {
            // Only device errors carrying the "microphone:" prefix get the second method; anything
            // else is rethrown as it is.
            if (!e.Message.StartsWith("microphone:")) throw;
            // A failing recording device still gets the second method
            try { RecordWavApi(seconds, file); }
            catch (Exception second) { throw new InvalidOperationException(e.Message + " / second method: " + second.Message); }
        }
    }

    /// <summary>
    /// Opens the default input through the wave mapper (device id 0xFFFFFFFF), keeps eight
    /// 0.1-second buffers queued, copies each finished buffer into memory in queue order, and
    /// writes the result as a 44-byte-header PCM WAV file.
    /// </summary>
    private static void RecordWavApi(double seconds, string file)
    {
        if (waveInGetNumDevs() < 1) throw new InvalidOperationException("microphone: no recording device (microphone) found on this computer");
        // Pairs of sample rate and channel count, tried in order until one opens; why keeps the
        // error text of the last failure.
        int[][] candidates = new int[][] { new int[] { 16000, 1 }, new int[] { 44100, 1 }, new int[] { 48000, 1 }, new int[] { 44100, 2 }, new int[] { 22050, 1 }, new int[] { 11025, 1 }, new int[] { 8000, 1 } };
        IntPtr h = IntPtr.Zero;
        WAVEFORMATEX fmt = new WAVEFORMATEX();
        int err = 0;
        string why = "";
        foreach (int[] c in candidates)
        {
            fmt = new WAVEFORMATEX();
            fmt.wFormatTag = 1;
            fmt.nChannels = (ushort)c[1];
            fmt.nSamplesPerSec = (uint)c[0];
            fmt.wBitsPerSample = 16;
            // For 44100 Hz stereo this gives a block of 4 bytes and 176400 bytes per second.
            fmt.nBlockAlign = (ushort)(fmt.nChannels * 2);
            fmt.nAvgBytesPerSec = fmt.nSamplesPerSec * fmt.nBlockAlign;
            fmt.cbSize = 0;
            err = waveInOpen(out h, 0xFFFFFFFF, ref fmt, IntPtr.Zero, IntPtr.Zero, 0);
            if (err == 0) break;
            var buf = new System.Text.StringBuilder(256);
            waveInGetErrorText(err, buf, 256);
            why = buf.ToString().Trim();
        }
        if (err != 0) throw new InvalidOperationException("microphone: cannot open the recording device (" + why + ")");
        // One tenth of a second per buffer: 16000 Hz mono gives 32000 / 10 = 3200 bytes, so the
        // eight buffers hold 0.8 s in all.
        int chunk = (int)(fmt.nAvgBytesPerSec / 10);
        int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));
        IntPtr[] data = new IntPtr[8];
        IntPtr[] hdrs = new IntPtr[8];
        using (MemoryStream pcm = new MemoryStream())
        {
            try
            {
                for (int i = 0; i < 8; i++)
                {
                    // Header and data live in unmanaged memory so the driver can keep writing
                    // after each call returns; slots not yet allocated stay zero, which the
                    // finally block checks.
                    data[i] = Marshal.AllocHGlobal(chunk);
                    hdrs[i] = Marshal.AllocHGlobal(hdrSize);
                    WAVEHDR hdr = new WAVEHDR();
                    hdr.lpData = data[i];
                    hdr.dwBufferLength = (uint)chunk;
                    Marshal.StructureToPtr(hdr, hdrs[i], false);
                    if (waveInPrepareHeader(h, hdrs[i], hdrSize) != 0 || waveInAddBuffer(h, hdrs[i], hdrSize) != 0)
                        throw new InvalidOperationException("microphone: cannot start the recording");
                }
                if (waveInStart(h) != 0) throw new InvalidOperationException("microphone: cannot start the recording");
                // The start marker is written only after capture has been running for 250 ms.
                Thread.Sleep(250);
                Mark(".rec");
                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                int index = 0;
                // Only the buffer at index is checked, because the driver fills buffers in the
                // order they were queued; a done buffer is copied, its done bit and count cleared,
                // and it is queued again at the back.
                while (watch.Elapsed.TotalSeconds < seconds)
                {
                    WAVEHDR hdr = (WAVEHDR)Marshal.PtrToStructure(hdrs[index], typeof(WAVEHDR));
                    if ((hdr.dwFlags & 1) != 0)
                    {
                        byte[] got = new byte[hdr.dwBytesRecorded];
                        Marshal.Copy(hdr.lpData, got, 0, (int)hdr.dwBytesRecorded);
                        pcm.Write(got, 0, got.Length);
                        // Clearing the done bit before requeueing keeps the next pass from copying
                        // the same data again.
                        hdr.dwFlags &= ~1u;
                        hdr.dwBytesRecorded = 0;
                        Marshal.StructureToPtr(hdr, hdrs[index], false);
                        waveInAddBuffer(h, hdrs[index], hdrSize);
                        index = (index + 1) % 8;
                    }
                    else Thread.Sleep(10);
                }
                Mark(".recend");
                // Stop and then reset return the queued buffers with their partial data; reading
                // from index onward keeps that tail in capture order.
                waveInStop(h);
                waveInReset(h);
                for (int i = 0; i < 8; i++)
                {
                    WAVEHDR hdr = (WAVEHDR)Marshal.PtrToStructure(hdrs[(index + i) % 8], typeof(WAVEHDR));
                    if (hdr.dwBytesRecorded > 0)
                    {
                        byte[] got = new byte[hdr.dwBytesRecorded];
                        Marshal.Copy(hdr.lpData, got, 0, (int)hdr.dwBytesRecorded);
                        pcm.Write(got, 0, got.Length);
                    }
                }
            }
            finally
            {
                // A second reset makes sure the driver holds no buffer, also on the error path,
                // before headers are unprepared and memory is freed; the device is closed last.
                try { waveInReset(h); } catch { }
                for (int i = 0; i < 8; i++)
                {
                    if (hdrs[i] != IntPtr.Zero) { try { waveInUnprepareHeader(h, hdrs[i], hdrSize); } catch { } Marshal.FreeHGlobal(hdrs[i]); }
                    if (data[i] != IntPtr.Zero) Marshal.FreeHGlobal(data[i]);
                }
                waveInClose(h);
            }
            byte[] bytes = pcm.ToArray();
            if (File.Exists(file)) File.Delete(file);
            using (FileStream fs = new FileStream(file, FileMode.Create))
            using (BinaryWriter bw = new BinaryWriter(fs))
            {
                bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size is the data length plus 36 (4 for "WAVE", 24 for the fmt chunk and
                // 8 for the data chunk header); 5 s at 16000 Hz mono gives 160000 data bytes and a
                // size of 160036.
                bw.Write(36 + bytes.Length);
                bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                // A 16-byte fmt chunk, so cbSize is not written.
                bw.Write(16);
                bw.Write(fmt.wFormatTag);
                bw.Write(fmt.nChannels);
                bw.Write(fmt.nSamplesPerSec);
                bw.Write(fmt.nAvgBytesPerSec);
                bw.Write(fmt.nBlockAlign);
                bw.Write(fmt.wBitsPerSample);
                bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                bw.Write(bytes.Length);
                bw.Write(bytes);
            }
        }
    }

    /// <summary>
    /// Records through the MCI waveaudio device under the alias mxrec as 16 kHz mono 16-bit PCM;
    /// closing any leftover alias first lets a new open succeed, and the finally block closes it
    /// again.
    /// </summary>
    private static void RecordWavMci(double seconds, string file)
    {
        try { mciSendString("close mxrec", null, 0, IntPtr.Zero); } catch { }
        Mci("open new type waveaudio alias mxrec");
        try
        {
            Mci("set mxrec time format ms");
            Mci("set mxrec format tag pcm");
            Mci("set mxrec channels 1");
            Mci("set mxrec samplespersec 16000");
            Mci("set mxrec bitspersample 16");
            Mci("set mxrec alignment 2");
            Mci("record mxrec");
            // The start marker follows the record command by 250 ms, as in the waveIn method.
            Thread.Sleep(250);
            Mark(".rec");
            Thread.Sleep((int)(seconds * 1000));
            Mark(".recend");
            Mci("stop mxrec");
            if (File.Exists(file)) File.Delete(file);
            // The path is quoted so a path with spaces stays one MCI argument.
            Mci("save mxrec \"" + file + "\"");
        }
        finally
        {
            mciSendString("close mxrec", null, 0, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Records args[1] seconds, clamped to 1..60 with 5 for bad input, into args[2].
    /// </summary>
    private static int Record(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("ERR: usage: mxspeech record <seconds> <out.wav>");
            return 2;
        }
        double seconds;
        double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
        if (seconds < 1) seconds = 5;
        if (seconds > 60) seconds = 60;
        RecordWav(seconds, args[2]);
        Console.WriteLine("OK");
        return 0;
    }

    /// <summary>
    /// The environment variable wins; otherwise the first line of a per-provider text file under
    /// the roaming application data folder is used, and an empty string means no key.
    /// </summary>
    private static string ApiKey(string provider)
    {
        string from = Environment.GetEnvironmentVariable(provider == "openai" ? "OPENAI_API_KEY" : "GEMINI_API_KEY");
        if (!string.IsNullOrWhiteSpace(from)) return from.Trim();
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "myFlowLab-X", provider == "openai" ? "openai_api_key.txt" : "gemini_api_key.txt");
        if (File.Exists(file))
        {
            string[] lines = File.ReadAllLines(file);
            if (lines.Length > 0) return lines[0].Trim();
        }
        return "";
    }

    /// Escapes text for a JSON request built by hand
    private static string JsonEsc(string s)
    {
        // Backslashes are doubled first so the backslashes added by the later replacements are not
        // doubled again.
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\n").Replace("\n", "\\n").Replace("\t", "\\t");
    }

    /// The text of a JSON string value, for a service that only needs text back from a small object
    private static string JsonText(string json, string key)
    {
        // Takes the first "key": "..." string anywhere in the text, allowing escaped characters
        // inside, and Regex.Unescape turns sequences such as \" and \n back into characters; a
        // missing key gives an empty string.
        System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        if (!match.Success) return "";
        return System.Text.RegularExpressions.Regex.Unescape(match.Groups[1].Value);
    }

    private static string Post(string url, string contentType, byte[] body, string headerName, string headerValue)
    {
        // MXSPEECH_CLOUD_URL (beside MXREC and MXSPEECH_MARK) sends the request to another address, with
        // the service's own path and query.
        string cloudUrl = Environment.GetEnvironmentVariable("MXSPEECH_CLOUD_URL");
        // The override replaces scheme, host and port while keeping the service's own path and
        // query string.
        if (!string.IsNullOrEmpty(cloudUrl)) url = cloudUrl.TrimEnd('/') + new Uri(url).PathAndQuery;
        // TLS 1.2 is set for the whole process before every request.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
        req.Method = "POST";
        req.ContentType = contentType;
        // Both the connection and each read or write may take up to 60 s.
        req.Timeout = 60000;
        req.ReadWriteTimeout = 60000;
        // The caller supplies the authentication header, since the services use different header
        // names.
        req.Headers[headerName] = headerValue;
        using (System.IO.Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
        try
        {
            using (System.Net.WebResponse res = req.GetResponse())
            using (System.IO.StreamReader r = new System.IO.StreamReader(res.GetResponseStream(), System.Text.Encoding.UTF8))
                return r.ReadToEnd();
        }
        catch (System.Net.WebException e)
        {
            // The service's own JSON says why - a bad key, no credit or too much audio must reach the caller
            string why = e.Message;
            if (e.Response != null)
                using (System.IO.StreamReader r = new System.IO.StreamReader(e.Response.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    string errorBody = r.ReadToEnd();
                    string said = JsonText(errorBody, "message");
                    // The HTTP status number is followed by the service's "message" text, or by
                    // the exception message when there is none.
                    why = (int)((System.Net.HttpWebResponse)e.Response).StatusCode + " " + (said.Length > 0 ? said : e.Message);
                }
            // InvalidOperationException, so Main prints the text without a type name.
            throw new InvalidOperationException("the cloud AI answered: " + why);
        }
    }

    /// Recognises speech through a cloud AI service instead of the Windows recognizer.
    ///
    /// The service returns one transcript without a score, so no alt= lines are written and the
    /// confidence is a fixed value.
    private static int Cloud(string[] args, bool live)
    {
        // Arguments: provider, seconds or WAV path, optional word list, language and instruction;
        // a bad provider or missing key gives an ERR line and exit code 2.
        if (args.Length < 3)
        {
            Console.WriteLine("ERR: usage: mxspeech cloud <gemini|openai> <seconds> [words] [language]  |  cloudfile <gemini|openai> <wav> [words] [language]");
            return 2;
        }
        string provider = args[1].ToLowerInvariant();
        if (provider != "gemini" && provider != "openai")
        {
            Console.WriteLine("ERR: the cloud AI must be gemini or openai");
            return 2;
        }
        string key = ApiKey(provider);
        if (key.Length == 0)
        {
            Console.WriteLine("ERR: no " + provider + " API key (AI Setting)");
            return 2;
        }
        string words = args.Length > 3 ? args[3] : "-";
        string language = args.Length > 4 ? args[4] : "";
        // "-" means no language, the same as leaving it out.
        if (language == "-") language = "";
        string answer = "";
        string instruction = args.Length > 5 ? args[5].Trim() : "";
        // An instruction other than "-" switches to question-and-answer mode.
        bool chatting = instruction.Length > 0 && instruction != "-";
        string answerError = "";
        string file;
        bool deleteAfter = false;
        if (live)
        {
            double seconds;
            double.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
            if (seconds < 1) seconds = 5;
            if (seconds > 60) seconds = 60;
            // A recorded file is marked for deletion, while a file passed by the caller is never
            // deleted.
            file = Path.Combine(Path.GetTempPath(), "mxspeech_rec.wav");
            deleteAfter = true;
            RecordWav(seconds, file);
        }
        else file = args[2];
        try
        {
            byte[] audio = File.ReadAllBytes(file);
            // Only an explicit command list narrows what a run may answer
            string list = (!string.IsNullOrEmpty(words) && words != "-") ? words : "";
            string text;
            if (provider == "gemini")
            {
                // The NOSPEECH reply word is what the no-speech check below looks for.
                string ask = "Transcribe the speech in this audio exactly, in its own language. Reply with only the words that were spoken, nothing else. If nobody speaks, reply with the single word NOSPEECH.";
                if (chatting)
                    ask = "Listen to this audio. It is a spoken question or request. Reply in exactly this format and nothing else:\nHEARD: <exactly what was said, in its own language>\nANSWER: <your answer to it>\nHow to answer: " + instruction + "\nIf nobody speaks, reply with the single word NOSPEECH.";
                else if (list.Length > 0)
                    ask = "The speaker says one short command, one of: " + list + ". Reply with only that command, exactly as written in the list. If the speech is none of them, reply with the words that were spoken. If nobody speaks, reply with the single word NOSPEECH.";
                // The request is built by hand, with the prompt escaped and the audio sent inline
                // as base64.
                string request = "{\"contents\":[{\"parts\":[{\"text\":\"" + JsonEsc(ask) + "\"},{\"inline_data\":{\"mime_type\":\"audio/wav\",\"data\":\"" + Convert.ToBase64String(audio) + "\"}}]}]}";
                string reply = Post("https://generativelanguage.googleapis.com/v1beta/models/gemini-3.5-flash-lite:generateContent", "application/json", System.Text.Encoding.UTF8.GetBytes(request), "x-goog-api-key", key);
                // The first "text" string in the reply is taken as the model's output.
                text = JsonText(reply, "text");
                if (chatting)
                {
                    // The non-greedy group ends the heard text at the first ANSWER:; without a
                    // match the whole reply stays as text and the answer stays empty.
                    System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(text, "HEARD:\\s*(.*?)\\s*ANSWER:\\s*(.*)$", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (match.Success) { text = match.Groups[1].Value; answer = match.Groups[2].Value; }
                }
            }
            else
            {
                // A GUID in the multipart boundary keeps it out of the field values; each field is
                // one part, the WAV file comes last and the closing boundary ends the body.
                string boundary = "----mxspeech" + Guid.NewGuid().ToString("N");
                MemoryStream body = new MemoryStream();
                Action<string, string> add = delegate(string name, string value)
                {
                    byte[] head = System.Text.Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"\r\n\r\n" + value + "\r\n");
                    body.Write(head, 0, head.Length);
                };
                add("model", "gpt-4o-mini-transcribe");
                if (list.Length > 0)
                    add("prompt", "The speaker says one short command, one of: " + list + ".");
                // Only the first two letters are sent, lowercased, so "de-DE" becomes "de";
                // shorter values are left out.
                if (language.Length >= 2) add("language", language.Substring(0, 2).ToLowerInvariant());
                byte[] fileHead = System.Text.Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"speech.wav\"\r\nContent-Type: audio/wav\r\n\r\n");
                body.Write(fileHead, 0, fileHead.Length);
                body.Write(audio, 0, audio.Length);
                byte[] tail = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                body.Write(tail, 0, tail.Length);
                string reply = Post("https://api.openai.com/v1/audio/transcriptions", "multipart/form-data; boundary=" + boundary, body.ToArray(), "Authorization", "Bearer " + key);
                text = JsonText(reply, "text");
                // An answer is only asked for when there is a transcript
                if (chatting && Clean(text).Length > 0)
                {
                    try
                    {
                        // The instruction becomes the system message and the cleaned transcript
                        // the user message.
                        string ask = "{\"model\":\"gpt-4o-mini\",\"messages\":[{\"role\":\"system\",\"content\":\"" + JsonEsc(instruction) + "\"},{\"role\":\"user\",\"content\":\"" + JsonEsc(Clean(text)) + "\"}]}";
                        string chatReply = Post("https://api.openai.com/v1/chat/completions", "application/json", System.Text.Encoding.UTF8.GetBytes(ask), "Authorization", "Bearer " + key);
                        // The first "content" string in the reply is the answer.
                        answer = JsonText(chatReply, "content");
                    }
                    catch (Exception chatEx)
                    {
                        // A failed answer must not lose the transcription that did come back
                        answerError = chatEx.Message;
                    }
                }
            }
            text = Clean(text);
            // Empty text or anything starting with NOSPEECH, in any case, counts as no speech, so
            // "nospeech." does too.
            if (text.Length == 0 || text.Equals("NOSPEECH", StringComparison.OrdinalIgnoreCase) || text.StartsWith("NOSPEECH", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("status=nospeech");
                Console.WriteLine("text=");
                Console.WriteLine("confidence=0");
            }
            else
            {
                Console.WriteLine("status=ok");
                Console.WriteLine("text=" + text);
                // The service gives no score
                Console.WriteLine("confidence=1.00");
            }
            if (chatting)
            {
                // The answer is blanked when no speech was heard, so a stray answer is never
                // shown.
                Console.WriteLine("answer=" + (text.Length == 0 || text.StartsWith("NOSPEECH", StringComparison.OrdinalIgnoreCase) ? "" : Clean(answer)));
                if (answerError.Length > 0) Console.WriteLine("answer_error=" + Clean(answerError));
            }
            Console.WriteLine("engine=" + provider);
        }
        finally
        {
            if (deleteAfter) { try { File.Delete(file); } catch { } }
        }
        // Exit code 0 once any reply was read; request failures reach Main as
        // InvalidOperationException and give exit code 1.
        return 0;
    }
}
