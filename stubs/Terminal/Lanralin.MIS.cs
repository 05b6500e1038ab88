// Stand-in for the host terminal: its text encoder and version check.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Lanralin.MIS
{
    public static class LanralinEncoder
    {
        /// <summary>
        /// Hex SHA-256 of the UTF-8 bytes of key and text; null for null text.
        /// </summary>
        public static string EncodeString(string s, string key)
        {
            if (s == null)
                return null;
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes((key ?? "") + s));
                var sb = new StringBuilder();
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// No build of the stand-in is a developer version.
        /// </summary>
        public static bool IsDevVer(string version)
        {
            return false;
        }
    }

}
