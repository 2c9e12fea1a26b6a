/*
 * Runs an installer step in one of three ways and returns it as a RunningProcess whose task
 * completes with a RunResult: a PowerShell script, a quiet MSI install, or an in-process action.
 * For scripts, two background threads read stdout and stderr into one locked list. A pool task
 * meanwhile polls for exit, waits up to three seconds for the readers, then copies the lines. MSI
 * runs capture no output; their result comes from the exit code and the log path. Start failures
 * never throw and come back through Failed with exit code -1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Diagnostics = System.Diagnostics;

namespace SarSetup
{
    /// <summary>在安裝資料夾內執行安裝腳本，並回收其輸出與結束代碼。</summary>
    /// <remarks>腳本一律由絕對路徑指向，不論程式目前位於何處都會找到它。</remarks>
    internal sealed class ScriptRunner
    {
        /// <summary>行程結束後，再等待讀取執行緒至多這麼久。</summary>
        private const int OutputDrainMilliseconds = 3000;

        /// <summary>腳本的絕對路徑會經環境變數交給宿主，避免反引號編碼。</summary>
        private const string ScriptPathVariable = "SARSETUP_SCRIPT";

        /// <summary>
        /// Serves both as the base for script paths and as the working directory of every started
        /// process.
        /// </summary>
        private readonly string directory;

        public ScriptRunner(string directory)
        {
            this.directory = directory;
        }

        /// <summary>啟動一個安裝或解除安裝腳本及其切換參數。</summary>
        public RunningProcess StartScript(string scriptName, params string[] switches)
        {
            // For example, directory "C:\Setup" and "install.ps1" give "C:\Setup\install.ps1"; a
            // rooted scriptName replaces directory entirely.
            var scriptPath = Path.Combine(directory, scriptName);

            // 單引號字串不做變數展開，才能安全地經過行程邊界。
            var wrapper = "$ErrorActionPreference = 'Stop'; " +
                "[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false); $code = 1; try { & $env:" + ScriptPathVariable +
                string.Concat(switches.Select(s => " " + s)) +
                "; $code = 0; if ($null -ne $LASTEXITCODE) { $code = $LASTEXITCODE } } " +
                "catch { Write-Host ('失敗：無法執行腳本：' + $_.Exception.Message) }; exit $code";

            // The wrapper starts with $code = 1, sets it to 0 after the call, and then takes
            // $LASTEXITCODE if the script set one. A terminating error prints a message and exits
            // 1. Switches are joined with spaces and inserted into the command text unquoted. The
            // UTF-8 console encoding matches the readers' StandardOutputEncoding.
            var info = new Diagnostics.ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + wrapper + "\"",
                WorkingDirectory = directory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false)
            };
            // This is set only in the child's environment, so the wrapper reads the path from $env
            // and the path never appears in the command-line text.
            info.EnvironmentVariables[ScriptPathVariable] = scriptPath;
            return StartCaptured(info);
        }

        /// <summary>啟動一個靜默安裝的 MSI，並寫入詳細記錄。</summary>
        public RunningProcess StartMsiQuiet(string arguments, string logPath)
        {
            // Caller arguments come first, followed by no UI, no reboot and a verbose log written
            // to logPath. Nothing is redirected, so the log is the only record.
            var info = new Diagnostics.ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                Arguments = arguments + " /qn /norestart /l*v \"" + logPath + "\"",
                WorkingDirectory = directory,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            var process = new Diagnostics.Process { StartInfo = info };
            var startError = TryStart(process);
            if (startError != null)
            {
                // No wait task will own this process, so it must be released here.
                process.Dispose();
                return Failed(startError);
            }
            // WaitMsi disposes the process after exit; Describe reads Id, which exists only after
            // a successful start.
            return new RunningProcess(Describe(process), Task.Run(() => WaitMsi(process, logPath)));
        }

        /// <summary>啟動由安裝工具本身處理的動作，並收集其輸出。</summary>
        public static RunningProcess StartInProcess(Func<List<string>, string> work)
        {
            var task = Task.Run(() =>
            {
                var output = new List<string>();
                // The work fills output and returns null on success or an error message; an
                // exception thrown by work faults the task instead.
                var error = work(output);
                if (error != null)
                    output.Add(error);
                // An error message becomes the last output line and exit code 1.
                return new RunResult(error == null ? 0 : 1, output, null);
            });
            return new RunningProcess("由安裝工具本身處理", task);
        }

        /// <summary>回報無法啟動的原因。</summary>
        public static RunningProcess Failed(string startError) =>
            new RunningProcess(null, Task.FromResult(new RunResult(-1, new List<string>(), startError)));

        /// <summary>啟動行程並收集其標準輸出與標準錯誤。</summary>
        private static RunningProcess StartCaptured(Diagnostics.ProcessStartInfo info)
        {
            var process = new Diagnostics.Process { StartInfo = info };
            var startError = TryStart(process);
            if (startError != null)
            {
                process.Dispose();
                return Failed(startError);
            }
            var lines = new List<string>();
            // 兩條輸出各由一條執行緒讀取，避免緩衝區填滿時互等而卡住。
            var readersLeft = new CountdownEvent(2);
            // The readers start before any waiting so the child never blocks on a full pipe. Both
            // threads append to one list, so stdout and stderr lines interleave in arrival order.
            StartReader(process.StandardOutput, lines, readersLeft, "標準輸出");
            StartReader(process.StandardError, lines, readersLeft, "標準錯誤");
            return new RunningProcess(Describe(process), Task.Run(() => WaitCaptured(process, lines, readersLeft)));
        }

        /// <summary>等待行程結束，再給讀取執行緒一段時間收完輸出。</summary>
        private static RunResult WaitCaptured(Diagnostics.Process process, List<string> lines, CountdownEvent readersLeft)
        {
            using (process)
            {
                // The loop has no timeout, so a script that never exits is waited on forever.
                while (!process.WaitForExit(500))
                {
                    // 安裝期間不設時間限制。
                }
                // If the readers are still busy after 3000 ms, the result uses the lines gathered
                // so far. Lines read later still reach the list but miss the copy.
                readersLeft.Wait(OutputDrainMilliseconds);
                // The lock and ToList give the caller a snapshot that a late reader cannot change.
                lock (lines)
                    return new RunResult(process.ExitCode, lines.ToList(), null);
            }
        }

        /// <summary>
        /// Background threads do not keep the application alive if a pipe never closes.
        /// </summary>
        private static void StartReader(StreamReader reader, List<string> lines, CountdownEvent readersLeft, string name) => new Thread(() => ReadAll(reader, lines, readersLeft))
        {
            IsBackground = true,
            Name = $"SarSetup 讀取{name}"
        }.Start();

        private static void ReadAll(StreamReader reader, List<string> lines, CountdownEvent readersLeft)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lock (lines)
                        lines.Add(line);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // 行程關閉時輸出通道結束；收集到此為止。
            }
            finally
            {
                // Runs on every exit path, so the count reaches zero once both streams end.
                readersLeft.Signal();
            }
        }

        private static RunResult WaitMsi(Diagnostics.Process process, string logPath)
        {
            using (process)
            {
                process.WaitForExit();
                return RunResult.Msi(process.ExitCode, logPath);
            }
        }

        /// <summary>描述所啟動的行程。</summary>
        private static string Describe(Diagnostics.Process process) => Path.GetFileName(process.StartInfo.FileName) + "，程序識別碼 " + process.Id.ToString();

        /// <summary>啟動行程；無法啟動時回報原因。</summary>
        private static string TryStart(Diagnostics.Process process)
        {
            try
            {
                // Start throws when, for example, the executable cannot be found or launched; the
                // catch turns this into a message instead.
                process.Start();
                return null;
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException || e is IOException)
            {
                return $"無法啟動 {process.StartInfo.FileName}：{e.Message}";
            }
        }
    }
}
