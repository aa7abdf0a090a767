using System.Diagnostics;
using System.Reflection;

/// <summary>Starts a built program as a process, with the settings handed to that process alone.</summary>
static class Programs
{
    /// <summary>The built program's path, which the test project's build file records.</summary>
    public static string Dll(string program)
    {
        return typeof(Programs).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(m => m.Key == program).Value;
    }

    public static Process Start(string program, IDictionary<string, string> settings, params string[] args)
    {
        string dll = Dll(program);
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add("exec");
        psi.ArgumentList.Add(dll);
        foreach (string a in args) psi.ArgumentList.Add(a);
        foreach (var kv in settings ?? new Dictionary<string, string>()) psi.Environment[kv.Key] = kv.Value;
        return Process.Start(psi);
    }

    /// <summary>Runs the program to its end and gives its exit code and output.</summary>
    public static (int Exit, string Out) Run(string program, IDictionary<string, string> settings, params string[] args)
    {
        return Finish(Start(program, settings, args));
    }

    public static (int Exit, string Out) Finish(Process p)
    {
        var errors = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120000), "the program did not end: " + errors.Result);
        return (p.ExitCode, output);
    }
}
