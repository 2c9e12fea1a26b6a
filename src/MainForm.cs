/*
 * Runs the setup window, which has three rows: a status list, a wrapping panel of buttons and a
 * progress box. There is one button for each SetupAction value and three more at the end. An
 * action button re-detects the system, asks Prerequisites for a precheck, confirms with the user,
 * then starts that action's processes one after another through RunStepAsync. Each step adds
 * messages to one output list, and the progress box shows that list again after every change. The
 * status field is shared state: RefreshStatus replaces it, and the prechecks, the step lists and
 * the leftover file list all read it. It is therefore refreshed before each check and after each
 * run, and SetBusy disables every button while a run is in progress.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SarSetup
{
    /// <summary>
    /// 主視窗：狀態頁、每個安裝動作一個按鈕、「管理虛擬裝置」與「全部移除」，以及進度文字框。
    /// </summary>
    internal sealed class MainForm : Form
    {
        private const string AppTitle = "SAR 安裝工具";

        /// <summary>「全部移除」的順序。</summary>
        private static readonly SetupAction[] RemovalOrder =
        {
            SetupAction.UninstallSarHost, SetupAction.RestoreSarAsio, SetupAction.UninstallSar,
            SetupAction.RemoveSarLeftovers, SetupAction.RemoveDriverCertificate
        };

        private readonly ReleaseInfo release;
        private readonly ScriptRunner runner;
        private readonly ListBox statusList = new ListBox();
        private readonly ProgressBox progress = new ProgressBox();
        /// <summary>
        /// Every button from AddButton, including the three extra ones, so SetBusy can disable them
        /// all during a run.
        /// </summary>
        private readonly List<Button> buttons = new List<Button>();
        /// <summary>
        /// Last detection result; it is null until the Load handler first calls RefreshStatus, and
        /// each refresh replaces it.
        /// </summary>
        private SystemStatus status;

        public MainForm(ReleaseInfo release)
        {
            this.release = release;
            runner = new ScriptRunner(release.Directory);
            string version = release.DisplayVersion();
            // Each suffix is left out when its value is null, so a release with neither shows only
            // AppTitle.
            Text = AppTitle + (version == null ? "" : " 羊大修正版 " + version)
                + (release.ShortCommit == null ? "" : "（提交 " + release.ShortCommit + "）");
            Font = SystemFonts.MessageBoxFont;
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(640, 480);
            Size = new Size(860, 640);

            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60f));  // 狀態
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));      // 按鈕
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40f));  // 進度

            statusList.Dock = DockStyle.Fill;
            // Without this the list would snap its height to whole rows instead of filling its
            // table cell.
            statusList.IntegralHeight = false;
            statusList.HorizontalScrollbar = true;
            statusList.AccessibleName = "目前狀態";
            statusList.TabIndex = 0;

            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, TabIndex = 1 };
            // Each pass of foreach has its own action variable, so each lambda runs the action of
            // its own button; buttons appear in the order Enum.GetValues returns the values.
            foreach (SetupAction action in Enum.GetValues(typeof(SetupAction)))
            {
                AddButton(panel, SetupActions.Title(action), async () => await RunActionAsync(action));
            }
            // Synchronous handlers return a completed task so they fit the Func<Task> that
            // AddButton takes.
            AddButton(panel, "管理虛擬裝置", () => { ManageDevices(); return Task.FromResult(0); });
            AddButton(panel, "全部移除", RemoveAllAsync);
            AddButton(panel, "重新偵測", () => { RefreshStatus(); return Task.FromResult(0); });

            progress.Dock = DockStyle.Fill;
            progress.Multiline = true;
            progress.ScrollBars = ScrollBars.Vertical;
            progress.AccessibleName = "進度";
            progress.TabIndex = 2;

            layout.Controls.Add(statusList, 0, 0);
            layout.Controls.Add(panel, 0, 1);
            layout.Controls.Add(progress, 0, 2);
            Controls.Add(layout);
            // The first detection waits for Load; until then status is null.
            Load += (sender, e) => RefreshStatus();
        }

        private void AddButton(FlowLayoutPanel panel, string text, Func<Task> click)
        {
            // TabIndex follows the order of adding, starting at 0. UseMnemonic is false so an
            // ampersand in a title is shown as typed.
            Button button = new Button { Text = text, UseMnemonic = false, AutoSize = true, AccessibleName = text, TabIndex = panel.Controls.Count };
            button.Click += async (sender, e) => await click();
            buttons.Add(button);
            panel.Controls.Add(button);
        }

        /// <summary>重新偵測並顯示狀態。</summary>
        private void RefreshStatus()
        {
            // The wait cursor is restored in finally even if Detect throws; in that case the list
            // keeps its old lines because the update below is skipped.
            Cursor previous = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                status = new StatusDetector(release).Detect();
            }
            finally
            {
                Cursor.Current = previous;
            }
            // BeginUpdate and EndUpdate hold back redraws while every line is replaced.
            statusList.BeginUpdate();
            statusList.Items.Clear();
            foreach (string line in StatusText.Lines(status))
            {
                statusList.Items.Add(line);
            }
            statusList.EndUpdate();
        }

        private void ManageDevices()
        {
            // Open can return null, and then no dialog is shown; the status is refreshed either
            // way because the config may have changed.
            using (VirtualDeviceDialog dialog = VirtualDeviceDialog.Open(this, StatusDetector.ConfigPath, false))
            {
                if (dialog != null)
                {
                    dialog.ShowDialog(this);
                }
            }
            RefreshStatus();
        }

        private async Task RunActionAsync(SetupAction action)
        {
            // Refreshing first makes the precheck see the current system and not the state from
            // the last run.
            RefreshStatus();
            string title = SetupActions.Title(action);
            Precheck check = Prerequisites.Check(action, status, release);
            // Confirm returns false on a blocker, on nothing to do, or when the user answers No.
            if (!Confirm(title, check, null))
            {
                return;
            }
            // A new list for each run, so the progress box shows only this run's messages.
            var output = new List<string>();
            SetBusy(true);
            try
            {
                await RunStepAsync(action, output);
            }
            finally
            {
                // Runs even if a step throws, so the buttons are always re-enabled and the status
                // matches what was changed.
                SetBusy(false);
                RefreshStatus();
            }
        }

        /// <summary>
        /// 把要移除的動作排成一個計畫：先整體檢查一次，每一步執行前再用剛偵測的狀態檢查；
        /// 擋下或失敗就停止，並說明是哪一步。
        /// </summary>
        private async Task RemoveAllAsync()
        {
            const string title = "全部移除";
            RefreshStatus();
            // Steps whose check reports nothing to do are dropped here. For example, with SAR not
            // installed, RestoreSarAsio is dropped even if its own check found work.
            var checks = RemovalOrder.Select(action => new { Action = action, Check = Prerequisites.Check(action, status, release) })
                .Where(step => step.Check.NothingToDo == null)
                // 沒有安裝 SAR 時沒有 SarAsio 可以還原，這一步不列入。
                .Where(step => step.Action != SetupAction.RestoreSarAsio || status.SarInstalled).ToList();
            List<SetupAction> plan = checks.Select(step => step.Action).ToList();
            if (plan.Count == 0)
            {
                MessageBox.Show(this, "沒有需要移除的東西。", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The plan as a whole is checked once, before the user is asked.
            string blocker = Prerequisites.RemovePlanBlocker(plan, status);
            if (blocker != null)
            {
                MessageBox.Show(this, blocker, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The steps' own blockers are checked again before each step runs.
            var combined = new Precheck();
            // The warnings and notes of all planned steps go into one confirmation dialog.
            foreach (var step in checks)
            {
                combined.Warnings.AddRange(step.Check.Warnings);
                combined.Notes.AddRange(step.Check.Notes);
            }
            // Lists the titles in plan order, joined by 、, before the question.
            string steps = "會依序進行：" + string.Join("、", plan.Select(SetupActions.Title)) + "。";
            if (!Confirm(title, combined, steps))
            {
                return;
            }

            var output = new List<string>();
            SetBusy(true);
            try
            {
                // The status is re-detected before each step because the previous step changed the
                // system. A step that now has nothing to do is logged and skipped; a blocker or a
                // failure stops the remaining steps, and the finally block still runs.
                foreach (SetupAction action in plan)
                {
                    string stepTitle = SetupActions.Title(action);
                    RefreshStatus();
                    Precheck check = Prerequisites.Check(action, status, release);
                    if (check.NothingToDo != null)
                    {
                        output.Add("略過「" + stepTitle + "」：" + check.NothingToDo);
                        continue;
                    }
                    if (check.Blocker != null)
                    {
                        output.Add("「" + stepTitle + "」無法進行：" + check.Blocker);
                        output.Add(title + "在「" + stepTitle + "」停止，之後的步驟沒有執行。");
                        Announce(output);
                        return;
                    }
                    if (!await RunStepAsync(action, output))
                    {
                        output.Add(title + "在「" + stepTitle + "」停止，之後的步驟沒有執行。");
                        Announce(output);
                        return;
                    }
                }
                // Reached only when no step stopped the plan.
                output.Add(title + "完成。");
                Announce(output);
            }
            finally
            {
                SetBusy(false);
                RefreshStatus();
            }
        }

        /// <summary>顯示檢查結果；回傳 true 表示要執行。</summary>
        private bool Confirm(string title, Precheck check, string intro)
        {
            // A blocker takes precedence over nothing-to-do; both end without running.
            if (check.Blocker != null)
            {
                MessageBox.Show(this, check.Blocker, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (check.NothingToDo != null)
            {
                MessageBox.Show(this, check.NothingToDo, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            var lines = new List<string>();
            if (intro != null)
            {
                lines.Add(intro);
            }
            lines.AddRange(check.Warnings.Select(warning => "警告：" + warning));
            lines.AddRange(check.Notes);
            // With no intro, warnings or notes, the action runs without a question. RemoveAllAsync
            // always passes an intro, so it always asks.
            if (check.Warnings.Count == 0 && check.Notes.Count == 0 && intro == null)
            {
                return true;
            }
            // "No" is the default button, so pressing Enter does not start the action.
            return MessageBox.Show(this, string.Join(Environment.NewLine + Environment.NewLine, lines)
                + Environment.NewLine + Environment.NewLine + "要繼續嗎？", title, MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        /// <summary>執行一個動作，把進度與結果寫進 output 並顯示；回傳是否成功。</summary>
        private async Task<bool> RunStepAsync(SetupAction action, List<string> output)
        {
            string title = SetupActions.Title(action);
            // Only InstallSarHost needs the SAR config. When the last detection found none, the
            // device dialog opens first, and cancelling it aborts before any process starts.
            if (action == SetupAction.InstallSarHost && !status.SarConfigExists && !CreateConfigForInstall())
            {
                output.Add("已中止「" + title + "」：沒有儲存 SAR 設定，SarHost 沒有它無法啟動。");
                Announce(output);
                return false;
            }
            // Steps returns factories, so each process starts only after the previous one has
            // finished successfully.
            foreach (Func<RunningProcess> start in Steps(action))
            {
                RunningProcess running = start();
                // A null Description gives the plain title with no parentheses.
                output.Add("正在" + title + (running.Description == null ? "" : "（" + running.Description + "）") + "…");
                Announce(output);
                RunResult result = await running.Task;
                output.AddRange(result.Output);
                if (!result.Succeeded)
                {
                    // StartError is shown when the process could not start; otherwise the exit
                    // code is shown, for example 結束代碼 1603. Restart codes from Msi count as
                    // success and never reach here.
                    output.Add("「" + title + "」失敗：" + (result.StartError ?? "結束代碼 " + result.ExitCode) + "。");
                    Announce(output);
                    return false;
                }
            }
            output.Add("「" + title + "」完成。");
            Announce(output);
            return true;
        }

        /// <summary>沒有 SAR 設定檔時先開「管理虛擬裝置」；取消或開不起來就回 false。</summary>
        private bool CreateConfigForInstall()
        {
            using (VirtualDeviceDialog dialog = VirtualDeviceDialog.Open(this, StatusDetector.ConfigPath, true))
            {
                return dialog != null && dialog.ShowDialog(this) == DialogResult.OK;
            }
        }

        /// <summary>每個動作依序要啟動的行程；前一個成功才啟動下一個。</summary>
        private IEnumerable<Func<RunningProcess>> Steps(SetupAction action)
        {
            // InstallSar has two steps: it trusts the driver certificate in-process, then runs
            // msiexec /i with the quoted MSI path. Each other action runs one step.
            switch (action)
            {
                case SetupAction.InstallSar:
                    return new Func<RunningProcess>[]
                    {
                        () => ScriptRunner.StartInProcess(TrustCertificate),
                        () => runner.StartMsiQuiet("/i \"" + release.PathOf(ReleaseInfo.MsiFileName) + "\"", LogPath("安裝"))
                    };
                case SetupAction.InstallSarAsio:
                    return new Func<RunningProcess>[] { () => runner.StartScript(SetupActions.InstallScript, "-SarAsio") };
                case SetupAction.InstallSarHost:
                    return new Func<RunningProcess>[] { () => runner.StartScript(SetupActions.InstallScript, "-SarHost") };
                case SetupAction.UninstallSarHost:
                    return new Func<RunningProcess>[] { () => runner.StartScript(SetupActions.UninstallScript, "-SarHost") };
                case SetupAction.RestoreSarAsio:
                    return new Func<RunningProcess>[] { () => runner.StartScript(SetupActions.UninstallScript, "-SarAsio") };
                case SetupAction.UninstallSar:
                    return new Func<RunningProcess>[]
                    {
                        () => runner.StartMsiQuiet("/x " + ReleaseInfo.MsiProductCode, LogPath("解除安裝"))
                    };
                case SetupAction.RemoveSarLeftovers:
                    // The leftover list is captured from the status detected just before this
                    // step.
                    List<string> files = status.SarLeftoverFiles;
                    return new Func<RunningProcess>[] { () => ScriptRunner.StartInProcess(output => RemoveLeftovers(files, output)) };
                // Covers RemoveDriverCertificate and any other action that is not listed above.
                default:
                    return new Func<RunningProcess>[] { () => ScriptRunner.StartInProcess(RemoveCertificate) };
            }
        }

        private static string LogPath(string what)
        {
            // The log is placed in the temp folder and named from the action word and the local
            // time to the second.
            return Path.Combine(Path.GetTempPath(), "SAR-" + what + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
        }

        /// <summary>
        /// Returns null on success or an error message; RemoveLeftovers and RemoveCertificate
        /// return the same way.
        /// </summary>
        private string TrustCertificate(List<string> output)
        {
            bool added;
            string error = DriverCertificate.EnsureTrusted(release.PathOf(DriverCertificate.FileName), out added);
            if (error == null)
            {
                output.Add(added ? "已把 SAR 作者的驅動憑證加入受信任發行者。" : "SAR 作者的驅動憑證已經在受信任發行者裡。");
            }
            return error;
        }

        private static string RemoveLeftovers(List<string> files, List<string> output)
        {
            try
            {
                // Only files that still exist are deleted, one at a time, so a failure midway
                // keeps the earlier deletions and their log lines.
                foreach (string file in files.Where(File.Exists))
                {
                    File.Delete(file);
                    output.Add("已刪除 " + file + "。");
                }
                // The SAR folder is removed only once it is empty.
                if (StatusDetector.IsSarDirectoryEmpty())
                {
                    Directory.Delete(StatusDetector.SarDirectory);
                    output.Add("已刪除空的資料夾 " + StatusDetector.SarDirectory + "。");
                }
                return null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return "無法刪除：" + ex.Message;
            }
        }

        private static string RemoveCertificate(List<string> output)
        {
            try
            {
                // A count of zero is still a success and only changes the message.
                int removed = DriverCertificate.RemoveTrusted();
                output.Add(removed > 0 ? "已從受信任發行者刪除 SAR 作者的驅動憑證。" : "受信任發行者裡沒有 SAR 作者的驅動憑證。");
                return null;
            }
            catch (Exception ex) when (ex is CryptographicException || ex is SecurityException || ex is UnauthorizedAccessException)
            {
                return "無法刪除 SAR 驅動憑證：" + ex.Message;
            }
        }

        private void Announce(List<string> output)
        {
            // Each call replaces the whole progress text with the lines gathered so far.
            progress.Announce(string.Join(Environment.NewLine, output));
        }

        private void SetBusy(bool busy)
        {
            foreach (Button button in buttons)
            {
                button.Enabled = !busy;
            }
            UseWaitCursor = busy;
        }
    }
}
