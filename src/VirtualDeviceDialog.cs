/*
 * Runs a modal Windows Forms editor for the SAR configuration file. Open reads and parses the
 * file, or starts from defaults. The constructor snapshots what was read and builds the controls,
 * and the add, edit and delete handlers change the in-memory document while setting the dirty
 * flag. Save puts the chosen driver into the document and serializes it, then skips writing if
 * nothing changed; otherwise it validates, warns about programs using SAR, checks the file was not
 * changed since opening, keeps a copy of an unreadable original, writes, and explains when the
 * change takes effect. The original bytes, text, driver CLSID and endpoint copies are the baseline
 * for that check and that explanation, and OnFormClosing asks before unsaved work is discarded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace SarSetup
{
    /// <summary>
    /// 管理虛擬裝置：底層音效卡＋虛擬裝置清單＋ 新增 / 修改 / 刪除 / 儲存 / 取消。
    /// </summary>
    internal sealed class VirtualDeviceDialog : Form
    {
        private const string DialogTitle = "管理虛擬裝置";
        private readonly ComboBox driverBox = new ComboBox();
        private readonly ListBox deviceList = new ListBox();

        private readonly string configPath;
        private readonly bool forInstall;
        private readonly SarConfigDocument document;
        private readonly List<AsioDriverInfo> drivers;
        private readonly byte[]? originalBytes;      // null 代表檔案不存在
        private readonly string? originalText;       // null 代表內容無法辨識（要改寫前先另存副本）
        /// <summary>
        /// Driver CLSID as read; empty when nothing was parsed, so SavedMessage compares the saved
        /// CLSID against an empty baseline.
        /// </summary>
        private readonly string? originalClsid;
        /// <summary>
        /// Separate copies of the endpoints as read, kept apart from the document because
        /// EditSelected changes endpoint objects in place.
        /// </summary>
        private readonly List<SarEndpoint> originalEndpoints;
        /// <summary>
        /// Whether the user changed anything; when false the close prompt is skipped, and it is
        /// passed to NeedsWrite on save.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Path of the copy of an unreadable original; set at most once, so a retried save does not
        /// copy the file again.
        /// </summary>
        private string? brokenCopyPath;

        private VirtualDeviceDialog(
            string configPath,
            bool forInstall,
            SarConfigDocument document,
            List<AsioDriverInfo> drivers,
            byte[]? originalBytes,
            string? originalText)
        {
            this.configPath = configPath;
            this.forInstall = forInstall;
            this.document = document;
            this.drivers = drivers;
            this.originalBytes = originalBytes;
            this.originalText = originalText;
            // With no parsed text (a missing or unreadable file) there is nothing on disk to keep,
            // so the dialog starts dirty and closing without saving is questioned.
            this.dirty = originalText is null;
            this.originalClsid = originalText is null ? "" : document.DriverClsid;
            // Each field is copied into a new object; sharing the objects would let in-place edits
            // rewrite the baseline and hide renames or type changes from SavedMessage.
            this.originalEndpoints = originalText is null
                ? new List<SarEndpoint>()
                : document.Endpoints.Select(e => new SarEndpoint { Id = e.Id, Name = e.Name, IsRecording = e.IsRecording, ChannelCount = e.ChannelCount }).ToList();
            // The controls must exist before FillDrivers fills the combo box; RefreshList(0)
            // selects the first device if there is one.
            BuildLayout();
            FillDrivers();
            RefreshList(0);
            FormClosing += OnFormClosing;
        }

        /// <summary>開啟視窗。讀檔失敗或內容無法辨識（使用者不選擇重建）時回傳 null，兩種情況都會先說明原因。</summary>
        public static VirtualDeviceDialog? Open(IWin32Window owner, string configPath, bool forInstall)
        {
            // Drivers are loaded first so a new default document can point at the first usable
            // driver, or at an empty CLSID when there is none.
            List<AsioDriverInfo> drivers = AsioDrivers.Load();
            AsioDriverInfo? firstDriver = AsioDrivers.FirstUsable(drivers);
            byte[]? bytes;
            try
            {
                bytes = SarConfigFile.ReadBytes(configPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors are caught here; the user is told why and no dialog
                // is created.
                MessageBox.Show(owner, "無法讀取 SAR 設定檔 " + configPath + "：" + ex.Message,
                    DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            if (bytes is null)
            {
                // 檔案不存在：從預設值開始
                return new VirtualDeviceDialog(configPath, forInstall,
                    SarConfigDocument.CreateDefault(firstDriver is null ? "" : firstDriver.Clsid), drivers, null, null);
            }
            string text;
            try
            {
                // A SarConfigException from decoding or parsing leads to the rebuild question
                // below.
                text = SarConfigFile.Decode(bytes);
                return new VirtualDeviceDialog(configPath, forInstall, SarConfigDocument.Parse(text), drivers, bytes, text);
            }
            catch (SarConfigException ex)
            {
                string question = "SAR 設定檔 " + configPath + " 的內容無法辨識：" + ex.Message
                    + Environment.NewLine + Environment.NewLine
                    + "按「是」從預設值重新開始（播放裝置 output 與錄音裝置 input）"
                    + "；儲存時會先把原本的檔案另存成 " + Path.GetFileName(configPath)
                    + ".broken-日期-時間，之後的儲存不會覆蓋它。" + Environment.NewLine
                    + "按「否」不開啟，設定檔維持原樣。";
                // The default button is No, so pressing Enter leaves the file untouched and
                // returns null.
                if (MessageBox.Show(owner, question, DialogTitle,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return null;
                }
                // Passing the bytes but no text marks the file as unreadable: the dialog starts
                // dirty, and Save copies these bytes aside before overwriting.
                return new VirtualDeviceDialog(configPath, forInstall,
                    SarConfigDocument.CreateDefault(firstDriver is null ? "" : firstDriver.Clsid), drivers, bytes, null);
            }
        }

        private void BuildLayout()
        {
            Text = DialogTitle;
            Font = SystemFonts.MessageBoxFont;
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            MinimumSize = new Size(560, 380);
            Size = new Size(680, 460);

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(8)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 底層音效卡 標題
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 音效卡下拉選單
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 虛擬裝置 標題
            // Only the list row takes a percentage, so it absorbs all resizing while the other
            // rows fit their content.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); // 裝置清單
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 按鈕

            // UseMnemonic false shows any ampersand literally instead of treating it as an access
            // key; the same holds for the other labels and buttons.
            Label driverLabel = new Label
            {
                Text = "底層音效卡：",
                UseMnemonic = false,
                AutoSize = true,
                TabIndex = 0
            };
            driverBox.DropDownStyle = ComboBoxStyle.DropDownList;
            driverBox.Dock = DockStyle.Fill;
            driverBox.AccessibleName = "底層音效卡";
            driverBox.AccessibleDescription = "SAR 實際使用的音效卡（ASIO 驅動程式）。DAW 選用 SAR 時，這張音效卡的聲道會和虛擬裝置的聲道一起出現。";
            driverBox.TabIndex = 1;
            driverBox.Margin = new Padding(0, 0, 0, 8);
            // Any selection change marks the dialog dirty, including the one FillDrivers makes
            // itself; FillDrivers restores the flag afterwards.
            driverBox.SelectedIndexChanged += (_, _) => dirty = true;

            Label deviceLabel = new Label
            {
                Text = "虛擬裝置：",
                UseMnemonic = false,
                AutoSize = true,
                TabIndex = 2
            };
            deviceList.Dock = DockStyle.Fill;
            deviceList.IntegralHeight = false;
            deviceList.HorizontalScrollbar = true;
            deviceList.AccessibleName = "虛擬裝置";
            deviceList.AccessibleDescription = "SAR 在 Windows 裡建立的播放與錄音裝置。按 Enter 修改，按 Delete 刪除。";
            deviceList.TabIndex = 3;
            deviceList.KeyDown += OnListKeyDown;
            // Double-click edits, just as Enter does in OnListKeyDown.
            deviceList.DoubleClick += (_, _) => EditSelected();

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = true,
                TabIndex = 4,
                Margin = new Padding(0, 6, 0, 0)
            };
            AddButton(buttons, "新增", "新增一個虛擬裝置（立體聲）。", (_, _) => AddDevice());
            AddButton(buttons, "修改", "修改選取的虛擬裝置的名稱或類型。", (_, _) => EditSelected());
            AddButton(buttons, "刪除", "刪除選取的虛擬裝置。", (_, _) => DeleteSelected());
            AddButton(buttons, "儲存", forInstall ? "儲存設定，接著安裝 SarHost。" : "檢查並儲存設定，說明何時生效。", (_, _) => Save());
            // Cancel has no click handler: its DialogResult closes the modal form and CancelButton
            // maps Esc to it, while OnFormClosing still asks when there are unsaved changes.
            Button cancel = AddButton(buttons, "取消", forInstall ? "不儲存，並中止安裝 SarHost。也可以按 Esc。" : "不儲存就關閉。也可以按 Esc。", null);
            cancel.DialogResult = DialogResult.Cancel;
            CancelButton = cancel;

            layout.Controls.Add(driverLabel, 0, 0);
            layout.Controls.Add(driverBox, 0, 1);
            layout.Controls.Add(deviceLabel, 0, 2);
            layout.Controls.Add(deviceList, 0, 3);
            layout.Controls.Add(buttons, 0, 4);
            Controls.Add(layout);

            // Focus starts on the driver box, the first input in tab order.
            Shown += (_, _) => driverBox.Focus();
        }

        private static Button AddButton(FlowLayoutPanel panel, string text, string description, EventHandler? click)
        {
            Button button = new Button
            {
                Text = text,
                UseMnemonic = false,
                AutoSize = true,
                AccessibleName = text,
                AccessibleDescription = description,
                TabIndex = panel.Controls.Count,
                Margin = new Padding(0, 0, 6, 6)
            };
            if (click is not null)
            {
                button.Click += click;
            }
            panel.Controls.Add(button);
            return button;
        }

        // --- 音效卡 ---

        private void FillDrivers()
        {
            // Picks the entry to select: the first listed driver matching the document's CLSID,
            // else a placeholder for a stored CLSID with no match, else the no-driver entry.
            int selectedIndex = -1;
            foreach (AsioDriverInfo driver in drivers)
            {
                // 32-bit-only drivers stay selectable but are labelled as unusable by 64-bit
                // hosts.
                string label = driver.Is64Bit ? driver.Name : driver.Name + "（只有 32 位元版，64 位元的 DAW 用不到）";
                int index = driverBox.Items.Add(new DriverChoice(driver.Clsid, label));
                // Find is given one driver at a time, so only the first match is selected and its
                // combo box index is already known.
                if (selectedIndex < 0 && AsioDrivers.Find(new[] { driver }, document.DriverClsid) is not null)
                {
                    selectedIndex = index;
                }
            }
            if (!string.IsNullOrEmpty(document.DriverClsid) && selectedIndex < 0)
            {
                // 設定檔指向的音效卡已經不存在：保留顯示而不是悄悄換掉。
                string missing = AsioDrivers.FindLoose(drivers, document.DriverClsid) is not null
                    ? "目前設定的音效卡 CLSID 寫法與系統不一致，請重新選擇並儲存（CLSID " + document.DriverClsid + "）"
                    : "目前設定的音效卡未安裝（CLSID " + document.DriverClsid + "）";
                // The placeholder keeps the stored CLSID, so saving without choosing another
                // driver writes it back unchanged.
                selectedIndex = driverBox.Items.Add(new DriverChoice(document.DriverClsid, missing));
            }
            // Example: with no drivers and a stored CLSID, the not-installed placeholder at index
            // 0 is selected, and the no-driver entry is added at index 1 without being selected.
            if (string.IsNullOrEmpty(document.DriverClsid) || drivers.Count == 0)
            {
                int none = driverBox.Items.Add(new DriverChoice("",
                    drivers.Count == 0 ? "未選擇音效卡（找不到任何 ASIO 驅動程式）" : "未選擇音效卡"));
                if (selectedIndex < 0)
                {
                    selectedIndex = none;
                }
            }
            // Keeps the flag as it was, so filling the box does not count as a user change.
            bool wasDirty = dirty;
            driverBox.SelectedIndex = selectedIndex; // SelectedIndexChanged 會把 dirty 設為 true
            dirty = wasDirty;
        }

        // --- 裝置清單 ---

        private void RefreshList(int selectIndex)
        {
            deviceList.BeginUpdate();
            deviceList.Items.Clear();
            foreach (SarEndpoint endpoint in document.Endpoints)
            {
                // Each row is the text from SarConfigRules.Sentence, so list indexes match
                // document.Endpoints indexes one to one.
                deviceList.Items.Add(SarConfigRules.Sentence(endpoint));
            }
            deviceList.EndUpdate();
            if (deviceList.Items.Count > 0)
            {
                // The index is clamped: after deleting the last of three devices, RefreshList(2)
                // selects index 1; with an empty list nothing is selected.
                deviceList.SelectedIndex = Math.Max(0, Math.Min(selectIndex, deviceList.Items.Count - 1));
            }
        }

        private void OnListKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                // SuppressKeyPress also drops the matching KeyPress, so the list box does not
                // handle the key itself.
                e.SuppressKeyPress = true;
                EditSelected();
            }
            else if (e.KeyCode == Keys.Delete)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                DeleteSelected();
            }
        }

        private void AddDevice()
        {
            // Passing null means a new device; the current endpoints are handed to the edit dialog
            // as the existing devices.
            using (EndpointEditDialog edit = new EndpointEditDialog("新增虛擬裝置", null, document.Endpoints))
            {
                if (edit.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                SarEndpoint endpoint = new SarEndpoint
                {
                    Id = SarConfigRules.NewId(document.Endpoints.Select(e => e.Id).Concat(document.KnownIds), Guid.NewGuid()),
                    Name = edit.DeviceName,
                    IsRecording = edit.IsRecording,
                    ChannelCount = 2
                };
                document.Endpoints.Add(endpoint);
                dirty = true;
                // Selects the device just appended at the end.
                RefreshList(document.Endpoints.Count - 1);
                deviceList.Focus();
            }
        }

        private void EditSelected()
        {
            int index = SelectedIndexOrExplain("修改");
            if (index < 0)
            {
                return;
            }
            SarEndpoint endpoint = document.Endpoints[index];
            // Excluded by reference, not by name or id, so the edited device is never among the
            // others even when another device has the same name.
            IEnumerable<SarEndpoint> others = document.Endpoints.Where(e => !ReferenceEquals(e, endpoint));
            using (EndpointEditDialog edit = new EndpointEditDialog("修改虛擬裝置", endpoint, others))
            {
                if (edit.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // Only an actual change sets dirty, so confirming the dialog unchanged does not
                // trigger the close prompt.
                if (endpoint.Name != edit.DeviceName || endpoint.IsRecording != edit.IsRecording)
                {
                    // Changes the endpoint object in place; originalEndpoints holds separate
                    // copies, so the baseline is unaffected.
                    endpoint.Name = edit.DeviceName;
                    endpoint.IsRecording = edit.IsRecording;
                    dirty = true;
                }
                RefreshList(index);
                deviceList.Focus();
            }
        }

        private void DeleteSelected()
        {
            int index = SelectedIndexOrExplain("刪除");
            if (index < 0)
            {
                return;
            }
            string question = "要刪除「" + SarConfigRules.Sentence(document.Endpoints[index]) + "」嗎？（按「儲存」之後才會真的生效。）";
            // The default button is No, so Enter does not delete.
            if (MessageBox.Show(this, question, "刪除虛擬裝置", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            // Only the in-memory document changes; the file is untouched until Save.
            document.Endpoints.RemoveAt(index);
            dirty = true;
            // Re-selects the same index, which now holds the next device, or the new last one when
            // the last was deleted.
            RefreshList(index);
            if (deviceList.Items.Count > 0)
            {
                deviceList.Focus();
            }
            else
            {
                driverBox.Focus(); // 清空後焦點移到有文字的控制項，屏幕閱讀器不會停在空白項目上
            }
        }

        private int SelectedIndexOrExplain(string verb)
        {
            int index = deviceList.SelectedIndex;
            // Also rejects an index beyond the document's endpoints, so callers can index
            // document.Endpoints directly; returns -1 after telling the user why.
            if (index < 0 || index >= document.Endpoints.Count)
            {
                MessageBox.Show(this,
                    deviceList.Items.Count == 0 ? "清單裡沒有虛擬裝置可以" + verb + "。" : "請先在虛擬裝置清單選取要" + verb + "的裝置。",
                    DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                deviceList.Focus();
                return -1;
            }
            return index;
        }

        // --- 儲存 ---

        private void Save()
        {
            // The choice is copied into the document before serializing, so the written CLSID is
            // the selected one, including a placeholder's stored CLSID or the empty one.
            DriverChoice? choice = driverBox.SelectedItem as DriverChoice;
            document.DriverClsid = choice is null ? "" : choice.Clsid;
            string text;
            try
            {
                // Serializing first lets NeedsWrite compare the exact text that would be written
                // with the text read at opening.
                text = document.Serialize();
            }
            catch (JsonException ex)
            {
                MessageBox.Show(this, "儲存失敗，設定檔沒有改變：" + ex.Message,
                    DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (!SarConfigFile.NeedsWrite(dirty, originalText, text))
            {
                // Nothing to write still counts as success: the flag clears and DialogResult OK
                // closes the dialog without the close prompt.
                dirty = false;
                MessageBox.Show(this, "設定沒有更動，不需要儲存；設定檔維持原樣。",
                    DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                return;
            }

            // 驗證失敗 → 說明原因，留在視窗不關閉
            List<string> errors = new List<string>();
            List<string> warnings = new List<string>();
            // Errors block saving and keep the dialog open; warnings only need confirmation,
            // together with the in-use warning added below.
            SarConfigRules.Validate(document, drivers, errors, warnings);
            if (errors.Count > 0)
            {
                MessageBox.Show(this, "無法儲存：" + Environment.NewLine + Bullets(errors),
                    DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            List<string> users;
            bool sarHostRunning;
            Cursor previousCursor = Cursor.Current;
            // Finding SAR users and the SarHost process can take time, so a wait cursor shows
            // meanwhile and is restored in finally even if detection throws.
            Cursor.Current = Cursors.WaitCursor;
            try { users = StatusDetector.FindSarAsioUsers(); sarHostRunning = IsSarHostRunning(); }
            finally { Cursor.Current = previousCursor; }

            if (users.Count > 0)
            {
                warnings.Add("以下程式正在使用 SAR：" + string.Join("、", users)
                    + "。仍然可以儲存；在這些程式的 SAR 設定畫面按「套用」或「確定」，會用它開啟時讀到的舊設定蓋掉這裡的修改。");
            }
            if (warnings.Count > 0)
            {
                string question = "請注意：" + Environment.NewLine + Bullets(warnings) + Environment.NewLine + Environment.NewLine + "仍要儲存嗎？";
                // One question covers all warnings, and its default is No.
                if (MessageBox.Show(this, question, DialogTitle, MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }
            }
            // 寫入前再確認一次檔案沒被其他程式改過。
            if (!ConfirmNotChangedElsewhere())
            {
                return;
            }
            // Runs only for a file that existed but could not be parsed, and only once per dialog:
            // if the copy succeeded but Write then failed, a retry makes no second copy.
            if (originalBytes is not null && originalText is null && brokenCopyPath is null)
            {
                try
                {
                    brokenCopyPath = SarConfigFile.SaveBrokenCopy(configPath, originalBytes, DateTime.Now);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // 另存失敗就不寫，原本的東西一定要另外留下來才能覆蓋。
                    MessageBox.Show(this, "無法另存原本無法辨識的設定檔，所以沒有儲存，設定檔沒有改變：" + ex.Message,
                        DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            try
            {
                // A failure leaves dirty set and the dialog open, so the user can retry or cancel.
                SarConfigFile.Write(configPath, text);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(this, "儲存失敗：" + ex.Message, DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            dirty = false;
            // Setting DialogResult to OK closes the modal dialog, and OnFormClosing lets it close
            // without asking.
            MessageBox.Show(this, SavedMessage(users, sarHostRunning), DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
        }

        private bool ConfirmNotChangedElsewhere()
        {
            byte[]? current;
            try { current = SarConfigFile.ReadBytes(configPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { current = null; }
            // Changed when the file appeared, disappeared or differs byte for byte from what Open
            // read; missing then and still missing counts as unchanged.
            bool changed = current is null
                ? originalBytes is not null
                : originalBytes is null || !current.SequenceEqual(originalBytes);
            if (!changed)
            {
                return true;
            }
            string question = "開啟這個視窗之後，SAR 設定檔被其他程式改過（例如 DAW 的 SAR 設定畫面）。"
                + Environment.NewLine + Environment.NewLine
                + "按「是」用這裡的設定覆蓋（原本的檔案留成 default.json.bak）；"
                + "按「否」不儲存，可以按「取消」關閉後重新開啟，看到最新的設定。";
            // Yes means overwrite; the default No stops the save and leaves the dialog open.
            return MessageBox.Show(this, question, DialogTitle, MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        private string SavedMessage(List<string> users, bool sarHostRunning)
        {
            System.Text.StringBuilder message = new System.Text.StringBuilder("已儲存到 " + configPath + "。");
            if (brokenCopyPath is not null)
            {
                message.AppendLine().Append("原本無法辨識的設定檔已另存為 " + brokenCopyPath + "。");
            }
            // During installation the effects depend only on SarHost starting afterwards, so
            // nothing more is said.
            if (forInstall)
            {
                message.AppendLine().AppendLine().Append("接下來安裝 SarHost，它啟動時會建立這些虛擬裝置。");
                return message.ToString();
            }
            // Endpoints are matched by id ignoring case; ToDictionary requires the baseline ids to
            // be unique under that comparison.
            Dictionary<string, SarEndpoint> oldById = originalEndpoints.ToDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase);
            HashSet<string> newIds = new HashSet<string>(document.Endpoints.Select(e => e.Id), StringComparer.OrdinalIgnoreCase);
            // Example: baseline A (playback) and B (recording), now A renamed plus a new C: added
            // is true for C, removedOrKindChanged is true because B is gone, and renamed is true
            // for A.
            bool added = document.Endpoints.Any(e => !oldById.ContainsKey(e.Id));
            bool removedOrKindChanged = originalEndpoints.Any(e => !newIds.Contains(e.Id))
                || document.Endpoints.Any(e => oldById.ContainsKey(e.Id)
                    && (oldById[e.Id].IsRecording != e.IsRecording || oldById[e.Id].ChannelCount != e.ChannelCount));
            bool renamed = document.Endpoints.Any(e => oldById.ContainsKey(e.Id) && oldById[e.Id].Name != e.Name);
            // Ordinal comparison, so a CLSID that differs only in letter case counts as a change.
            bool driverChanged = !string.Equals(originalClsid, document.DriverClsid, StringComparison.Ordinal);

            List<string> effects = new List<string>();
            // The explanation depends on who holds SAR: a running SarHost, else the programs found
            // using it, else neither; the driver note is added in every case.
            if (sarHostRunning)
            {
                if (added)
                {
                    effects.Add("新增的虛擬裝置：SarHost 幾秒內直接建立，其他裝置不受影響。");
                }
                if (removedOrKindChanged)
                {
                    effects.Add("刪除或更改類型的裝置：SarHost 要重建全部裝置。重建要等到沒有任何程式在使用 SAR 裝置（停止所有播放與錄音）才開始，開始後所有 SAR 裝置會消失幾秒再出現，正在使用的程式可能要重新選擇裝置。");
                }
                if (renamed)
                {
                    effects.Add("只改名稱的裝置：新名稱要等下一次重建或 SarHost 重新啟動時才會出現。");
                }
                if (users.Count > 0 && (added || removedOrKindChanged))
                {
                    effects.Add("DAW 正在接手 SarHost 的裝置時，新增與重建都會等到 DAW 關閉音訊裝置之後才進行。");
                }
            }
            else if (users.Count > 0)
            {
                effects.Add("目前是 DAW 自己使用 SAR（" + string.Join("、", users) + "）：在 DAW 裡關閉再開啟音訊裝置（或重新啟動 DAW），虛擬裝置的更動才會生效。");
            }
            else
            {
                effects.Add("SarHost 沒有執行，也沒有程式在使用 SAR：下次 SarHost 啟動或 DAW 開啟 SAR 時套用。");
            }
            if (driverChanged)
            {
                effects.Add("底層音效卡換了：已經開著 SAR 的 DAW 要關閉再開啟音訊裝置（或重新啟動 DAW）才會改用新的音效卡。");
            }
            if (effects.Count > 0)
            {
                message.AppendLine().AppendLine().Append("何時生效：").AppendLine().Append(Bullets(effects));
            }
            return message.ToString();
        }

        private static bool IsSarHostRunning()
        {
            // Each Process object is disposed right away; the array length still gives the count
            // afterwards.
            Process[] processes = Process.GetProcessesByName("SarHost");
            foreach (Process process in processes)
            {
                process.Dispose();
            }
            return processes.Length > 0;
        }

        private static string Bullets(IEnumerable<string> items)
        {
            // Each item gets a leading dash on its own line; empty input gives an empty string.
            return string.Join(Environment.NewLine, items.Select(item => "- " + item));
        }

        private void OnFormClosing(object? sender, FormClosingEventArgs e)
        {
            // 系統關機或被強制關閉時不詢問，直接讓視窗關閉。
            bool forced = e.CloseReason == CloseReason.WindowsShutDown
                || e.CloseReason == CloseReason.TaskManagerClosing
                || e.CloseReason == CloseReason.ApplicationExitCall;
            // No question when the dialog closes after Save, when nothing is unsaved, or when the
            // close is forced.
            if (DialogResult == DialogResult.OK || !dirty || forced)
            {
                return;
            }
            string question = forInstall
                ? "還沒有儲存。不儲存就沒有 SAR 設定檔，SarHost 無法啟動，所以會中止安裝 SarHost。"
                    + Environment.NewLine + Environment.NewLine + "確定不儲存嗎？"
                : "還沒有儲存，關閉後這次的修改會遺失。" + Environment.NewLine + Environment.NewLine + "確定不儲存嗎？";
            if (MessageBox.Show(this, question, DialogTitle, MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                // Cancelling the close keeps the dialog and its edits open.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Combo box item pairing a CLSID with its label; the combo box displays ToString, and the
        /// no-driver entry carries an empty CLSID.
        /// </summary>
        private sealed class DriverChoice
        {
            public DriverChoice(string clsid, string text)
            {
                Clsid = clsid;
                Text = text;
            }

            public string Clsid { get; }
            public string Text { get; }
            public override string ToString()
            {
                return Text;
            }
        }
    }
}
