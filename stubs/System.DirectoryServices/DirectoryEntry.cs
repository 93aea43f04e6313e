// Zástupce (stand-in) adresáře účtů Windows (WinNT://) pro běh pod Mono mimo Windows.
// Mono třídu DirectoryEntry neimplementuje a adresář WinNT je součástí hostitelského systému
// Windows; tato náhrada obsahuje jen členy, které volá RegistryUtils.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace System.DirectoryServices
{
    /// <summary>
    /// Položka adresáře účtů <c>WinNT://doména/uživatel</c>, hledaná v uživatelské databázi
    /// tohoto stroje (<c>/etc/passwd</c>).
    /// </summary>
    public class DirectoryEntry
    {
        /// <summary>
        /// Uživatelská databáze stroje.
        /// </summary>
        private const string passwdFile = @"/etc/passwd";

        /// <summary>
        /// Jméno uživatele z cesty k položce.
        /// </summary>
        private readonly string userName;

        /// <summary>
        /// Vytvoří položku adresáře pro zadanou cestu.
        /// </summary>
        /// <param name="path">Cesta ve tvaru <c>WinNT://doména/uživatel</c>.</param>
        public DirectoryEntry(string path)
        {
            userName = path.Substring(path.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// Vrátí vlastnost účtu; známá je jen <c>objectSID</c>, binární <b>SID</b> účtu.
        /// Unixový účet má SID <c>S-1-22-1-uid</c>.
        /// </summary>
        /// <param name="propertyName">Název vlastnosti.</param>
        /// <returns>Binární tvar <b>SID</b> účtu.</returns>
        public object InvokeGet(string propertyName)
        {
            if (!string.Equals(propertyName, @"objectSID", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException(propertyName);

            // Řádek passwd: jméno:heslo:uid:gid:...
            string[] account = File.ReadAllLines(passwdFile)
                                   .Select(line => line.Split(':'))
                                   .FirstOrDefault(fields => fields.Length > 2 && fields[0] == userName);
            if (account == null)
                throw new COMException(string.Format(@"Účet '{0}' nebyl nalezen.", userName));

            var sid = new SecurityIdentifier(@"S-1-22-1-" + account[2]);
            var binary = new byte[sid.BinaryLength];
            sid.GetBinaryForm(binary, 0);
            return binary;
        }
    }
}
