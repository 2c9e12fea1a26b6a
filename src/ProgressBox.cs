/*
 * A read-only text box whose accessible object reports the current text as both its name and its
 * value. Announce replaces the text and then raises change events, so assistive tools read the new
 * message.
 */
using System.Windows.Forms;

namespace SarSetup
{
    /// <summary>
    /// 安裝進度文字框。更新文字時明確通知協助工具（MSAA），讓螢幕閱讀器讀到新的內容。
    /// </summary>
    internal sealed class ProgressBox : TextBox
    {
        public ProgressBox()
        {
            ReadOnly = true;
        }

        public void Announce(string text)
        {
            Text = text;
            // Moves the caret to the start with nothing selected, so the new text is not shown
            // highlighted.
            Select(0, 0);

            // Notifications need a window handle; before the handle exists, only the text is
            // updated.
            if (IsHandleCreated)
            {
                AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
                AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
            }
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new ProgressAccessibleObject(this);
        }

        private sealed class ProgressAccessibleObject : ControlAccessibleObject
        {
            public ProgressAccessibleObject(ProgressBox owner) : base(owner)
            {
            }

            public override string Name
            {
                get { return Owner.Text; }
            }

            public override string Value
            {
                get { return Owner.Text; }
            }
        }
    }
}
