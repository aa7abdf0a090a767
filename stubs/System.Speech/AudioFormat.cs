// Replacement for the Windows speech engine (System.Speech) on Linux: the audio format of a raw input
// stream, as mxspeech describes it.
namespace System.Speech.AudioFormat
{
    public enum AudioBitsPerSample { Eight = 8, Sixteen = 16 }

    public enum AudioChannel { Mono = 1, Stereo = 2 }

    public class SpeechAudioFormatInfo
    {
        internal readonly int Rate;
        internal readonly AudioBitsPerSample Bits;
        internal readonly AudioChannel Channels;

        public SpeechAudioFormatInfo(int samplesPerSecond, AudioBitsPerSample bitsPerSample, AudioChannel channel)
        {
            Rate = samplesPerSecond; Bits = bitsPerSample; Channels = channel;
        }
    }
}
