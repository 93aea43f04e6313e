using System;
using System.DirectoryServices;
using Microsoft.Win32;
using System.Security.Principal;

namespace StagPatch
{
    /// <summary>
    /// Pomocná statická třída pro získání parametrů Oracle uložených v registrech Windows:
    /// <list type="bullet">
    /// <item><c>ORACLE_HOME</c></item>
    /// <item><c>APL_HOME</c></item>
    /// </list>
    /// </summary>
    /// <remarks>
    /// Načtení těchto hodnot z Windows Registry nastal drobný problém, 
    /// že v 64-bitové verzi OS se Oracle instalační program & nastavení
    /// ukládá někam jinam - na rozdíl 32-bitového systému, ale jinam.
    /// <para>
    /// Data jsou hledána postupně v těchto umístěních:
    /// <list type="number">
    /// <item>V klíči <c>SOFTWARE\ORACLE</c> v HKEY_LOCAL_MACHINE;</item>
    /// <item>Na 64-bitovém OS v klíči <c>SOFTWARE\Wow6432Node\ORACLE</c> v HKEY_LOCAL_MACHINE;</item>
    /// <item>Na 64-bitovém OS v registrech aktuálního uživatele (podle jeho SID) v klíči
    /// <c>SOFTWARE\Classes\VirtualStore\MACHINE\SOFTWARE\Wow6432Node\ORACLE</c>.</item>
    /// </list>
    /// </para>
    /// </remarks>
    static class RegistryUtils
    {
        #region Konstanty
        /// <summary>
        /// Cesta k jménu klíče se sadou parametrů Oracle.
        /// </summary>
        private const string swOraKey = @"SOFTWARE\ORACLE";

        /// <summary>
        /// Cesta k jménu klíče se sadou parametrů Oracle u 64-bitové verze OS Windows.
        /// </summary>
        private const string swOraKey64 = @"SOFTWARE\Wow6432Node\ORACLE";

        /// <summary>
        /// Cesta ke klíči VirtualStore v registrech uživatele.
        /// </summary>
        private const string swOraKeyVirt = @"SOFTWARE\Classes\VirtualStore\MACHINE\";

        /// <summary>
        /// Řetězec <b>SID</b> aktuálního uživatele.
        /// </summary>
        private static readonly string sid = getUserSid();
        #endregion Konstanty

        #region Funkce
        /// <summary>
        /// Zjistí <b>SID</b> (Security Identifier) přihlášeného uživatele.
        /// </summary>
        /// <returns>Řetězec reprezentující <b>SID</b> uživatele</returns>
        private static string getUserSid()
        {
            // Because sid is a static initializer, this lookup runs once, when RegistryUtils is
            // first used. If it throws, every later call into the class fails with
            // TypeInitializationException.
            var directoryEntry = new DirectoryEntry(string.Format(@"WinNT://{0}/{1}", Environment.UserDomainName,
                                                                  Environment.UserName));
            var sidObject = directoryEntry == null ? null : directoryEntry.InvokeGet(@"objectSID");
            // objectSID is the binary SID. SecurityIdentifier turns it into the "S-1-5-..." string
            // that names the user's hive under HKEY_USERS.
            var securityIdentifier = sidObject == null ? null : new SecurityIdentifier((byte[])sidObject, 0);
            return securityIdentifier == null ? null : securityIdentifier.Value;
        }
        #endregion Funkce

        #region Metody

        /// <summary>
        /// Přístupová metoda k uloženému parametru (proměnné prostředí) <b>ORACLE_HOME</b>.
        /// </summary>
        /// <returns>Hodnota proměnné <b>ORACLE_HOME</b>, pokud je nastavena; null, pokud není.</returns>
        internal static string GetOraHome()
        {
            // Sources are tried in order and the first non-empty value wins. A null result means
            // no source had the key. Is64BitOperatingSystem tests the OS, not the bitness of this
            // process.
            string OraHome = null;

            // Pro 32-bitovou verzi OS:
            using (var oKey = Registry.LocalMachine.OpenSubKey(swOraKey))
            {
                if (oKey != null)
                {
                    // The string.Empty default turns a missing value into "", while a missing key
                    // leaves null. Callers test both cases with IsNullOrEmpty and fall back to the
                    // default folder.
                    OraHome = oKey.GetValue(@"ORACLE_HOME", string.Empty).ToString();
                }
            }
            // Test na 64-bit
            if (Environment.Is64BitOperatingSystem)
            {
                // Pokud není proměnná zjištěna, je nutno hledat dál - Wow6432Node
                if (string.IsNullOrEmpty(OraHome))
                {
                    // Pro 64-bitovou verzi OS ochlastáme Wow6432Node:
                    using (var oKey64 = Registry.LocalMachine.OpenSubKey(swOraKey64))
                    {
                        if (oKey64 != null)
                        {
                            OraHome = oKey64.GetValue(@"ORACLE_HOME", string.Empty).ToString();
                        }
                    }
                }
                // Pokud není proměnná zjištěna i nadále, je nutno hledat dál ve VirtualStore...
                if (string.IsNullOrEmpty(OraHome))
                {
                    // VirtualStore holds HKLM writes that Windows redirected into the user's own
                    // hive, so a value written there by a process without administrator rights is
                    // found only this way. The full path looks like
                    // <sid>\SOFTWARE\Classes\VirtualStore\MACHINE\SOFTWARE\Wow6432Node\ORACLE.
                    using (var oUKey64 = Registry.Users.OpenSubKey(sid + @"\" + swOraKeyVirt + swOraKey64))
                    {
                        if (oUKey64 != null)
                        {
                            OraHome = oUKey64.GetValue(@"ORACLE_HOME", string.Empty).ToString();
                        }
                    }
                }
            }

            return OraHome;
        }

        /// <summary>
        /// Přístupová metoda k uloženému parametru (proměnné prostředí) <b>APL_HOME</b>.
        /// </summary>
        /// <returns>Hodnota proměnné <b>APL_HOME</b>, pokud je nastavena; null, pokud není.</returns>
        internal static string GetAplHome()
        {
            // This uses the same lookup order and empty-value rules as GetOraHome, so the two must
            // be kept in step.
            string AplHome = null;

            // Pro 32-bitovou verzi OS:
            using (var oKey = Registry.LocalMachine.OpenSubKey(swOraKey))
            {
                if (oKey != null)
                {
                    AplHome = oKey.GetValue(@"APL_HOME", string.Empty).ToString();
                }
            }
            // Test na 64-bit
            if (Environment.Is64BitOperatingSystem)
            {
                // Pokud není proměnná zjištěna, je nutno hledat dál - Wow6432Node
                if (string.IsNullOrEmpty(AplHome))
                {
                    // Pro 64-bitovou verzi OS ochlastáme Wow6432Node:
                    using (var oKey64 = Registry.LocalMachine.OpenSubKey(swOraKey64))
                    {
                        if (oKey64 != null)
                        {
                            AplHome = oKey64.GetValue(@"APL_HOME", string.Empty).ToString();
                        }
                    }
                }
                // Pokud není proměnná zjištěna i nadále, je nutno hledat dál ve VirtualStore...
                if (string.IsNullOrEmpty(AplHome))
                {
                    using (var oUKey64 = Registry.Users.OpenSubKey(sid + @"\" + swOraKeyVirt + swOraKey64))
                    {
                        if (oUKey64 != null)
                        {
                            AplHome = oUKey64.GetValue(@"APL_HOME", string.Empty).ToString();
                        }
                    }
                }
            }
            return AplHome;
        }

        #endregion Metody
    }
}
