using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using StagPatch.Properties;

namespace StagPatch
{
    /// <summary>
    /// Program tohoto názvu je spuštěním pro aplikaci.
    /// Provádí kumulativní aktualizaci prostředí Stag, která spočívá v
    /// doplnění nezbytných souborů do předem definovaných umístění
    /// v systému Windows.
    /// </summary>
    /// <remarks><para>
    /// Doplňované soubory jsou (číslo aktualizace v závorkách):
    /// <list type="number">
    /// <item>%ORACLE_HOME%\TEX\TFM\ocrb9.tfm, %ORACLE_HOME%\TEX\Fonts\600\ocrb9.pk;
    ///       (<c>upgrade001</c>)</item>
    /// <item>%ORACLE_HOME%\BIN\bmpin32.flt, %APL_HOME%\STEJNOPIS.bmp;
    ///       (<c>upgrade002</c>)</item>
    /// <item>%ORACLE_HOME%\TEX\TFM\time<![CDATA[<nn>.tfm]]> a %ORACLE_HOME%\TEX\Fonts\<![CDATA[<nn>\time<nn>.pk]]>, kde nn je
    ///       60|66|72|84|96 a modifikovaný název typu fontu je: ''==normální,
    ///       bd==tučné, i==kurzíva, bi==tučná kurzíva;
    ///       (<c>upgrade003</c>)</item>
    /// </list>
    /// </para></remarks>
    class Program
    {
        #region Konstanty
        /// <summary>
        /// Číslo verze aplikace.
        /// </summary>
        private const float ver = 1.03f;

        private const string cVerze = "敖穲㩥†⸱㐰";

        /// <summary>
        /// Volba potlačení zpráv.
        /// </summary>
        private const string cQuiet = @"/Q";

        /// <summary>
        /// Volba zobrazení verze.
        /// </summary>
        private const string cVersion = @"/V";

        /// <summary>
        /// Volba vynechání čekání na konci.
        /// </summary>
        private const string cNoPause = @"/N";

        /// <summary>
        /// Volba zobrazení nápovědy.
        /// </summary>
        private const string cHelp = @"/H";

        /// <summary>
        /// Formát hlášení o kopírování souboru.
        /// </summary>
        private const string msgFmt = @"{0}> Soubor '{1}' byl kopírován.";

        /// <summary>
        /// Formát hlášení o chybě aktualizace.
        /// </summary>
        private const string errFmt = "*** Při aktualizaci #{0} nastala chyba:\n{1}";

        /// <summary>
        /// Formát hlášení o již provedené aktualizaci.
        /// </summary>
        private const string alreadyDone = @"{0}> Aktualizace byla již provedena.";

        /// <summary>
        /// Výchozí umístění ORACLE_HOME.
        /// </summary>
        private const string defOraHome = @"C:\orant";

        /// <summary>
        /// Doplňkové informace o aplikaci.
        /// </summary>
        private static readonly Assembly currExe = Assembly.GetExecutingAssembly();

        /// <summary>
        /// Název aplikace.
        /// </summary>
        private static readonly string appName = Path.GetFileNameWithoutExtension(currExe.Location);

        /// <summary>
        /// Titulek aplikace, včetně verze.
        /// </summary>
        private static readonly string title = string.Format(@"{0} -- {1}, verze {2}",
                                                 appName,
                                                 ((AssemblyDescriptionAttribute)currExe.GetCustomAttributes(
                                                     typeof(AssemblyDescriptionAttribute), false)[0]).Description,
                                                 ver.ToString(@"N2", CultureInfo.InvariantCulture));

        /// <summary>
        /// Cíl aktualizace - číslo aktualizace.
        /// </summary>
        private static readonly string upgradeNo = ((AssemblyFileVersionAttribute)currExe.GetCustomAttributes(
                                                    typeof(AssemblyFileVersionAttribute), false)[0]).Version.Split('.')[2];

        /// <summary>
        /// Výchozí umístění APL objektů.
        /// </summary>
        private static readonly string defAplHome = Path.Combine(defOraHome, @"a_stag2");

