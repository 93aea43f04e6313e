using System.Diagnostics;
using System.Text;
using Xunit;

namespace StagPatch.Tests;

/// <summary>
/// Spouští sestavený StagPatch.exe pod Mono tak, jak jej spouští uživatel, a čte jeho výstup.
/// </summary>
public class ProgramTests
{
    private const string Title = "StagPatch -- Kumulativní aktualizace prostředí Stag, verze 1.03";
    private const string EnterPrompt = "Pro ukončení stiskněte klávesu Enter.";

    private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "..", "..", "..", "..", "..", "src", "bin", "Debug", "net48", "StagPatch.exe"));

    private static Process Start(string args)
    {
        var psi = new ProcessStartInfo("mono")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        psi.ArgumentList.Add(Exe);
        foreach (var arg in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) psi.ArgumentList.Add(arg);
        psi.Environment["LANG"] = "C.UTF-8";
        return Process.Start(psi)!;
    }

    private static string Run(string args)
    {
        using var p = Start(args);
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    [Fact]
    public void Help_ShowsBannerAndUsage_ThenWaitsForEnter()
    {
        using var p = Start("/h");
        var lines = new List<string>();
        string? line;
        while ((line = p.StandardOutput.ReadLine()) != EnterPrompt)
        {
            Assert.NotNull(line);
            lines.Add(line);
        }
        Assert.False(p.WaitForExit(500));
        p.StandardInput.WriteLine();
        Assert.True(p.WaitForExit(10000));

        Assert.Equal(Title, lines[0]);
        Assert.Equal("  Copyright © 2026", lines[1]);
        Assert.Contains("použití: StagPatch [/Q] [/V] [/N] [/H]", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("StagPatch:"));
    }

    [Fact]
    public void Version_CombinedLowerCaseOptions_ShowOnlyTheBanner()
    {
        Assert.Equal(Title + "\n  Copyright © 2026\n", Run("/v/n"));
    }
}
