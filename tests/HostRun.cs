using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XenoCrawler.Tests;

/// <summary>Starts the host (stubs/Host) on a script, in a working folder of its own, and returns what it printed;
/// and what the tests share to write scripts and read the output.</summary>
public static class HostRun
{
    public const string LogState = "menu Xeno Crawler/Debug/Log State\n";
    // A floor, a wall facing -x at x = 5 and a ceiling (underside y = 5) joined to it.
    public const string Room = "box 0 -0.5 0 20 1 20\nbox 5.5 2.5 0 1 7 20\nbox 0 5.5 0 20 1 20\n";
    public const string Stand = "player 3 0 0\nlook 90 0\nstep 20\n";
    // Walks into the wall with the move stick and settles on it (look 90 0 then faces up the wall).
    public const string Latch = Stand + "stick R 0 1\nstep 25\nstick R 0 0\nstep 30\n";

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

    public static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

    // Every vector printed after the label, in order: "LABEL (x, y, z)", or "LABEL(x, y, z)" after a label such as "Up=".
    public static List<float[]> Vecs(string output, string label)
    {
        var list = new List<float[]>();
        foreach (Match m in Regex.Matches(output, Regex.Escape(label) + @" ?\((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)"))
            list.Add(new[] { F(m.Groups[1].Value), F(m.Groups[2].Value), F(m.Groups[3].Value) });
        return list;
    }

    // The y of every vector printed after the label, in order.
    public static float[] Ys(string output, string label) => Vecs(output, label).Select(v => v[1]).ToArray();

    public static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
}