        #endregion Konstanty

        #region Proměnné
        
        /// <summary>
        /// Potlačí zobrazení informací o průběhu aktualizace.
        /// </summary>
        private static bool quiet = false;

        /// <summary>
        /// Zobrazí číslo verze a skončí.
        /// </summary>
        private static bool version = false;

        /// <summary>
        /// Předřezí zobrazení výzvy k zavření aplikace.
        /// </summary>
        private static bool noPause = false;

        /// <summary>
        /// Zobrazí nápovědu a skončí.
        /// </summary>
        private static bool bHelp = false;

        /// <summary>
        /// Indikuje, zda-li nastala při aktualizaci chyba.
        /// </summary>
        private static bool errOccurs = false;

        #endregion Proměnné

        #region Funkce

        /// <summary>
        /// Formátovaný výstup na stdout, jako WriteLine.
        /// </summary>
        /// <param name="fmt">Formát výstupu.</param>
        /// <param name="args">Parametry pro formátování.</param>
        internal static void WriteNL(string fmt, params object[] args)
        {
            // All progress and error output goes through here, so /Q silences it entirely. Each
            // line is prefixed with the program name.
            if (!quiet) Console.WriteLine(@"{0}: {1}", appName, string.Format(fmt, args));
        }

        /// <summary>
        /// Zobrazí nápovědu.
        /// </summary>
        private static void help()
        {
            Console.WriteLine();
            Console.WriteLine(@"použití: {0} [{1}] [{2}] [{3}] [{4}]", appName,
                                                                       cQuiet,
                                                                       cVersion,
                                                                       cNoPause,
                                                                       cHelp);
            Console.WriteLine(@"  kde:   {0} ... potlačí zobrazování zpráv", cQuiet);
            Console.WriteLine(@"         {0} ... zobrazí aktuální verzi aplikace", cVersion);
            Console.WriteLine(@"         {0} ... na konci neprovede čekání na stisk klávesy Enter", cNoPause);
            Console.WriteLine(@"         {0} ... zobrazí tuto nápovědu", cHelp);
            Console.WriteLine(@"Pokud je zadána volba {0} nebo {1}, žádné další operace se neprovádějí.",
                              cHelp, cVersion);
        }

        /// <summary>
        /// Zobrazí titulek programu (s copyrightovou informací).
        /// </summary>
        private static void banner()
        {
            // This needs AssemblyCopyrightAttribute on the assembly; without it the index throws.
            Console.WriteLine(title);
            Console.WriteLine(@"  {0}",
                              ((AssemblyCopyrightAttribute)currExe.GetCustomAttributes(
                                  typeof (AssemblyCopyrightAttribute),
                                  false)[0])
                            .Copyright);
        }

        /// <summary>
        /// Zobrazí výzvu k potvrzení a po Enteru skončí program.
        /// </summary>
        private static void waitForEnter()
        {
            Console.WriteLine();
            Console.WriteLine(@"Pro ukončení stiskněte klávesu Enter.");
            Console.ReadLine();
        }

