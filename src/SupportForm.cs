/*
 * Shows a support dialog with the ApplicationData log folder in a read-only box above one Close
 * button, coloured by darkMode.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Project_Veldevex
{
    /// <summary>Tells where the browser writes the logs to send with a request for help.</summary>
    public class SupportForm : DialogForm
    {
        public SupportForm(bool darkMode)
            : base("Support", "Need help? Send a description of the problem with the log files the browser writes (crash.log, hook_errors.log, updater.log) in:", 150)
        {
            AddContent(new TextBox
            {
                ReadOnly = true,
                Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Project_Veldevex")
            });
            // Cancel makes this the form's CancelButton, so Escape also closes the dialog.
            AddButton("Close", DialogResult.Cancel);
            // Styling comes last because ApplyColors only recolours controls already added.
            ApplyFluentStyling(darkMode);
        }
    }
}
