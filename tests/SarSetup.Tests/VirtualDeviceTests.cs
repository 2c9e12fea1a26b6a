/*
 * Drives the device dialog through the main window and checks the config file written to
 * StatusDetector.ConfigPath. ManageDevices hands every EndpointEditDialog to the last step and
 * every other dialog to the remaining steps, so callers always put the edit answer last. The
 * constructor calls Machine.Reset, so each test starts from the same machine state before creating
 * any files of its own.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SarSetup.Tests
{
    /// <summary>管理虛擬裝置, opened from the main window in the stand-in machine.</summary>
    public class VirtualDeviceTests
    {
        public VirtualDeviceTests()
        {
            Machine.Reset();
        }

        /// <summary>Clicks 管理虛擬裝置; the last step answers each edit dialog, the others run in the device dialog.</summary>
        private static void ManageDevices(Ui ui, params System.Action<Form>[] steps)
        {
            ui.OnDialog = form =>
            {
                // Every edit dialog opened during one run gets the same last step, so that step
                // must answer them all.
                if (form is EndpointEditDialog)
                {
                    steps[steps.Length - 1](form);
                    return;
                }
                // Other dialogs run all remaining steps in order on the same form, which is why
                // saving comes last among them.
                foreach (var step in steps.Take(steps.Length - 1))
                {
                    step(form);
                }
            };
            using (var main = new MainForm(ReleaseInfo.Load(Machine.Release())))
            {
                main.Show();
                Ui.ClickAndWait(main, "管理虛擬裝置");
                // Waiting for the device dialog to close means the assertions that follow read the
                // file as it was saved.
                Ui.Until(() => !Application.OpenForms.OfType<VirtualDeviceDialog>().Any());
            }
        }

        private static void Edit(Form dialog, string name, int type)
        {
            // Single() expects exactly one TextBox and one ComboBox; type is a combo index, for
            // example 1 yields "錄音裝置" in the sentences asserted below.
            Ui.All<TextBox>(dialog).Single().Text = name;
            Ui.All<ComboBox>(dialog).Single().SelectedIndex = type;
            Ui.Click(dialog, "確定");
        }

        private static void Select(Form dialog, int index)
        {
            Ui.All<ListBox>(dialog).Single().SelectedIndex = index;
        }

        private static List<SarEndpoint> Saved()
        {
            return SarConfigDocument.Parse(File.ReadAllText(StatusDetector.ConfigPath)).Endpoints;
        }

        [Fact]
        public void AddEditDeleteAndSave()
        {
            Ui.Run(ui =>
            {
                // No default.json: the defaults, one device added; an empty name is refused first.
                ManageDevices(ui, dialog => Ui.Click(dialog, "新增"), dialog => Ui.Click(dialog, "儲存"),
                    edit => { Edit(edit, "  ", 0); Edit(edit, "錄音二", 1); });
                Assert.Equal(SarConfigRules.NameProblem(""), ui.Messages[0]);
                Assert.Equal(new[] { "播放裝置 output，立體聲", "錄音裝置 input，立體聲", "錄音裝置 錄音二，立體聲" },
                    Saved().Select(SarConfigRules.Sentence));
                string first = File.ReadAllText(StatusDetector.ConfigPath);
                Assert.Equal("stand-in asio card", AsioDrivers.Find(AsioDrivers.Load(),
                    SarConfigDocument.Parse(first).DriverClsid).Name);

                // Rename and retype the first, delete the second.
                ManageDevices(ui, dialog => { Select(dialog, 0); Ui.Click(dialog, "修改"); },
                    dialog => { Select(dialog, 1); Ui.Click(dialog, "刪除"); }, dialog => Ui.Click(dialog, "儲存"),
                    edit => Edit(edit, "主輸出", 1));
                Assert.Equal(new[] { "錄音裝置 主輸出，立體聲", "錄音裝置 錄音二，立體聲" }, Saved().Select(SarConfigRules.Sentence));
                // The backup holds the content from before this second save.
                Assert.Equal(first, File.ReadAllText(StatusDetector.ConfigPath + ".bak"));
            });
        }

        [Fact]
        public void ABrokenFileIsKeptAsACopyWhenStartedAgain()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatusDetector.ConfigPath));
            File.WriteAllText(StatusDetector.ConfigPath, "{\"endpoints\":");
            Ui.Run(ui =>
            {
                // With "No", the device dialog must never open, and the broken file stays
                // unchanged.
                ui.Answer = text => "No";
                ManageDevices(ui, dialog => Assert.Fail("opened"), edit => { });
                Assert.Contains("的內容無法辨識", ui.Messages.Single());
                Assert.Equal("{\"endpoints\":", File.ReadAllText(StatusDetector.ConfigPath));

                // With a null answer, the dialog opens, saving writes the two default devices, and
                // the broken text survives in a default.json.broken-* copy.
                ui.Answer = text => null;
                ManageDevices(ui, dialog => Ui.Click(dialog, "儲存"), edit => { });
                Assert.Equal(2, Saved().Count);
                string copy = Directory.GetFiles(Path.GetDirectoryName(StatusDetector.ConfigPath), "default.json.broken-*").Single();
                Assert.Equal("{\"endpoints\":", File.ReadAllText(copy));
            });
        }
    }
}
