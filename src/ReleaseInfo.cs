/*
 * Describes the folder the tool runs from. It reads 版本.txt once, at load, to get the commit and a
 * table of file names and SHA-256 hashes, and resolves paths, fork versions and expected hashes
 * relative to that folder. If the version file is missing or unreadable, Load still returns an
 * instance, with LoadError set and no hashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SarSetup
{
    /// <summary>發布資料夾的資訊：所在位置、版本.txt 裡的提交與檔案雜湊。</summary>
    internal sealed class ReleaseInfo
    {
        public const string VersionFileName = "版本.txt";
        public const string SarAsioFileName = "SarAsio_x64.dll";
        public const string SarHostFileName = "SarHost.exe";
        public const string MsiFileName = "SynchronousAudioRouter_x64_0_13_1.msi";
        /// <summary>
        /// Prerequisites blocks installing SAR unless the bundled MSI hashes to this value.
        /// </summary>
        public const string MsiSha256 = "DA2841DBF830B78476947E4109513A23BD3A6E029C7021C971C28DFC7FEC1E4E";
        public const string MsiProductCode = "{F97874B4-2AF5-4F52-A1AC-7CAD1A57BFDA}";

        /// <summary>
        /// Keys are file names compared without regard to case; values are 64-character hashes in
        /// uppercase.
        /// </summary>
        private readonly Dictionary<string, string> hashes;

        private ReleaseInfo(string directory, string commit, Dictionary<string, string> hashes, string loadError)
        {
            Directory = directory;
            Commit = commit;
            this.hashes = hashes;
            LoadError = loadError;
        }

        public string Directory { get; }

        public string Commit { get; }

        public string LoadError { get; }

        public string ShortCommit
        {
            get
            {
                if (Commit == null)
                {
                    return null;
                }
                // For example, a 40-character commit is cut down to its first 12 characters, while
                // shorter commits are returned whole.
                return Commit.Length <= 12 ? Commit : Commit.Substring(0, 12);
            }
        }

        public string PathOf(string fileName)
        {
            return Path.Combine(Directory, fileName);
        }

        public string ForkVersionOf(string fileName)
        {
            return ForkVersion.Read(PathOf(fileName));
        }

        public string DisplayVersion()
        {
            // The SarHost version is preferred; the SarAsio version is used only when SarHost
            // yields none.
            return ForkVersionOf(SarHostFileName) ?? ForkVersionOf(SarAsioFileName);
        }

        /// <summary>
        /// 版本.txt 記載的雜湊；沒有記載時改算發布資料夾裡那個檔案的雜湊，檔案不存在或讀不到就回 null。
        /// </summary>
        public string ExpectedHash(string fileName)
        {
            string hash;
            // A hash recorded in 版本.txt takes precedence over one computed from the file in the
            // folder.
            if (hashes.TryGetValue(fileName, out hash))
            {
                return hash;
            }
            var path = PathOf(fileName);
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                return FileHash.Sha256(path);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static ReleaseInfo Load(string directory)
        {
            var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var versionPath = Path.Combine(directory, VersionFileName);
            if (!File.Exists(versionPath))
            {
                return new ReleaseInfo(directory, null, hashes, "找不到 版本.txt");
            }

            string[] lines;
            try
            {
                lines = File.ReadAllLines(versionPath, Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return new ReleaseInfo(directory, null, hashes, "無法讀取 版本.txt：" + ex.Message);
            }

            string commit = null;
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (line.StartsWith("提交：", StringComparison.Ordinal))
                {
                    // Substring(3) drops the three-character prefix 提交：.
                    commit = ParseCommit(line.Substring(3));
                }
                else if (line.StartsWith("- ", StringComparison.Ordinal))
                {
                    // Lines starting with "- " carry file hashes. A later line for the same name
                    // overwrites an earlier one.
                    AddHashLine(hashes, line.Substring(2));
                }
            }
            // When there is no commit line, any hashes found are kept, but LoadError is still set.
            return new ReleaseInfo(directory, commit, hashes, commit == null ? "版本.txt 裡沒有提交資訊" : null);
        }

        private static string ParseCommit(string value)
        {
            // Everything from the first full-width opening parenthesis onward is dropped, so
            // abc123（note） gives abc123. An empty result becomes null.
            var end = value.IndexOf('（');
            var commit = (end >= 0 ? value.Substring(0, end) : value).Trim();
            return commit.Length > 0 ? commit : null;
        }

        private static void AddHashLine(Dictionary<string, string> hashes, string body)
        {
            // Splits at the last full-width colon, so a name that contains a colon stays whole.
            // Lines with no colon, or with the colon at position 0, are skipped.
            var separator = body.LastIndexOf('：');
            if (separator <= 0)
            {
                return;
            }
            var name = body.Substring(0, separator).Trim();
            var hash = body.Substring(separator + 1).Trim();
            // Values that are not exactly 64 characters long are ignored.
            if (hash.Length == 64)
            {
                hashes[name] = hash.ToUpperInvariant();
            }
        }
    }
}
