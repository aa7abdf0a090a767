/// <summary>
/// Checks mxspeech's recognizers, file and listen commands. Spoken WAVs come from its own say
/// command, and a prerecorded raw file is used for dictation. AssertHeard fixes the output every
/// successful recognition must have: key=value lines for status, text and confidence, with language
/// last.
/// </summary>
public class MxSpeechTests
{
    /// <summary>
    /// Empty settings, so no stub variables reach the process.
    /// </summary>
    static readonly Dictionary<string, string> None = new();

    /// <summary>A WAV of the word spoken by mxspeech's own say.</summary>
    static string Spoken(string word)
    {
        // Creates a fresh temp path holding an empty file for say to write over.
        string path = Wav.Write(Array.Empty<byte>());
        var (exit, output) = Programs.Run("mxspeech", None, "say", word, path);
        Assert.Equal((0, "OK"), (exit, output.Trim()));
        return path;
    }

    static void AssertHeard(string text, (int Exit, string Out) run)
    {
        Assert.True(run.Exit == 0, run.Out);
        Assert.Contains("status=ok\n", run.Out);
        Assert.Contains("text=" + text + "\n", run.Out);
        // The pattern accepts one digit, a point and two digits, so values from 0.00 to 1.99.
        Assert.Matches(@"confidence=[01]\.\d\d\n", run.Out);
        Assert.EndsWith("language=en-US\n", run.Out);
    }

    [Fact]
    public void RecognizersListsTheInstalledModel()
    {
        var (exit, output) = Programs.Run("mxspeech", None, "recognizers");
        Assert.Equal(0, exit);
        // Exactly one recognizer is expected: index 0, en-US, then count=1 ending the output.
        Assert.StartsWith("0|en-US|", output);
        Assert.EndsWith("count=1\n", output);
    }

    [Fact]
    public void SayThenFileRecognisesACommand()
    {
        AssertHeard("start", Programs.Run("mxspeech", None, "file", Spoken("start"), "start,stop,left,right"));
    }

    [Fact]
    public void FileWithDictationRecognisesRealSpeech()
    {
        string wav = Wav.Write(Wav.Make(File.ReadAllBytes(Wav.GoForward), 16000));
        // "-" stands in the word list's place, which this test uses for dictation rather than a
        // command list.
        AssertHeard("go forward ten meters", Programs.Run("mxspeech", None, "file", wav, "-"));
    }

    /// <summary>SetInputFromWav's walk over the chunks, and its hand-over of other sample sizes.</summary>
    [Fact]
    public void FileReadsOddChunksUnfinishedHeadersAndEightBitWavs()
    {
        // Wav.Read takes a 44-byte header, which say's output must have.
        var (pcm, rate) = Wav.Read(Spoken("left"));
        byte[] eightBit = new byte[pcm.Length / 2];
        // Integer division truncates toward zero, then adding 128 makes the sample unsigned:
        // -32768 becomes 0, 0 becomes 128 and 32767 becomes 255.
        for (int i = 0; i < eightBit.Length; i++) eightBit[i] = (byte)(BitConverter.ToInt16(pcm, 2 * i) / 256 + 128);
        // The three files are an odd 3-byte LIST chunk with a pad byte before the data, a data
        // size of 0 as in an unfinished header, and 8-bit samples.
        foreach (byte[] wav in new[] { Wav.Make(pcm, rate, extra: new byte[] { 1, 2, 3 }), Wav.Make(pcm, rate, dataSize: 0), Wav.Make(eightBit, rate, bits: 8) })
            AssertHeard("left", Programs.Run("mxspeech", None, "file", Wav.Write(wav), "start,stop,left,right"));
    }

    [Fact]
    public void ListenHearsTheMicrophoneAndMarksTheRecording()
    {
        // A unique prefix; listen is expected to create the .rec and .recend files from it.
        string mark = Path.Combine(Path.GetTempPath(), "mxtest_mark_" + Guid.NewGuid().ToString("N"));
        var settings = new Dictionary<string, string> { ["STUB_MICROPHONE"] = Spoken("stop"), ["MXSPEECH_MARK"] = mark };
        AssertHeard("stop", Programs.Run("mxspeech", settings, "listen", "2", "start,stop"));
        Assert.True(File.Exists(mark + ".rec") && File.Exists(mark + ".recend"));
    }

    [Fact]
    public void FileOfAMissingWavIsOneError()
    {
        var (exit, output) = Programs.Run("mxspeech", None, "file", "/nonexistent/speech.wav", "start");
        Assert.Equal(1, exit);
        // The failure must be one line starting with "ERR: " and nothing more.
        Assert.Single(output.Trim().Split('\n'));
        Assert.StartsWith("ERR: ", output);
    }
}