        /// <summary>
        /// Provede aktualizační úlohu 001:
        /// <list type="bullet">
        /// <item>Doplnění souborů ocrb9.tfm a ocrb9.pk, kde
        ///   ocrb9.tfm => <c>%ORACLE_HOME%\TEX\TFM\</c>,
        ///   ocrb9.pk => <c>%ORACLE_HOME%\TEX\Fonts\600\</c>.
        /// </item>
        /// </list>
        /// </summary>
        private static void upgrade001()
        {
            // Název funkce
            string fName = MethodBase.GetCurrentMethod().Name;
            // Číslo aktualizace
            string nStr = fName.Substring(fName.Length - 3);
            // $(ORACLE_HOME)
            string oraHome = Path.Combine(string.IsNullOrEmpty(RegistryUtils.GetOraHome())
                                              ? defOraHome
                                              : RegistryUtils.GetOraHome(),
                                          @"TEX");
            // Plná cesta a název souboru ocrb9.tfm
            string ocrb9_TFM = Path.Combine(Path.Combine(oraHome, @"TFM"),
                                            Path.ChangeExtension(@"ocrb9", @"tfm"));
            // Plná cesta a název souboru ocrb9.pk
            string ocrb9_PK = Path.Combine(Path.Combine(oraHome, @"Fonts\600"),
                                           Path.ChangeExtension(@"ocrb9", @"pk"));

            bool copied_TFM = false;
            bool copied_PK = false;

            // errOccurs is reset at the start of each upgrade, so it reflects only the current
            // one. Main never reads it.
            errOccurs = false;

            // An existing file is never overwritten, which lets the upgrade run again on each
            // start. WriteAllBytes does not create folders, so a missing TEX\TFM folder is
            // reported as an error here rather than created.
            if (!File.Exists(ocrb9_TFM))
            {
                try
                {
                    File.WriteAllBytes(ocrb9_TFM, Resources.ocrb9TFM);
                    copied_TFM = true;
                    // nStr is the last three characters of the method name, "001" here, so
                    // renaming the method changes what every message shows.
                    WriteNL(msgFmt, nStr, ocrb9_TFM);
                }
                catch (Exception ex)
                {
                    errOccurs = true;
                    WriteNL(errFmt, nStr, ex);
                }
            }

            // The two files are independent, so a failure on the .tfm does not stop the .pk from
            // being tried.
            if (!File.Exists(ocrb9_PK))
            {
                try
                {
                    File.WriteAllBytes(ocrb9_PK, Resources.ocrb9PK);
                    copied_PK = true;
                    WriteNL(msgFmt, nStr, ocrb9_PK);
                }
                catch (Exception ex)
                {
                    errOccurs = true;
                    WriteNL(errFmt, nStr, ex);
                }
            }

            // The summary appears only if something was copied. Unlike upgrade002, nothing is
            // printed when both files already existed.
            if (copied_TFM || copied_PK)
                WriteNL(@"{0}> Soubory fontu {1} byly kopírovány.", nStr, @"ocrb9");
        }

        /// <summary>
        /// Provede aktualizační úlohu 002:
        /// <list type="bullet">
        /// <item>Doplnění souborů bmpin32.flt a STEJNOPIS.bmp, kde
        ///   bmpin32.flt => <c>%ORACLE_HOME%\BIN\</c>,
        ///   STEJNOPIS.bmp => <c>%APL_HOME%\</c>.
        /// </item>
        /// </list>
        /// </summary>
        private static void upgrade002()
        {
            // Název funkce
            string fName = MethodBase.GetCurrentMethod().Name;
            // Číslo aktualizace
            string nStr = fName.Substring(fName.Length - 3);
            // $(ORACLE_HOME)
            string oraHome = string.IsNullOrEmpty(RegistryUtils.GetOraHome()) ? defOraHome : RegistryUtils.GetOraHome();
            // Plná cesta a název souboru bmpin32.flt
            string bmpin32_FLT = Path.Combine(Path.Combine(oraHome, @"BIN"), @"bmpin32.flt");
            // Plná cesta a název souboru STEJNOPIS.bmp
            string STEJ_BMP = Path.Combine(string.IsNullOrEmpty(RegistryUtils.GetAplHome())
                                              ? defAplHome
                                              : RegistryUtils.GetAplHome(),
                                          @"STEJNOPIS.bmp");

            bool copied_FLT = false;
            bool copied_BMP = false;

            errOccurs = false;

            if (!File.Exists(bmpin32_FLT))
            {
                try
                {
                    File.WriteAllBytes(bmpin32_FLT, Resources.bmpin32);
                    copied_FLT = true;
                    WriteNL(msgFmt, nStr, bmpin32_FLT);
                }
                catch (Exception ex)
                {
                    errOccurs = true;
                    WriteNL(errFmt, nStr, ex);
                }
            }

            if (!File.Exists(STEJ_BMP))
            {
                try
                {
                    // Bitmap.Save(string) does not pick the format from the .bmp extension, so the
                    // written format follows the embedded image.
                    Resources.STEJNOPIS.Save(STEJ_BMP);
                    copied_BMP = true;
                    WriteNL(msgFmt, nStr, STEJ_BMP);
                }
                catch (Exception ex)
                {
                    errOccurs = true;
                    WriteNL(errFmt, nStr, ex);
                }
            }

            // The DVIWIN setup steps are printed only when a file was copied in this run.
            // alreadyDone is shown only when nothing was copied and nothing failed.
            if (copied_FLT || copied_BMP)
            {
                WriteNL(@"{0}> Soubory pro podporu tisku stejnopisu byly kopírovány.", nStr);
                WriteNL(@"{0}> Pro dokončení procesu spusťte program DVIWIN.EXE v adresáři {1},", nStr,
                    Path.Combine(oraHome, @"BIN"));
                WriteNL(@"{0}> v menu Nastavení -> Obecná -> Grafické filtry... stiskněte tlačítko Konfigurovat...,", nStr);
                WriteNL(@"{0}> v 'Combine Mode:' zvolte metodu AND a odškrtněte (zrušte případné zaškrtnutí) obou " +
                    "přítomných voleb.", nStr);
                WriteNL(@"{0}> Nakonec stiskněte tlačítko OK a následně tlačítko Zavřít.", nStr);
            }
            else if (!errOccurs) WriteNL(alreadyDone, nStr);
        }

