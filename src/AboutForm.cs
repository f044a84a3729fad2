/*
 * Shows the browser's name and the given version in the shared dialog, with one OK button that the
 * Enter key also presses.
 */
using System.Windows.Forms;

namespace Project_Veldevex
{
    public class AboutForm : DialogForm
    {
        public AboutForm(bool darkMode, string version)
            : base("About Project Veldevex", "Project Veldevex\n\nVersion " + version, 120)
        {
            AddButton("OK", DialogResult.OK);
            ApplyFluentStyling(darkMode);
        }
    }
}
