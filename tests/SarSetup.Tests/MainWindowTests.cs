/*
 * Drives MainForm through its buttons inside Ui.Run, then checks messages, the progress box,
 * status lines and files under Machine.Current. The constructor resets the machine before each
 * test. WithMainWindow opens the form and waits for the first status lines before running the test
 * body. Buttons are clicked by their text or by SetupActions.Title through Ui.ClickAndWait.
 * Dialogs are answered by whatever ui.OnDialog is set to, and shown messages collect in
 * ui.Messages.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SarSetup.Tests
{
    /// <summary>The main window and its actions, clicked in the stand-in machine of this test run.</summary>
    public class MainWindowTests
    {
        /// <summary>
        /// These paths are computed once, when the class is first used, from Machine.Current; every
        /// test checks these same paths.
        /// </summary>
        private static readonly string SarFolder = Path.Combine(Machine.Current, "Synchronous Audio Router");
        private static readonly string SarAsio = Path.Combine(SarFolder, ReleaseInfo.SarAsioFileName);

        /// <summary>
        /// xUnit creates a new instance for every test, so Reset runs before each one and no test
        /// sees what an earlier test installed.
        /// </summary>
        public MainWindowTests()
        {
            Machine.Reset();
        }

        /// <summary>Opens the main window as Program does, runs body with it, then closes it.</summary>
        private static void WithMainWindow(System.Action<Ui, Form> body)
        {
            Ui.Run(ui =>
            {
                using (var form = new MainForm(ReleaseInfo.Load(Machine.Release())))
                {
                    form.Show();
                    // Waits for the first detection to fill the status lines; without this wait,
                    // body could read an empty list.
                    Ui.Until(() => Ui.StatusLines(form).Count > 0);
                    body(ui, form);
                }
            });
        }

        private static bool SarHostRunning()
        {
            // Counts any process named SarHost, wherever it was started from.
            return Process.GetProcessesByName("SarHost").Any(p => p.Id > 0);
        }

        [Fact]
        public void ShowsTheStatusAndDetectsItAgainWhenAsked()
        {
            WithMainWindow((ui, form) =>
            {
                // The window title carries the release version followed by the commit.
                Assert.StartsWith("SAR 安裝工具 羊大修正版 0.13.1.2（提交 ", form.Text);
                Assert.Contains("SAR 驅動：未安裝。", Ui.StatusLines(form));
                // Installing outside the form changes nothing on screen until the re-detect button
                // runs detection again.
                Machine.InstallSar();
                Ui.ClickAndWait(form, "重新偵測");
                Assert.Contains("SAR 驅動：其他版本（不是官方 0.13.1），已載入。", Ui.StatusLines(form));
            });
        }

        [Fact]
        public void InstallSarStopsAtItsBlocker()
        {
            WithMainWindow((ui, form) =>
            {
                // With nothing installed beforehand, the action is blocked. Exactly one message
                // reports the mismatch with official 0.13.1, and the SAR folder is never created.
                Ui.ClickAndWait(form, SetupActions.Title(SetupAction.InstallSar));
                Assert.Contains("的內容與官方 0.13.1 不符", Assert.Single(ui.Messages));
                Assert.False(Directory.Exists(SarFolder));
            });
        }

        [Fact]
        public void InstallSarAsioPutsInTheModifiedDllAndKeepsTheOriginal()
        {
            // The official dll bytes are read before the window opens, so the .orig file written
            // by the install can be compared with them byte for byte.
            Machine.InstallSar();
            byte[] official = File.ReadAllBytes(SarAsio);
            WithMainWindow((ui, form) =>
            {
                Ui.ClickAndWait(form, SetupActions.Title(SetupAction.InstallSarAsio));
                Assert.Equal(official, File.ReadAllBytes(SarAsio + ".orig"));
                Assert.Contains("SarAsio：已安裝羊大修正版 0.13.1.2（與本發布相同）。", Ui.StatusLines(form));
            });
        }

        [Fact]
        public void RestoreSarAsioPutsTheOriginalBack()
        {
            // The official bytes are captured before PutModifiedSarAsio replaces the dll.
            // Restoring must bring exactly those bytes back and leave no .orig backup.
            Machine.InstallSar();
            byte[] official = File.ReadAllBytes(SarAsio);
            Machine.PutModifiedSarAsio();
            WithMainWindow((ui, form) =>
            {
                Ui.ClickAndWait(form, SetupActions.Title(SetupAction.RestoreSarAsio));
                Assert.Equal(official, File.ReadAllBytes(SarAsio));
                Assert.Contains("SarAsio 原版備份（SarAsio_x64.dll.orig）：無。", Ui.StatusLines(form));
            });
        }

        [Fact]
        public void InstallSarHostAsksForTheDevicesFirstThenUninstallRemovesIt()
        {
            Machine.InstallSar();
            Machine.PutModifiedSarAsio();
            WithMainWindow((ui, form) =>
            {
                // Cancel in the device dialog stops the action.
                ui.OnDialog = dialog => Ui.Click(dialog, "取消");
                Ui.ClickAndWait(form, SetupActions.Title(SetupAction.InstallSarHost));
                // After the cancel, the progress box must show the abort and no SarHost may be
                // running.
                Assert.Contains("已中止", Ui.All<ProgressBox>(form).Single().Text);
                Assert.False(SarHostRunning());

                // Saving the dialog writes the config at StatusDetector.ConfigPath, and SarHost
                // then runs with login autostart.
                ui.OnDialog = dialog => Ui.Click(dialog, "儲存");
                Ui.ClickAndWait(form, SetupActions.Title(SetupAction.InstallSarHost));
                Assert.True(File.Exists(StatusDetector.ConfigPath));
                var lines = Ui.StatusLines(form);
                Assert.Contains("SarHost 執行中：是。", lines);
                Assert.Contains("SarHost 登入自動啟動：有。", lines);

                // Uninstalling removes the install and the autostart entry, and stops the process.
                Ui.ClickAndWait(form, SetupActions.Title(SetupAction.UninstallSarHost));
                lines = Ui.StatusLines(form);
                Assert.Contains("SarHost：未安裝。", lines);
                Assert.Contains("SarHost 登入自動啟動：無。", lines);
                Assert.False(SarHostRunning());
            });
        }

        [Fact]
        public void UninstallSarThenRemoveTheLeftovers()
        {
            Machine.InstallSar();
            Machine.PutModifiedSarAsio();
            WithMainWindow((ui, form) =>
            {
                // After uninstalling SAR, the .orig backup must be the only file left in the
                // folder. The leftovers action then deletes the folder itself.
                Ui.ClickAndWait(form, SetupActions.Title(SetupAction.UninstallSar));
                Assert.Contains("SAR 驅動：未安裝。", Ui.StatusLines(form));
                Assert.Equal(new[] { SarAsio + ".orig" }, Directory.GetFiles(SarFolder));

                Ui.ClickAndWait(form, SetupActions.Title(SetupAction.RemoveSarLeftovers));
                Assert.False(Directory.Exists(SarFolder));
            });
        }

        [Fact]
        public void RemoveDriverCertificateHasNothingToDoWhenItIsNotTrusted()
        {
            WithMainWindow((ui, form) =>
            {
                // With nothing installed, this action ends with a single message saying there is
                // nothing to delete.
                Ui.ClickAndWait(form, SetupActions.Title(SetupAction.RemoveDriverCertificate));
                Assert.Equal("受信任發行者裡沒有 SAR 作者的驅動憑證，不需要刪除。", Assert.Single(ui.Messages));
            });
        }

        [Fact]
        public void RemoveAllUndoesEverything()
        {
            Machine.InstallSar();
            Machine.PutModifiedSarAsio();
            WithMainWindow((ui, form) =>
            {
                // OnDialog is set before InstallSarHost so that the device dialog is saved rather
                // than cancelled.
                ui.OnDialog = dialog => Ui.Click(dialog, "儲存");
                Ui.ClickAndWait(form, SetupActions.Title(SetupAction.InstallSarHost));
                Assert.True(SarHostRunning());

                Ui.ClickAndWait(form, "全部移除");
                // The confirmation is the last message and lists all four steps in this order.
                Assert.StartsWith("會依序進行：移除 SarHost、還原 SarAsio、解除安裝 SAR、刪除殘留檔案。", ui.Messages.Last());
                Assert.EndsWith("全部移除完成。", Ui.All<ProgressBox>(form).Single().Text);
                Assert.False(SarHostRunning());
                Assert.False(Directory.Exists(SarFolder));
                Assert.Contains("SAR 驅動：未安裝。", Ui.StatusLines(form));

                // A second run finds nothing left and reports that instead of starting a plan.
                Ui.ClickAndWait(form, "全部移除");
                Assert.Equal("沒有需要移除的東西。", ui.Messages.Last());

                // Once SAR is reinstalled and then uninstalled through its own button, the plan
                // shrinks to the leftovers step alone.
                Machine.InstallSar();
                Machine.PutModifiedSarAsio();
                Ui.ClickAndWait(form, SetupActions.Title(SetupAction.UninstallSar));
                Ui.ClickAndWait(form, "全部移除");
                Assert.StartsWith("會依序進行：刪除殘留檔案。", ui.Messages.Last());
                Assert.EndsWith("全部移除完成。", Ui.All<ProgressBox>(form).Single().Text);
                Assert.False(Directory.Exists(SarFolder));
            });
        }
    }
}