        /// <summary>
        /// Provede aktualizační úlohu 003:
        /// <list type="bullet">
        /// <item>Doplnění souborů fontů rodiny Times New
        ///   <c>%ORACLE_HOME%\TEX\TFM\times<![CDATA[<nn>.tfm]]></c> a
        ///   <c>%ORACLE_HOME%\TEX\Fonts\<![CDATA[<nn>\time<nn>.pk]]></c>, kde <c>nn =Rozlišení</c>.
        /// </item></list>
        /// </summary>
        private static void upgrade003()
        {
            // Název funkce
            string fName = MethodBase.GetCurrentMethod().Name;
            // Číslo aktualizace
            string nStr = fName.Substring(fName.Length - 3);
            // $(ORACLE_HOME)
            string oraHome = string.IsNullOrEmpty(RegistryUtils.GetOraHome()) ? defOraHome : RegistryUtils.GetOraHome();

            // Načteme resources adresáře Resources
            ResourceSet rsrs = Resources.ResourceManager.GetResourceSet(CultureInfo.CurrentUICulture, true, true);
            errOccurs = false;

            // Nejprve kopírujeme *.tfm
            foreach (var tfm in rsrs.OfType<DictionaryEntry>().Where(e => e.Key.ToString().StartsWith(@"times") &
                                                                         e.Key.ToString().EndsWith(@"TFM")))
            {
                // Keys that start with "times" and end with "TFM" are metric files. For example,
                // "timesbdTFM" loses its last three characters and becomes TEX\TFM\timesbd.tfm.
                string fKey = tfm.Key.ToString();
                string fNameTFM = Path.Combine(Path.Combine(Path.Combine(oraHome, @"TEX"),
                                                            @"TFM"),
                                               Path.ChangeExtension(fKey.Substring(0, fKey.Length - 3),
                                                                    @"tfm"));

                // Only missing files are written. A failure is reported, and the loop carries on
                // with the remaining fonts.
                if (!File.Exists(fNameTFM))
                {
                    try
                    {
                        File.WriteAllBytes(fNameTFM, (byte[])tfm.Value);
                        WriteNL(msgFmt, nStr, fNameTFM);
                    }
                    catch (Exception ex)
                    {
                        errOccurs = true;
                        WriteNL(errFmt, nStr, ex);
                    }
                }
            }

            // ... a poté *.pk
            foreach (var pk in rsrs.OfType<DictionaryEntry>().Where(e => e.Key.ToString().StartsWith(@"times") &
                                                                         !e.Key.ToString().EndsWith(@"TFM")))
            {
                // Every other "times" key is a glyph file whose last three characters name the
                // resolution folder. For example, "timesbi720" becomes TEX\Fonts\720\timesbi.pk.
                // Keys must therefore end in exactly three characters naming a folder that already
                // exists, and no unrelated resource key may start with "times".
                string fKey = pk.Key.ToString();
                string fNamePK = Path.Combine(Path.Combine(Path.Combine(Path.Combine(oraHome,
                                                                                     @"TEX"),
                                                                        @"Fonts"),
                                                           fKey.Substring(fKey.Length - 3)),
                                              Path.ChangeExtension(fKey.Substring(0, fKey.Length - 3), @"pk"));

                if (!File.Exists(fNamePK))
                {
                    try
                    {
                        File.WriteAllBytes(fNamePK, (byte[])pk.Value);
                        WriteNL(msgFmt, nStr, fNamePK);
                    }
                    catch (Exception ex)
                    {
                        errOccurs = true;
                        WriteNL(errFmt, nStr, ex);
                    }
                }
            }

            // errOccurs covers both loops. The success line also appears when every file already
            // existed, since no copy failed.
            if (!errOccurs) WriteNL(@"{0}> Soubory fontů rodiny Times New byly kopírovány.", nStr);
            else WriteNL(@"{0}> Během kopírování souborů nastala chyba, některé soubory však mohly být kopírovány.", nStr);
        }

