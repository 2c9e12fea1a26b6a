/*
 * Entry point: it loads release information from the executable's folder, then runs the console
 * status report for --status, the self test for --selftest, or otherwise the WinForms main window.
 * Switches are matched anywhere in args and regardless of case, and --status is checked first, so
 * it wins when both are given.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SarSetup
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var release = ReleaseInfo.Load(AppDomain.CurrentDomain.BaseDirectory);

            if (Array.Exists(args, arg => string.Equals(arg, "--status",
                StringComparison.OrdinalIgnoreCase)))
            {
                return StatusCommand.Run(release);
            }

            if (Array.Exists(args, arg => string.Equals(arg, "--selftest",
                StringComparison.OrdinalIgnoreCase)))
            {
                return RunSelfTest();
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends exceptions on the UI thread to OnThreadException, so the user
            // sees a message box instead of the process ending.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += OnThreadException;
            Application.Run(new MainForm(release));
            return 0;
        }

        private static int RunSelfTest()
        {
            // Writes output the same way --status does: it attaches the parent console when needed
            // and writes UTF-8 without a BOM, with CRLF line endings.
            using (var writer = new StreamWriter(StatusCommand.OpenStandardOutput(),
                new UTF8Encoding(false)))
            {
                writer.NewLine = "\r\n";
                return SelfTest.Run(writer);
            }
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            MessageBox.Show("發生未預期的錯誤：" + e.Exception.Message, "SAR 安裝工具",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
