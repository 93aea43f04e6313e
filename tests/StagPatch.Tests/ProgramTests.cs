using System.Diagnostics;
using System.Runtime.InteropServices;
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

    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "..", "..", "..", "..", ".."));
    private static readonly string Exe = Path.Combine(Root, "src", "bin", "Debug", "net48", "StagPatch.exe");
    private static readonly string[] Resolutions = { "600", "660", "720", "840", "960" };

    [DllImport("libc")]
    private static extern uint geteuid();

    private static Process Start(string args, Install? install = null, string? user = null)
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
        psi.Environment["MONO_IOMAP"] = "all";
        psi.Environment["USER"] = user ?? Environment.UserName;
        if (install != null) psi.Environment["MONO_REGISTRY_PATH"] = install.Registry;
        return Process.Start(psi)!;
    }

    private static string Run(string args, Install? install = null, string? user = null)
    {
        using var p = Start(args, install, user);
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>
    /// Soubory, které aktualizace doplní do ORACLE_HOME, a jejich prostředky v src/Resources.
    /// </summary>
    private static IEnumerable<(string Target, string Resource)> OraHomeFiles()
    {
        yield return ("TEX/TFM/ocrb9.tfm", "ocrb9.tfm");
        yield return ("TEX/Fonts/600/ocrb9.pk", "ocrb9.pk");
        yield return ("BIN/bmpin32.flt", "bmpin32.flt");
        foreach (var style in new[] { "times", "timesbd", "timesi", "timesbi" })
        {
            yield return ($"TEX/TFM/{style}.tfm", $"{style}.tfm");
            foreach (var res in Resolutions) yield return ($"TEX/Fonts/{res}/{style}.pk", $"{style}{res}.pk");
        }
    }

    private static void AssertInstalled(Install install)
    {
        foreach (var (target, resource) in OraHomeFiles())
            Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "src", "Resources", resource)),
                         File.ReadAllBytes(Path.Combine(install.OraHome, target)));
        Assert.Equal("BM"u8.ToArray(), File.ReadAllBytes(Path.Combine(install.AplHome, "STEJNOPIS.bmp"))[..2]);
        Assert.Equal(28, Directory.GetFiles(install.OraHome, "*", SearchOption.AllDirectories).Length +
                         Directory.GetFiles(install.AplHome).Length);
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

    [Fact]
    public void Upgrade_CopiesAllFiles_AndRunAgainOverwritesNothing()
    {
        using var install = new Install("LocalMachine/software/oracle");

        string first = Run("/N", install);
        AssertInstalled(install);
        Assert.Contains("StagPatch: 001> Soubory fontu ocrb9 byly kopírovány.", first);
        Assert.Contains("StagPatch: 002> Soubory pro podporu tisku stejnopisu byly kopírovány.", first);
        Assert.Contains("StagPatch: 003> Soubory fontů rodiny Times New byly kopírovány.", first);
        Assert.EndsWith("StagPatch: Aktualizace #3 byla provedena.\n", first);
        Assert.DoesNotContain(EnterPrompt, first);

        string changed = Path.Combine(install.OraHome, "TEX/Fonts/960/timesbi.pk");
        File.WriteAllText(changed, "změněno");
        string second = Run("/N", install);
        Assert.Equal("změněno", File.ReadAllText(changed));
        Assert.DoesNotContain("byl kopírován", second);
        Assert.Contains("StagPatch: 002> Aktualizace byla již provedena.", second);
    }

    [Fact]
    public void Upgrade_MissingFolder_ReportsErrorAndCopiesTheRest()
    {
        using var install = new Install("LocalMachine/software/oracle");
        Directory.Delete(Path.Combine(install.OraHome, "TEX/Fonts/960"));

        string output = Run("/N", install);
        Assert.Contains("*** Při aktualizaci #003 nastala chyba:", output);
        Assert.Contains("StagPatch: 003> Během kopírování souborů nastala chyba, některé soubory však mohly být kopírovány.", output);
        Assert.True(File.Exists(Path.Combine(install.OraHome, "TEX/Fonts/840/timesbi.pk")));
        Assert.True(File.Exists(Path.Combine(install.AplHome, "STEJNOPIS.bmp")));
    }

    [Theory]
    [InlineData("LocalMachine/software/wow6432node/oracle")]
    [InlineData("Users/s-1-22-1-{0}/software/classes/virtualstore/machine/software/wow6432node/oracle")]
    public void Upgrade_FindsHomesInOtherRegistrySources(string oracleKey)
    {
        using var install = new Install(string.Format(oracleKey, geteuid()));
        Run("/N", install);
        AssertInstalled(install);
    }

    [Fact]
    public void Quiet_PrintsNothing_DoesNotWait_AndCopies()
    {
        using var install = new Install("LocalMachine/software/oracle");
        using var p = Start("/Q", install);
        Assert.True(p.WaitForExit(30000));
        Assert.Equal("", p.StandardOutput.ReadToEnd());
        AssertInstalled(install);
    }

    [Fact]
    public void UnknownAccount_EachUpgradeReportsTheFailedSidLookup()
    {
        using var install = new Install("LocalMachine/software/oracle");
        string output = Run("/N", install, user: "no-such-account");
        foreach (var upgrade in new[] { "001", "002", "003" })
            Assert.Contains($"*** Při aktualizaci #{upgrade} nastala chyba:", output);
        Assert.Contains("TypeInitializationException", output);
        Assert.Empty(Directory.GetFiles(install.OraHome, "*", SearchOption.AllDirectories));
    }

    /// <summary>
    /// Dočasná instalace: ORACLE_HOME s cílovými adresáři, APL_HOME a registry Mono,
    /// v nichž klíč <c>oracleKey</c> ukazuje na oba adresáře.
    /// </summary>
    private sealed class Install : IDisposable
    {
        private readonly string root = Directory.CreateTempSubdirectory("stagpatch").FullName;
        public string OraHome => Path.Combine(root, "orant");
        public string AplHome => Path.Combine(root, "apl");
        public string Registry => Path.Combine(root, "registry");

        public Install(string oracleKey)
        {
            foreach (var dir in Resolutions.Select(res => "TEX/Fonts/" + res).Append("TEX/TFM").Append("BIN"))
                Directory.CreateDirectory(Path.Combine(OraHome, dir));
            Directory.CreateDirectory(AplHome);
            var key = Directory.CreateDirectory(Path.Combine(Registry, oracleKey));
            File.WriteAllText(Path.Combine(key.FullName, "values.xml"),
                $"<values><value name=\"ORACLE_HOME\" type=\"string\">{OraHome}</value>" +
                $"<value name=\"APL_HOME\" type=\"string\">{AplHome}</value></values>");
        }

        public void Dispose() => Directory.Delete(root, true);
    }
}
