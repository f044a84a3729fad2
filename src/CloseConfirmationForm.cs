/*
 * Asks before a window with several tabs closes, and lets the user change two settings along the
 * way: the caller passes the current settings as the checkboxes' starting states, then reads
 * AskBeforeClosing and OpenPreviousTabs once the dialog has closed.
 */
using System.Windows.Forms;

namespace Project_Veldevex
{
    /// <summary>Confirms closing the browser with several tabs; OK closes, Cancel keeps the window.</summary>
    public class CloseConfirmationForm : DialogForm
    {
        private readonly CheckBox _askCheckBox;
        private readonly CheckBox _reopenCheckBox;

        public bool AskBeforeClosing => _askCheckBox.Checked;
        public bool OpenPreviousTabs => _reopenCheckBox.Checked;

        public CloseConfirmationForm(int openTabCount, bool askBeforeClosing, bool openPreviousTabs, bool darkMode)
            : base("Close tabs?", $"You are about to close {openTabCount} tabs.", 170)
        {
            // The base label is 64 pixels high, so shrinking it leaves room for both checkboxes in
            // this 170-pixel dialog.
            MessageLabel.Height = 40;
            _askCheckBox = new CheckBox { Text = "Ask before closing multiple tabs", Checked = askBeforeClosing, AutoSize = true };
            _reopenCheckBox = new CheckBox { Text = "Open these tabs next time", Checked = openPreviousTabs, AutoSize = true };
            var options = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, Padding = new Padding(12, 0, 12, 0) };
            options.Controls.Add(_askCheckBox);
            options.Controls.Add(_reopenCheckBox);
            AddContent(options);
            // Cancel is added first, so it sits at the right edge and becomes the Escape button,
            // while Close tabs becomes the Enter button.
            AddButton("Cancel", DialogResult.Cancel);
            AddButton("Close tabs", DialogResult.OK);
            ApplyFluentStyling(darkMode);
        }
    }
}
