/*
 * Modal form that asks for a virtual device name and whether it is a playback or recording device.
 * The constructor lays out labels, the name box, the type list and the buttons in a two-column
 * table and fills them from an existing endpoint. OnOk validates the trimmed name, warns about
 * duplicates, and only then copies the input into DeviceName and IsRecording and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SarSetup
{
    /// <summary>加入／編輯虛擬裝置用的小對話框。</summary>
    internal sealed class EndpointEditDialog : Form
    {
        /// <summary>
        /// Trimmed names of the other endpoints, captured once at construction; OnOk compares
        /// against this list and sees no later changes.
        /// </summary>
        private readonly List<string> otherNames;
        private readonly TextBox nameBox = new TextBox();
        private readonly ComboBox typeBox = new ComboBox();

        public EndpointEditDialog(string title, SarEndpoint existing, IEnumerable<SarEndpoint> others)
        {
            // others must not be null, and a null Name counts as empty. If the edited endpoint
            // itself is passed in others, keeping its name triggers the duplicate prompt.
            otherNames = others.Select(e => (e.Name ?? "").Trim()).ToList();
            Text = title;
            Font = SystemFonts.MessageBoxFont;
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            TableLayoutPanel panel = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                Padding = new Padding(10),
                Dock = DockStyle.Fill,
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            Label nameLabel = new Label
            {
                Text = "名稱：",
                UseMnemonic = false,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                TabIndex = 0,
            };
            // MaxLength only limits typing. OnOk still runs NameProblem on the trimmed text.
            nameBox.MaxLength = SarConfigRules.MaxNameLength;
            nameBox.Width = 320;
            nameBox.AccessibleName = "名稱";
            nameBox.AccessibleDescription =
                "Windows 音效設定裡顯示的裝置名稱，最多 " + SarConfigRules.MaxNameLength
                + " 個字元。";
            nameBox.TabIndex = 1;

            Label typeLabel = new Label
            {
                Text = "類型：",
                UseMnemonic = false,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                TabIndex = 2,
            };
            // DropDownList allows no free text, so the selection is one of the two items; index 1
            // means recording, both here and in OnOk.
            typeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            typeBox.Items.Add("播放裝置");
            typeBox.Items.Add("錄音裝置");
            typeBox.Width = 320;
            typeBox.AccessibleName = "類型";
            typeBox.AccessibleDescription =
                "播放裝置：Windows 的程式把聲音播放到這裡，DAW 從 SAR 的輸入聲道收到。"
                + "錄音裝置：DAW 送到 SAR 輸出聲道的聲音，Windows 的程式可以從這裡錄到。";
            typeBox.TabIndex = 3;

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Anchor = AnchorStyles.Right,
                TabIndex = 4,
            };
            // OK has no DialogResult, so clicking it or pressing Enter through AcceptButton runs
            // OnOk, which decides whether to close; Cancel closes with DialogResult.Cancel
            // directly.
            Button ok = new Button { Text = "確定", UseMnemonic = false, AutoSize = true,
                AccessibleName = "確定", TabIndex = 0 };
            Button cancel = new Button { Text = "取消", UseMnemonic = false, AutoSize = true,
                AccessibleName = "取消", TabIndex = 1, DialogResult = DialogResult.Cancel };
            ok.Click += delegate { OnOk(); };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);

            panel.Controls.Add(nameLabel, 0, 0);
            panel.Controls.Add(nameBox, 1, 0);
            panel.Controls.Add(typeLabel, 0, 1);
            panel.Controls.Add(typeBox, 1, 1);
            panel.Controls.Add(buttons, 0, 2);
            panel.SetColumnSpan(buttons, 2);
            Controls.Add(panel);

            AcceptButton = ok;
            CancelButton = cancel;

            // A null existing means adding: empty name and playback type.
            nameBox.Text = existing == null ? "" : existing.Name;
            typeBox.SelectedIndex = existing != null && existing.IsRecording ? 1 : 0;

            // Focus is set in Shown because controls cannot take focus before the form is visible;
            // SelectAll lets typing replace an existing name.
            Shown += delegate
            {
                nameBox.Focus();
                nameBox.SelectAll();
            };
        }

        /// <summary>
        /// Set only by OnOk on success; after Cancel it keeps its default null, and IsRecording
        /// stays false.
        /// </summary>
        public string DeviceName
        {
            get;
            private set;
        }

        public bool IsRecording
        {
            get;
            private set;
        }

        private void OnOk()
        {
            string name = nameBox.Text.Trim();
            string problem = SarConfigRules.NameProblem(name);
            // Returning without setting DialogResult keeps the dialog open for correction.
            if (problem != null)
            {
                MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                nameBox.Focus();
                return;
            }
            // The check ignores case, so "Speakers" and "speakers" count as the same name; No is
            // the default button, so pressing Enter keeps the dialog open.
            if (otherNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                string message = "已經有叫「" + name + "」的虛擬裝置。"
                    + "Windows 會顯示兩個一樣的名稱，不容易分辨。" + Environment.NewLine
                    + Environment.NewLine + "仍要使用這個名稱嗎？";
                if (MessageBox.Show(this, message, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    nameBox.Focus();
                    nameBox.SelectAll();
                    return;
                }
            }
            DeviceName = name;
            IsRecording = typeBox.SelectedIndex == 1;
            DialogResult = DialogResult.OK;
        }
    }
}
