/*
 * Records what one step produced: an exit code, output lines, and an error when the step could not
 * start. Msi turns an msiexec exit code into a message line followed by the log path, and it marks
 * 1641 and 3010 as needing a restart.
 */
using System.Collections.Generic;

namespace SarSetup
{
    /// <summary>一個安裝動作的結果：結束代碼、收集到的輸出，或無法啟動的原因。</summary>
    internal sealed class RunResult
    {
        public RunResult(int exitCode, List<string> output, string startError)
        {
            ExitCode = exitCode;
            Output = output;
            StartError = startError;
        }

        public int ExitCode { get; }

        public List<string> Output { get; }

        /// <summary>Set when the process could not start; ExitCode is then -1.</summary>
        public string StartError { get; }

        /// <summary>Windows Installer finished but asks for a restart (3010, 1641).</summary>
        public bool RestartNeeded { get; private set; }

        public bool Succeeded
        {
            // Exit code 3010 from Msi sets RestartNeeded, so Succeeded is true. The same code
            // passed to the constructor gives false, because only Msi sets RestartNeeded.
            get { return StartError == null && (ExitCode == 0 || RestartNeeded); }
        }

        /// <summary>把 msiexec 的結束代碼寫成說明，最後一行是詳細記錄檔的位置。</summary>
        public static RunResult Msi(int exitCode, string logPath)
        {
            string text;
            switch (exitCode)
            {
                case 0:
                    text = "Windows Installer 完成。";
                    break;
                case 1602:
                    text = "Windows Installer 被取消（1602），沒有改變任何東西。";
                    break;
                case 1603:
                    text = "Windows Installer 發生嚴重錯誤（1603），已復原這次的變更。";
                    break;
                case 1618:
                    text = "另一個安裝程式正在執行（1618）。請等它結束後再試一次。";
                    break;
                case 1641:
                    text = "Windows Installer 完成，並已開始重新開機（1641）。";
                    break;
                case 3010:
                    text = "Windows Installer 完成，重新開機後才會生效（3010）。";
                    break;
                default:
                    text = "Windows Installer 失敗，結束代碼 " + exitCode + "。";
                    break;
            }
            // StartError is null here, and Output always has exactly two lines: the message and
            // the log path.
            return new RunResult(exitCode, new List<string> { text, "詳細記錄：" + logPath }, null)
            {
                RestartNeeded = exitCode == 1641 || exitCode == 3010
            };
        }
    }
}
