// Replacement for the Windows speech engine (System.Speech) on Linux: runs the Debian programs that do
// the work (pocketsphinx_continuous, espeak-ng, sox).
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace System.Speech
{
    internal static class Tools
    {
        internal static Process Start(string program, IEnumerable<string> args)
        {
            var psi = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (string a in args) psi.ArgumentList.Add(a);
            return Process.Start(psi);
        }

        /// <summary>Runs a program to its end; a failure throws with the lines that it wrote.</summary>
        internal static void Run(string program, params string[] args)
        {
            using (Process p = Start(program, args))
            {
                var output = p.StandardOutput.ReadToEndAsync();
                string errors = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(program + ": " + (errors + output.Result).Trim());
            }
        }

        internal static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), "speech_" + Guid.NewGuid().ToString("N") + extension);
        }
    }
}
