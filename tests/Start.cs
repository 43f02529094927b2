using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

// The start as the tests use it: the built Player run from the repository root, and frames run until a condition holds.
static class Start
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(Application.dataPath, "..", ".."));

    public static Process Player(string arguments) => Process.Start(new ProcessStartInfo("dotnet", "Player/bin/Debug/net10.0/Player.dll " + arguments) { WorkingDirectory = Root, RedirectStandardInput = true, RedirectStandardOutput = true });

    public static (int code, string output) Run(string arguments, string input = "")
    {
        var run = Player(arguments);
        run.StandardInput.Write(input); run.StandardInput.Close();
        string output = run.StandardOutput.ReadToEnd(); run.WaitForExit();
        return (run.ExitCode, output);
    }

    public static void Until(Func<bool> done, double seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done()) { Assert.True(DateTime.Now < end, "timed out"); EngineLoop.Frame(); }
    }
}
