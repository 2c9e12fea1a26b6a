/*
 * Prints a one-line release summary followed by the detected SAR status lines and returns 0; if
 * detection fails, it prints the error and returns 1. Output is UTF-8 without a BOM, with CRLF
 * line endings, written to a stream that OpenStandardOutput attaches to the parent console when
 * this GUI-subsystem process has none.
 */
using System;
using System.IO;
using System.Text;

namespace SarSetup
{
    /// <summary>
    /// 用 --status 在主控台印出發布版本與 SAR 的安裝狀態。
    /// </summary>
    internal static class StatusCommand
    {
        public static int Run(ReleaseInfo release)
        {
            using (var writer = new StreamWriter(OpenStandardOutput(), new UTF8Encoding(false)))
            {
                writer.NewLine = "\r\n";

                try
                {
                    writer.WriteLine(ReleaseLine(release));
                    foreach (var line in StatusText.Lines(new StatusDetector(release).Detect()))
                    {
                        writer.WriteLine(line);
                    }
                    return 0;
                }
                catch (Exception ex)
                {
                    writer.WriteLine("無法偵測狀態：" + ex.Message);
                    return 1;
                }
            }
        }

        private static string ReleaseLine(ReleaseInfo release)
        {
            var version = release.DisplayVersion();
            // When no commit was read, LoadError explains why. For example, a missing file prints
            // 版本.txt 不明（找不到 版本.txt）.
            var detail = release.Commit != null ? "提交 " + release.Commit : "版本.txt 不明（" + release.LoadError + "）";
            if (version == null)
            {
                return "發布版本：版本未標示，" + detail + "。";
            }
            return "發布版本：羊大修正版 " + version + "，" + detail + "。";
        }

        /// <summary>
        /// Windows 子系統的程式沒有標準輸出時（Stream.Null），先接上父行程的主控台再重新開啟標準輸出。
        /// </summary>
        internal static Stream OpenStandardOutput()
        {
            var stdout = Console.OpenStandardOutput();
            // Reopening is needed only after a successful attach. Before that, the output handle
            // was missing and the stream was null.
            if (stdout == Stream.Null && NativeMethods.TryAttachParentConsole())
            {
                stdout = Console.OpenStandardOutput();
            }
            return stdout;
        }
    }
}
