/*
 * Builds the list of ASIO drivers found under SOFTWARE\ASIO in both the 64-bit and 32-bit registry
 * views of HKLM. ReadView turns one view into name/CLSID pairs, Merge orders, filters and
 * de-duplicates them into AsioDriverInfo entries, and Find, FindLoose and FirstUsable pick one
 * entry back out of that list. Nothing is cached, so each Load reads the registry again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;

namespace SarSetup
{
    /// <summary>一個登記在系統上的 ASIO 驅動。</summary>
    internal sealed class AsioDriverInfo
    {
        public AsioDriverInfo(string name, string clsid, bool is64Bit)
        {
            Name = name;
            Clsid = clsid;
            Is64Bit = is64Bit;
        }

        public string Name
        {
            get;
        }

        /// <summary>
        /// Holds the CLSID text exactly as it came from the registry, untrimmed, so Find matches it
        /// only when the saved string is identical.
        /// </summary>
        public string Clsid
        {
            get;
        }

        public bool Is64Bit
        {
            get;
        }
    }

    /// <summary>
    /// 目前機器上登記的 32/64 位元 ASIO 驅動。SAR 本身不列進來，免得 SAR 指向自己。
    /// </summary>
    internal static class AsioDrivers
    {
        // ASIO 驅動登記在 SOFTWARE\ASIO 底下，每個 subkey 是驅動名稱、底下的 CLSID 是驅動的
        // COM 介面。
        private const string AsioKey = @"SOFTWARE\ASIO";

        /// <summary>依名稱排序、去掉重複的條目，64 位元登記的驅動優先於 32 位元。</summary>
        public static List<AsioDriverInfo> Load()
        {
            return Merge(ReadView(RegistryView.Registry64), ReadView(RegistryView.Registry32));
        }

        /// <summary>
        /// Walks the 64-bit view first and the 32-bit view second, each sorted by name under the
        /// current culture ignoring case, so the result is all 64-bit entries in name order
        /// followed by the 32-bit ones. A CLSID is kept only the first time its normalized form is
        /// seen, so a driver registered in both views, even with different case or braces, appears
        /// once and is flagged 64-bit.
        /// </summary>
        public static List<AsioDriverInfo> Merge(
            IEnumerable<KeyValuePair<string, string>> view64, IEnumerable<KeyValuePair<string, string>> view32)
        {
            List<AsioDriverInfo> result = new List<AsioDriverInfo>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (bool is64 in new[] { true, false })
            {
                foreach (KeyValuePair<string, string> pair in (is64 ? view64 : view32)
                    .OrderBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase))
                {
                    string name = pair.Key;
                    string clsid = pair.Value == null ? "" : pair.Value.Trim();
                    // seen.Add is evaluated last, so an entry rejected for an empty CLSID or for
                    // being SAR never claims its key.
                    if (clsid.Length == 0 || IsSar(name, clsid)
                        || !seen.Add(NormalizeClsid(clsid)))
                    {
                        continue;
                    }
                    result.Add(new AsioDriverInfo(name, pair.Value, is64));
                }
            }
            return result;
        }

        /// <summary>設定檔記的 CLSID 對得上目前的哪一個驅動；對不上就回 null。</summary>
        public static AsioDriverInfo Find(IEnumerable<AsioDriverInfo> drivers, string clsid)
        {
            if (string.IsNullOrEmpty(clsid) || drivers == null)
            {
                return null;
            }
            return drivers.FirstOrDefault(d => string.Equals(d.Clsid, clsid, StringComparison.Ordinal));
        }

        /// <summary>
        /// 比對忽略大小寫與外框的大括號；對不上就回 null。
        /// </summary>
        public static AsioDriverInfo FindLoose(IEnumerable<AsioDriverInfo> drivers, string clsid)
        {
            if (string.IsNullOrEmpty(clsid) || drivers == null)
            {
                return null;
            }
            string key = NormalizeClsid(clsid);
            return drivers.FirstOrDefault(d => NormalizeClsid(d.Clsid) == key);
        }

        /// <summary>
        /// Returns the first 64-bit entry, which for a list from Merge is the 64-bit driver with
        /// the lowest name; null when the list holds only 32-bit drivers or is empty.
        /// </summary>
        public static AsioDriverInfo FirstUsable(IEnumerable<AsioDriverInfo> drivers)
        {
            return drivers.FirstOrDefault(d => d.Is64Bit);
        }

        /// <summary>
        /// Rejects SAR by its registered name or by its fixed CLSID in normalized form, so a
        /// renamed key is still caught.
        /// </summary>
        private static bool IsSar(string name, string clsid)
        {
            return string.Equals(name, "Synchronous Audio Router", StringComparison.OrdinalIgnoreCase)
                || NormalizeClsid(clsid) == NormalizeClsid("{0569D852-1F6A-44A7-B7B5-EFB78B66BE21}");
        }

        /// <summary>
        /// Parsable GUIDs become the "D" form, lowercase hex with hyphens and no braces, so the
        /// braced and bare forms compare equal; any other text is only trimmed and upper-cased.
        /// </summary>
        private static string NormalizeClsid(string clsid)
        {
            Guid guid;
            return Guid.TryParse(clsid.Trim(), out guid)
                ? guid.ToString("D")
                : clsid.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// An IO, access or security failure ends the read but keeps the pairs already collected,
        /// so a partly readable key gives a partial list and an unreadable one an empty list.
        /// Subkeys whose CLSID value is missing, blank or not a string are left out.
        /// </summary>
        private static List<KeyValuePair<string, string>> ReadView(RegistryView view)
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey asio = hklm.OpenSubKey(AsioKey, false))
                {
                    if (asio == null)
                    {
                        return result;
                    }
                    foreach (string name in asio.GetSubKeyNames())
                    {
                        using (RegistryKey sub = asio.OpenSubKey(name, false))
                        {
                            string clsid = sub == null ? null : sub.GetValue("CLSID") as string;
                            if (!string.IsNullOrWhiteSpace(clsid))
                            {
                                result.Add(new KeyValuePair<string, string>(name, clsid));
                            }
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is SecurityException)
            {
                // 讀不到登記檔就當作沒有任何驅動。
            }
            return result;
        }
    }
}
