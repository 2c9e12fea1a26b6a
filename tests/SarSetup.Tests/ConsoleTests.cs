/*
 * Runs the setup tool's console modes and checks their exit code and printed text. Each test
 * builds its own machine folder with Machine.Create and may change it with helpers such as
 * InstallSar or PutModifiedSarAsio. It then reads what Machine.SarSetup returns for --selftest or
 * --status. The SarHost test starts real processes and must send them --stop in its finally block.
 * The last test maps a copied SarAsio dll into this very process so that it is reported as a user.
 */
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using Xunit;

namespace SarSetup.Tests
{
    /// <summary>--selftest and --status, each through stubs/run in a machine of its own.</summary>
    public class ConsoleTests
    {
        [Fact]
        public void SelfTestPassesEveryCheck()
        {
            // An exit code of 0 is not enough on its own: the output must also end with the
            // zero-failures summary and contain no single failure line.
            var (exit, output) = Machine.SarSetup(Machine.Create(), "--selftest");
            Assert.Equal(0, exit);
            Assert.EndsWith("失敗 0 項。\n", output);
            Assert.DoesNotContain("失敗：", output);
        }

        [Fact]
        public void StatusPrintsTheReleaseAndNothingInstalled()
        {
            var (exit, output) = Machine.SarSetup(Machine.Create(), "--status");
            Assert.Equal(0, exit);
            // Only the text up to the commit is pinned, so the commit hash itself may differ from
            // run to run.
            Assert.StartsWith("發布版本：羊大修正版 0.13.1.2，提交 ", output);
            // The leading and trailing newlines make the assert match a whole line, not just a
            // line that starts the same way.
            Assert.Contains("\nSAR 驅動：未安裝。\n", output);
            Assert.Contains("\nSarAsio：未安裝。\n", output);
            // With no trailing newline, only the start of this line is pinned.
            Assert.Contains("\nSAR 設定：尚未建立。", output);
        }

        [Fact]
        public void StatusFollowsSarAndTheModifiedSarAsio()
        {
            string machine = Machine.Create();
            // InstallSar must report 0 before the status is read. The installed driver is then
            // reported as another version, and SarAsio without a version mark as unrecognized.
            Assert.Equal(0, Machine.InstallSar(machine));
            string output = Machine.SarSetup(machine, "--status").Output;
            Assert.Contains("\nSAR 驅動：其他版本（不是官方 0.13.1），已載入。\n", output);
            Assert.Contains("\nSarAsio：無法辨識（沒有羊大修正版的版本標示", output);

            // Once the modified dll is in place, the status reports the same version as the
            // release and shows that the .orig backup exists.
            Machine.PutModifiedSarAsio(machine);
            output = Machine.SarSetup(machine, "--status").Output;
            Assert.Contains("\nSarAsio：已安裝羊大修正版 0.13.1.2（與本發布相同）。\n", output);
            Assert.Contains("\nSarAsio 原版備份（SarAsio_x64.dll.orig）：有。\n", output);
        }

        [Fact]
        public void StatusTellsOurRunningSarHostFromAnotherCopy()
        {
            string machine = Machine.Create();
            string home = Path.Combine(machine, "home");
            // The config is written under home/.config, the same folder StartSarHost passes as
            // APPDATA.
            Directory.CreateDirectory(Path.Combine(home, ".config", "SynchronousAudioRouter"));
            File.WriteAllText(Path.Combine(home, ".config", "SynchronousAudioRouter", "default.json"), "{}");
            string installed = Path.Combine(home, ".local", "share", "SarHost", "SarHost.exe");
            string other = Path.Combine(machine, "other", "SarHost.exe");
            // The same release SarHost.exe is copied to the installed path under home/.local/share
            // and to an unrelated folder, so the two processes differ only by their path.
            foreach (string copy in new[] { installed, other })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(Path.Combine(Machine.Release(machine), "SarHost.exe"), copy);
            }
            // A value named SarHost with the data x in this values.xml is enough for the autostart
            // line to read yes.
            string run = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run");
            Directory.CreateDirectory(run);
            File.WriteAllText(Path.Combine(run, "values.xml"), "<values><value name=\"SarHost\" type=\"string\">x</value></values>");
            try
            {
                // While only the other copy runs, the status says not running and names that
                // copy's path. The line reads yes only after the installed copy is started as
                // well.
                StartSarHost(other, home);
                string output = Machine.SarSetup(machine, "--status").Output;
                Assert.Contains("\nSarHost：已安裝羊大修正版（版本未標示，與本發布相同）。\n", output);
                Assert.Contains("\nSarHost 登入自動啟動：有。\n", output);
                Assert.Contains("\nSarHost 執行中：否，但有另一份 SarHost 在執行（" + other + "）。\n", output);

                StartSarHost(installed, home);
                Assert.Contains("\nSarHost 執行中：是。\n", Machine.SarSetup(machine, "--status").Output);
            }
            finally
            {
                // Because this sits in finally, the started SarHost processes get the --stop
                // request even after a failed assert.
                Machine.Start(other, "--stop", machine);
            }
        }

        private static void StartSarHost(string path, string home)
        {
            // UseShellExecute must be false for EnvironmentVariables to apply. Disposing the
            // Process object only releases the handle; the started program keeps running, and the
            // 300 ms sleep gives it time to come up before the caller reads the status.
            var info = new ProcessStartInfo(path) { UseShellExecute = false };
            info.EnvironmentVariables["APPDATA"] = Path.Combine(home, ".config");
            Process.Start(info).Dispose();
            System.Threading.Thread.Sleep(300);
        }

        [Fact]
        public void StatusReportsABrokenConfigAndAMissingVersionFile()
        {
            string machine = Machine.Create();
            string config = Path.Combine(machine, "home", ".config", "SynchronousAudioRouter");
            Directory.CreateDirectory(config);
            // Truncated JSON makes the config unreadable, and deleting the version file turns the
            // release line's commit part into a not-found note. The exit code must still be 0.
            File.WriteAllText(Path.Combine(config, "default.json"), "{\"endpoints\":");
            File.Delete(Path.Combine(Machine.Release(machine), ReleaseInfo.VersionFileName));
            var (exit, output) = Machine.SarSetup(machine, "--status");
            Assert.Equal(0, exit);
            Assert.StartsWith("發布版本：羊大修正版 0.13.1.2，版本.txt 不明（找不到 版本.txt）。\n", output);
            Assert.Contains("\nSAR 設定：無法讀取 ", output);
        }

        [Fact]
        public void AProgramThatLoadedSarAsioIsAUser()
        {
            // A random temp folder keeps this copy apart from the release and from other runs.
            string dll = Path.Combine(Path.GetTempPath(), "sarsetup-" + Path.GetRandomFileName(), ReleaseInfo.SarAsioFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(dll));
            File.Copy(Path.Combine(Machine.Release(), ReleaseInfo.SarAsioFileName), dll);
            // Holding a mapped view keeps the file mapped into this process, so FindSarAsioUsers
            // must list this process's name. Once the using blocks dispose the view and the
            // mapping, the list must be empty.
            using (var file = MemoryMappedFile.CreateFromFile(dll, FileMode.Open))
            using (file.CreateViewAccessor())
            using (Process self = Process.GetCurrentProcess())
            {
                Assert.Contains(self.ProcessName, StatusDetector.FindSarAsioUsers());
            }
            Assert.Empty(StatusDetector.FindSarAsioUsers());
        }
    }
}
