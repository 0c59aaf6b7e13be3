using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XenoCrawler.Tests;

/// <summary>Starts the host (stubs/Host) on a script, in a working folder of its own, and returns what it printed.</summary>
public static class HostRun
{
    public static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "xenocrawler-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Run(string script, bool fusion = false, string folder = null)
    {
        string dir = folder ?? NewFolder();
        var psi = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        if (fusion) psi.ArgumentList.Add("--fusion");
        using var p = Process.Start(psi);
        p.StandardInput.Write(script);
        p.StandardInput.Close();
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000), "host did not finish");
        Assert.True(p.ExitCode == 0, "host failed: " + err.Result + output);
        // The host carries on past an exception from the mod's callbacks; a run that had one fails.
        Assert.False(output.Contains("[Host] exception in"), "the mod threw: " + err.Result + output);
        if (folder == null) Directory.Delete(dir, true);
        return output;
    }
}
