/*
 * Tells whether an executable is this modified build by looking for Marker in its ProductName, and
 * compares version strings.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SarSetup
{
    /// <summary>
    /// 從執行檔的版本資源判斷是不是修正版：ProductName 要帶 <see cref="Marker"/>。
    /// </summary>
    internal static class ForkVersion
    {
        public const string Marker = "羊大修正版";

        /// <summary>是修正版就回傳 FileVersion，不是的（沒有資源、讀不出來）回傳 null。</summary>
        public static string Read(string path)
        {
            FileVersionInfo info;
            try
            {
                info = FileVersionInfo.GetVersionInfo(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is ArgumentException)
            {
                return null;
            }
            // A file that cannot be read, or has no ProductName containing Marker, yields null, as
            // does a missing or blank FileVersion.
            if (info.ProductName == null
                || info.ProductName.IndexOf(Marker, StringComparison.Ordinal) < 0)
            {
                return null;
            }
            string version = info.FileVersion == null ? "" : info.FileVersion.Trim();
            return version.Length == 0 ? null : version;
        }

        /// <summary>兩個版本號比大小；解析不出來回傳 null。</summary>
        public static int? Compare(string a, string b)
        {
            Version x;
            Version y;
            // Both strings must parse as System.Version; components compare numerically, so
            // Compare("1.10", "1.9") is positive.
            if (!Version.TryParse(a, out x) || !Version.TryParse(b, out y))
            {
                return null;
            }
            return x.CompareTo(y);
        }
    }
}
