/// <summary>The cloud stand-in, started once for the tests of this class.</summary>
public sealed class CloudService : IDisposable
{
    public const string Url = "http://127.0.0.1:18790", Key = "test-key";
    readonly System.Diagnostics.Process server = Programs.Start("cloud", null, Url, Key);

    public CloudService() { Assert.StartsWith("listening", server.StandardOutput.ReadLine()); }

    public void Dispose() { server.Kill(); server.WaitForExit(); }
}

public class CloudTests : IClassFixture<CloudService>
{
    /// <summary>
    /// Static, so the file is made once and shared by every test of the class.
    /// </summary>
    static readonly string Speech = Wav.Write(Wav.Make(File.ReadAllBytes(Wav.GoForward), 16000));

    static (int Exit, string Out) Run(string key, Dictionary<string, string> more, params string[] args)
    {
        // The fixed entries are set after more is copied, so they override any same names in it.
        // Both API keys get the given key, whatever the provider.
        var settings = new Dictionary<string, string>(more ?? new()) { ["MXSPEECH_CLOUD_URL"] = CloudService.Url, ["GEMINI_API_KEY"] = key, ["OPENAI_API_KEY"] = key,
            ["XDG_CONFIG_HOME"] = Path.Combine(Path.GetTempPath(), "mxtest_no_key_file") };
        return Programs.Run("mxspeech", settings, args);
    }

    [Theory]
    [InlineData("gemini")]
    [InlineData("openai")]
    public void CloudfileTranscribesRealSpeech(string provider)
    {
        var run = Run(CloudService.Key, null, "cloudfile", provider, Speech);
        Assert.Equal((0, "status=ok\ntext=go forward ten meters\nconfidence=1.00\nengine=" + provider + "\n"), run);
    }

    [Theory]
    [InlineData("gemini")]
    [InlineData("openai")]
    public void SpokenQuestionIsAnswered(string provider)
    {
        var (exit, output) = Run(CloudService.Key, null, "cloudfile", provider, Speech, "-", "en-US", "Answer briefly.");
        Assert.Equal(0, exit);
        Assert.Contains("text=go forward ten meters\n", output);
        Assert.Contains("answer=You asked: go forward ten meters\n", output);
    }

    [Fact]
    public void CloudRecordsTheMicrophoneAndTranscribes()
    {
        var (exit, output) = Run(CloudService.Key, new() { ["STUB_MICROPHONE"] = Speech }, "cloud", "gemini", "3");
        Assert.Equal(0, exit);
        Assert.Contains("text=go forward ten meters\n", output);
    }

    [Fact]
    public void SilenceIsNoSpeech()
    {
        var (exit, output) = Run(CloudService.Key, null, "cloudfile", "gemini", Wav.Write(Wav.Make(new byte[32000], 16000)));
        Assert.Equal((0, "status=nospeech\n"), (exit, output[..16]));
    }

    [Fact]
    public void MissingOrWrongKeysAreErrors()
    {
        Assert.Equal((2, "ERR: no gemini API key (AI Setting)\n"), Run("", null, "cloudfile", "gemini", Speech));
        var (exit, output) = Run("wrong-key", null, "cloudfile", "openai", Speech);
        Assert.Equal(1, exit);
        Assert.StartsWith("ERR: the cloud AI answered: 401 ", output);
    }
}
