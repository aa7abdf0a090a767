/// <summary>WAV files made by the tests, around 16-bit PCM samples.</summary>
static class Wav
{
    public const string GoForward = "/usr/share/pocketsphinx/test/data/goforward.raw";

    /// <summary>The samples and rate of a canonical 44-byte-header WAV, such as espeak-ng writes.</summary>
    public static (byte[] Pcm, int Rate) Read(string path)
    {
        byte[] all = File.ReadAllBytes(path);
        return (all[44..], BitConverter.ToInt32(all, 24));
    }

    /// <summary>A PCM WAV; extra is a chunk placed before the data, dataSize overrides its size field.</summary>
    public static byte[] Make(byte[] pcm, int rate, int bits = 16, int channels = 1, byte[] extra = null, int? dataSize = null)
    {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        w.Write("RIFF"u8); w.Write(0); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)channels); w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits);
        if (extra != null) { w.Write("LIST"u8); w.Write(extra.Length); w.Write(extra); if (extra.Length % 2 == 1) w.Write((byte)0); }
        w.Write("data"u8); w.Write(dataSize ?? pcm.Length); w.Write(pcm);
        w.Flush();
        byte[] wav = m.ToArray();
        BitConverter.GetBytes(wav.Length - 8).CopyTo(wav, 4);
        return wav;
    }

    public static string Write(byte[] wav)
    {
        string path = Path.Combine(Path.GetTempPath(), "mxtest_" + Guid.NewGuid().ToString("N") + ".wav");
        File.WriteAllBytes(path, wav);
        return path;
    }
}