        #endregion Funkce

        /// <summary>
        /// Vstupní funkce aplikace.
        /// </summary>
        /// <param name="args">Argumenty aplikace (příkazový řádek).</param>
        static void Main(string[] args)
        {
            // Reading title runs the static initializers. These need AssemblyDescription and
            // AssemblyFileVersion attributes on the assembly and a file version of at least three
            // parts. Without them, the type fails to initialize before anything is printed.
            Console.Title = title;

            if (args != null && args.Length > 0)
            {
                // Arguments are joined with no separator and uppercased, so options are
                // case-insensitive and may be written together, as "/q/n". Matching is by
                // substring, so any argument containing "/V" or "/H" also sets that option.
                string args_u = string.Join(string.Empty, args).ToUpper();
                quiet = args_u.Contains(cQuiet);
                version = args_u.Contains(cVersion);
                // /V must show its output, so it overrides /Q.
                if (version) quiet = false;
                noPause = args_u.Contains(cNoPause);
                bHelp = args_u.Contains(cHelp);
                // Help text must be visible, so /H also overrides /Q.
                if (bHelp) quiet = false;
            }

            // Informační hlášení o aplikaci
            if (!quiet) banner();

            // Help takes precedence over /V. With either option no upgrade runs, and /V shows only
            // the banner, whose title carries the version.
            if (bHelp) help();
            else if (!version)
            {
                // Celočíselný převod čísla aktualizace
                int upg_No = Convert.ToInt32(upgradeNo);
                // Hlášení o startu aktualizace
                WriteNL(@"Bude se provádět kumulativní aktualizace #{0} ...", upgradeNo);

                // Postupný chod aktualizace 1 .. X
                for (int upg_001 = 1; upg_001 <= upg_No; upg_001++)
                {
                    // Zajímavá konverze
                    string upg_Name = upg_001.ToString("D3");

                    // Poté reflexe a spuštění požadované aktualizace
                    try
                    {
                        typeof (Program).InvokeMember("upgrade" + upg_Name,
                                                      BindingFlags.InvokeMethod | BindingFlags.NonPublic |
                                                      BindingFlags.Static, null, null, null);
                    }
                    catch (Exception upg_x)
                    {
                        // Exceptions thrown inside an upgrade arrive wrapped in
                        // TargetInvocationException. File errors are already caught inside each
                        // upgrade, so this mostly sees a missing method or a failure while
                        // building paths, such as a failed SID lookup in RegistryUtils.
                        WriteNL(errFmt, upg_Name, upg_x);
                    }
                }

                // Hlášení o konci aktualizace
                WriteNL(@"Aktualizace #{0} byla provedena.", upgradeNo);
            }

            // With /Q the program never waits, so it can run unattended. /N skips the wait while
            // still showing messages.
            if (!quiet && !noPause) waitForEnter();
        }
    }
}
