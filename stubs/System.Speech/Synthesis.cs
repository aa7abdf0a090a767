// Replacement for the Windows speech engine (System.Speech) on Linux: speaks text into a WAV file with
// espeak-ng and its en-us voice.
namespace System.Speech.Synthesis
{
    public sealed class SpeechSynthesizer : IDisposable
    {
        private string waveFile;

        public void SetOutputToWaveFile(string path) { waveFile = path; }

        public void Speak(string textToSpeak)
        {
            Tools.Run("espeak-ng", "-v", "en-us", "-w", waveFile, "--", textToSpeak);
        }

        public void Dispose() { }
    }
}
