/*
 * Checks the setup rules on hand-built SystemStatus values and small temp folders, without opening
 * any window. It covers Prerequisites.Check and RemovePlanBlocker, StatusText.Lines, ReleaseInfo's
 * reading of the version file, RunResult for msi exit codes, ScriptRunner for PowerShell scripts,
 * and StatusDetector's SarAsio kinds. InstalledSar gives the starting state. Each test then
 * changes fields step by step, so later asserts depend on the changes made before them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SarSetup.Tests
{
    /// <summary>The rules the jobs rest on: prechecks, status texts, the release file, run results.</summary>
    public class RuleTests
    {
        /// <summary>
        /// A fully installed SAR with official SarAsio and a loaded driver. The SarHost path is one
        /// that blocker texts are checked for.
        /// </summary>
        private static SystemStatus InstalledSar()
        {
            return new SystemStatus
            {
                DriverFileExists = true, SarAsioKind = SarAsioKind.Official, AsioRegistered = true,
                SarProductInstalled = true, DriverState = DriverState.Loaded, SarHostExe = "C:\\SarHost.exe"
            };
        }

        [Fact]
        public void PrechecksBlockOrSkipInTheirOrder()
        {
            var release = ReleaseInfo.Load(Machine.Release());
            // The temp folder holds no release files, so the missing-files blocker comes first,
            // ahead of the SarAsio user that would otherwise block.
            var empty = ReleaseInfo.Load(Path.GetTempPath());
            var status = InstalledSar();
            status.SarAsioUsers.Add("reaper");

            // Missing release files come before any other check.
            Assert.Equal("工具所在的資料夾缺少 SarAsio_x64.dll、install.ps1。請把整個發布資料夾一起複製，從資料夾裡執行這個工具。",
                Prerequisites.Check(SetupAction.InstallSarAsio, status, empty).Blocker);
            // With the release files present, the listed user blocks the install and is named in
            // the blocker. NothingToDo is set for ModifiedSame even while that user is still
            // listed.
            Assert.Contains("reaper", Prerequisites.Check(SetupAction.InstallSarAsio, status, release).Blocker);
            status.SarAsioKind = SarAsioKind.ModifiedSame;
            Assert.NotNull(Prerequisites.Check(SetupAction.InstallSarAsio, status, release).NothingToDo);
            // In a remove plan, RestoreSarAsio is blocked by the user, while a plan of only
            // UninstallSarHost has no blocker.
            Assert.Contains("reaper", Prerequisites.RemovePlanBlocker(new List<SetupAction> { SetupAction.RestoreSarAsio }, status));
            Assert.Null(Prerequisites.RemovePlanBlocker(new List<SetupAction> { SetupAction.UninstallSarHost }, status));

            status.SarAsioUsers.Clear();
            // With no config, NoConfigNote is the only note. An identity warning becomes the
            // blocker, word for word, for both installing and uninstalling SarHost.
            Assert.Equal(Prerequisites.NoConfigNote, Prerequisites.Check(SetupAction.InstallSarHost, status, release).Notes.Single());
            status.IdentityWarning = "另一個帳戶";
            Assert.Equal("另一個帳戶", Prerequisites.Check(SetupAction.InstallSarHost, status, release).Blocker);
            Assert.Equal("另一個帳戶", Prerequisites.Check(SetupAction.UninstallSarHost, status, release).Blocker);

            status.SarHostRunning = true;
            // A running SarHost blocks uninstalling SAR, and the blocker names its exe path.
            Assert.Contains("C:\\SarHost.exe", Prerequisites.Check(SetupAction.UninstallSar, status, release).Blocker);
            Assert.NotNull(Prerequisites.Check(SetupAction.RemoveSarLeftovers, status, release).Blocker);
            status.SarProductInstalled = false;
            status.SarDirectoryEmpty = true;
            // SarHostRunning and IdentityWarning are still set here, yet with the product gone and
            // the folder empty, leftovers removal has neither a blocker nor a nothing-to-do.
            Precheck leftovers = Prerequisites.Check(SetupAction.RemoveSarLeftovers, status, release);
            Assert.True(leftovers.Blocker == null && leftovers.NothingToDo == null);
        }

        [Fact]
        public void StatusLinesCompareVersionsAndWarn()
        {
            var status = InstalledSar();
            status.SarAsioKind = SarAsioKind.ModifiedOther;
            status.SarAsioVersion = "1.2";
            status.ReleaseSarAsioVersion = "1.3";
            status.AsioRegistered = false;
            status.SecureBootEnabled = true;
            status.DriverIsOfficial = null;
            status.DriverError = "拒絕存取";
            // DriverIsOfficial being null puts DriverError into the first line. With secure boot
            // on, the warning is the third line, and the unregistered ASIO entry adds a warning
            // further down.
            List<string> lines = StatusText.Lines(status);
            Assert.Equal("SAR 驅動：已安裝，但無法讀取檔案判斷版本（拒絕存取），已載入。", lines[0]);
            Assert.StartsWith("警告：安全開機開著時", lines[2]);
            Assert.Contains("SarAsio：已安裝羊大修正版 1.2，可更新到 1.3。", lines);
            Assert.Contains(lines, line => line.StartsWith("警告：登錄檔裡沒有 SAR 的 ASIO 驅動程式項目"));

            // Installed 1.4 against the release's 1.3 reads as newer. Equal versions with the kind
            // ModifiedOther read as same version, different content.
            status.SarAsioVersion = "1.4";
            Assert.Contains("SarAsio：已安裝羊大修正版 1.4，比本發布的 1.3 新。", StatusText.Lines(status));
            status.SarAsioVersion = "1.3";
            Assert.Contains("SarAsio：已安裝羊大修正版 1.3（版本號與本發布相同，但檔案內容不同，可重新安裝）。", StatusText.Lines(status));
        }

        [Fact]
        public void TheVersionFileGivesTheCommitAndTheHashes()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sarsetup-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "SarHost.exe"), "host");
            File.WriteAllLines(Path.Combine(folder, ReleaseInfo.VersionFileName), new[]
            {
                "提交：0123456789abcdef（說明）", "  - a：b.dll：" + new string('c', 64), "- short.dll：abc"
            });
            var release = ReleaseInfo.Load(folder);
            Assert.Equal("0123456789ab", release.ShortCommit);
            Assert.Equal(new string('C', 64), release.ExpectedHash("a：b.dll"));
            Assert.Null(release.ExpectedHash("short.dll"));
            // SarHost.exe has no entry in the version file, yet its expected hash equals the
            // SHA-256 of the file in the folder.
            Assert.Equal(FileHash.Sha256(Path.Combine(folder, "SarHost.exe")), release.ExpectedHash("SarHost.exe"));
        }

        [Fact]
        public void MsiExitCodesAndScriptResults()
        {
            // 3010 counts as success, and the last output line ends with the log path; 1618 does
            // not count as success.
            RunResult restart = RunResult.Msi(3010, "/tmp/x.log");
            Assert.True(restart.Succeeded);
            Assert.EndsWith("/tmp/x.log", restart.Output.Last());
            Assert.False(RunResult.Msi(1618, "/tmp/x.log").Succeeded);

            string folder = Path.Combine(Path.GetTempPath(), "sarsetup-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // exit.ps1 prints non-ASCII text and exits with 3; throw.ps1 throws only when given
            // -A.
            File.WriteAllText(Path.Combine(folder, "exit.ps1"), "Write-Output '中文'; exit 3");
            File.WriteAllText(Path.Combine(folder, "throw.ps1"), "param([switch]$A) if ($A) { throw 'boom' }");
            Directory.SetCurrentDirectory(Machine.Current);
            var runner = new ScriptRunner(folder);
            // The exit code passes through and the non-ASCII line arrives intact. A thrown error
            // gives a failed result with one line: the script-failure prefix followed by the
            // thrown message.
            RunResult exit = runner.StartScript("exit.ps1").Task.Result;
            Assert.Equal(3, exit.ExitCode);
            Assert.Equal(new[] { "中文" }, exit.Output);
            RunResult thrown = runner.StartScript("throw.ps1", "-A").Task.Result;
            Assert.False(thrown.Succeeded);
            Assert.Equal("失敗：無法執行腳本：boom", thrown.Output.Single());
            // A script that ends without exit and runs no native command succeeded.
            Assert.True(runner.StartScript("throw.ps1").Task.Result.Succeeded);
        }

        [Fact]
        public void DetectionTellsTheSarAsioKinds()
        {
            Machine.Reset();
            // After InstallSar, copying the dll to .orig is the only change, and with that copy
            // beside it the kind is ForkEvidence. SarLeftoverFiles lists the .orig file before the
            // dll.
            Machine.InstallSar();
            string dll = Path.Combine(Machine.Current, "Synchronous Audio Router", ReleaseInfo.SarAsioFileName);
            File.Copy(dll, dll + ".orig");
            var detector = new StatusDetector(ReleaseInfo.Load(Machine.Release()));
            SystemStatus status = detector.Detect();
            Assert.Equal(SarAsioKind.ForkEvidence, status.SarAsioKind);
            Assert.Equal(new[] { StatusDetector.SarAsioPath + ".orig", StatusDetector.SarAsioPath }, status.SarLeftoverFiles);

            // The release dll plus one trailing zero byte has content that differs from the
            // release, so the same detector now reports ModifiedOther.
            File.WriteAllBytes(dll, File.ReadAllBytes(Path.Combine(Machine.Release(), ReleaseInfo.SarAsioFileName)).Concat(new byte[] { 0 }).ToArray());
            Assert.Equal(SarAsioKind.ModifiedOther, detector.Detect().SarAsioKind);
        }
    }
}
