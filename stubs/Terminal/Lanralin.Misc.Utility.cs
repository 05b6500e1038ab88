// Stand-in for the host terminal: string helpers.
using System;

namespace Lanralin.Misc.Utility
{
    public static class StringExtensions
    {
        public static string FastToLower(this string s)
        {
            return s == null ? null : s.ToLowerInvariant();
        }
    }

}
