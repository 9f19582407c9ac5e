/*
 * Defines the exception type raised for crypto provider errors, and a thin wrapper over the
 * Windows private-profile functions that reads and writes INI values in the file given at
 * construction.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using GARDELIX.Passwords;
using System.Runtime.InteropServices;

namespace GARDELIX.CryptoProviders
{
    public class CryptoProviderException : Exception
    {
        public CryptoProviderException(string message) : base(message) {
        }
    }

    internal class IniFile
    {

        public string path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);


        public IniFile(string INIPath) {
            path = INIPath;
        }

        public void IniWriteValue(string Section, string Key, string Value) {
            WritePrivateProfileString(Section, Key, Value, path);
        }

        /// <summary>
        /// Reads into a 16384-character buffer with an empty default, so a missing section or key
        /// yields an empty string and a longer value comes back cut to the buffer size.
        /// </summary>
        public string IniReadValue(string Section, string Key) {
            StringBuilder intRet = new StringBuilder(16384);
            int i = GetPrivateProfileString(Section, Key, "", intRet, 16384, path);
            return intRet.ToString();
        }
    }
}
