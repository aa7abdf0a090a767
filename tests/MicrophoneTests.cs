/// <summary>
/// Runs mxspeech as a separate process with a stub microphone fed from a WAV, and checks its record
/// and listen commands and its usage error. Each case builds environment settings that only that
/// process sees, then compares the exit code and printed text. For record it also reads the written
/// WAV back to check the rate, channel count, opening samples and length.
/// </summary>
public class MicrophoneTests
{
    /// <summary>Recording through MCI (the file's 16 kHz mono), waveIn alone, and waveIn after MCI refused 22050 Hz.</summary>
    [Theory]
    [InlineData(16000, "")]
    [InlineData(16000, "api")]
    [InlineData(22050, "")]
    public void RecordHearsTheMicrophoneForTheSecondsAsked(int rate, string mxrec)
    {
        byte[] speech = File.ReadAllBytes(Wav.GoForward);
        string output = Path.Combine(Path.GetTempPath(), "mxtest_" + Guid.NewGuid().ToString("N") + ".wav");
        // STUB_MICROPHONE gets a WAV of the raw speech at the theory's rate, and MXREC is passed
        // through unchanged, so each case pairs one rate with one MXREC value.
        var settings = new Dictionary<string, string> { ["STUB_MICROPHONE"] = Wav.Write(Wav.Make(speech, rate)), ["MXREC"] = mxrec };
        var (exit, printed) = Programs.Run("mxspeech", settings, "record", "2", output);
        Assert.Equal((0, "OK"), (exit, printed.Trim()));
        var (pcm, recordedRate) = Wav.Read(output);
        Assert.Equal(rate, recordedRate);
        // Byte 22 of a canonical WAV header is the channel count, so 1 means mono.
        Assert.Equal(1, BitConverter.ToInt16(File.ReadAllBytes(output), 22));
        // 20000 bytes are 10000 16-bit samples, 0.625 s at 16000 Hz, so the start of the recording
        // must match the speech byte for byte.
        Assert.Equal(speech[..20000], pcm[..20000]);
        // Bytes halved give samples and samples over rate give seconds, so 64000 bytes at 16000 Hz
        // gives 2.0, inside the allowed range.
        Assert.InRange(pcm.Length / 2.0 / rate, 1.9, 2.8);
    }

    [Fact]
    public void ListenWithoutAMicrophoneReportsBothErrors()
    {
        var (exit, output) = Programs.Run("mxspeech", new Dictionary<string, string> { ["STUB_MICROPHONE"] = "" }, "listen", "1", "start,stop");
        Assert.Equal(1, exit);
        // The pattern needs both errors on one line, joined by " / ", with that line ending the
        // output.
        Assert.Matches(@"^ERR: InvalidOperationException: there is no microphone.* / recording: .*microphone: .*\n$", output);
    }

    [Fact]
    public void RecordWithoutItsFileIsTheUsage()
    {
        var (exit, output) = Programs.Run("mxspeech", null, "record", "2");
        // A missing output file gives exit code 2 and the usage line alone.
        Assert.Equal((2, "ERR: usage: mxspeech record <seconds> <out.wav>\n"), (exit, output));
    }
}
