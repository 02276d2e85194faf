/*
 * Checks a user name and password against the local machine's accounts. On Windows it asks
 * LogonUser for an interactive logon on the local machine and closes the token it gets; elsewhere
 * it finds the user's line in /etc/shadow and compares crypt(3) of the password, salted with the
 * stored hash, to that hash.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace AutoMate.Plugins.Advanced.Core
{
    public static class Authenticate
    {
        /// <summary>
        /// Whether the password is that of the local account: LogonUser on Windows; elsewhere the
        /// account's hash in /etc/shadow, checked with crypt(3).
        /// </summary>
        public static bool AuthenticateUser(string userName, string password)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                IntPtr token;
                // "." names the local machine as the domain, and 0 picks the default logon
                // provider.
                if (!LogonUser(userName, ".", password, LogonInteractive, 0, out token))
                    return false;
                CloseHandle(token);
                return true;
            }
            // Matching on the name followed by ":" keeps "bob" from matching a line for "bobby";
            // reading the file needs read access to it.
            string account = File.ReadLines("/etc/shadow").FirstOrDefault(l => l.StartsWith(userName + ":"));
            string hash = account?.Split(':')[1];
            // crypt reuses the method and salt held in the stored hash, so the same password gives
            // the same string; a hash not starting with "$" returns false.
            return hash != null && hash.StartsWith("$") && Marshal.PtrToStringAnsi(crypt(password, hash)) == hash;
        }

        private const int LogonInteractive = 2;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("libcrypt.so.1")]
        private static extern IntPtr crypt(string key, string salt);
    }
}
