using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SarSetup.Tests
{
    /// <summary>
    /// Drives the windows as a user would: clicks buttons, answers the message boxes that open
    /// (their texts are kept in Messages) and hands every other dialog to OnDialog.
    /// </summary>
    internal sealed class Ui
    {
        public readonly List<string> Messages = new List<string>();

        /// <summary>Which button of a message box to press, by its text; "Yes" or "OK" unless set.</summary>
        public Func<string, string> Answer = text => null;

        public Action<Form> OnDialog = form => throw new InvalidOperationException("unexpected " + form.Text);

        private readonly HashSet<Form> seen = new HashSet<Form>();

        /// <summary>
        /// The program's UI thread: one for the whole run, since Mono's WinForms posts every
        /// await's continuation to the first thread that used it.
        /// </summary>
        private static readonly BlockingCollection<Action> Work = StartThread();

        private static BlockingCollection<Action> StartThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable())
                {
                    action();
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>Runs body on the UI thread, answering the dialogs it opens.</summary>
        public static void Run(Action<Ui> body)
        {
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    var ui = new Ui();
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    timer.Tick += (sender, e) => ui.HandleDialogs();
                    timer.Start();
                    try { body(ui); } catch (Exception ex) { failure = ex; }
                    finally { timer.Dispose(); done.Set(); }
                });
                done.Wait();
            }
            if (failure != null)
            {
                throw new Exception(failure.Message, failure);
            }
        }

        private void HandleDialogs()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !seen.Contains(f)).ToList())
            {
                if (form.GetType().Name == "MessageBoxForm")
                {
                    seen.Add(form);
                    string text = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    Messages.Add(text);
                    List<Button> buttons = All<Button>(form).ToList();
                    string answer = Answer(text) ?? (buttons.Any(b => b.Text == "Yes") ? "Yes" : "OK");
                    form.BeginInvoke((Action)(() => buttons.First(b => b.Text == answer).PerformClick()));
                }
                else if (form.Modal)
                {
                    // Posted, so that this tick returns and the timer keeps answering the
                    // dialogs that the handler opens.
                    seen.Add(form);
                    form.BeginInvoke((Action)(() => OnDialog(form)));
                }
            }
        }

        /// <summary>Processes window messages until done() or 60 seconds.</summary>
        public static void Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static IEnumerable<T> All<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T match)
                {
                    yield return match;
                }
                foreach (T inner in All<T>(child))
                {
                    yield return inner;
                }
            }
        }

        public static void Click(Control parent, string text)
        {
            All<Button>(parent).First(b => b.Text == text).PerformClick();
        }

        /// <summary>Clicks a button of the main window and waits until the action is over (the buttons are enabled again).</summary>
        public static void ClickAndWait(Form main, string text)
        {
            Click(main, text);
            Until(() => All<Button>(main).All(b => b.Enabled));
        }

        public static List<string> StatusLines(Form main)
        {
            return All<ListBox>(main).First().Items.Cast<string>().ToList();
        }
    }
}
