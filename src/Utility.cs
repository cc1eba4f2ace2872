using System;

namespace VersionUpdater
{
    public static class Utility
    {
        public static string GetStr(string old, string des)
        {
            var startIndex = old.IndexOf("\"", 0, StringComparison.Ordinal);
            var endIndex = old.IndexOf("\"", startIndex + 1, StringComparison.Ordinal);
            var result = old;
            // With no quotes, or only one, endIndex is -1 and the line is returned unchanged.
            if (endIndex > startIndex)
            {
                result = old.Substring(0, startIndex + 1) + des + old.Substring(endIndex);
            }
            return result;
        }
    }
}
