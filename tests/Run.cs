using System.Diagnostics;

namespace Tests;

// Runs the example as its own process (the patches and the plugin's statics live per process) in a
// working folder, fresh unless one is given, feeds it the commands and returns what it printed.
static class Example
{
    public static string Run(string commands, string folder = null)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll"))
        {
            WorkingDirectory = folder ?? Directory.CreateTempSubdirectory().FullName,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start);
        process.StandardInput.Write(commands.Replace("; ", "\n") + "\n");
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
