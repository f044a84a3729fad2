/*
 * Asks for the name of a new bookmark folder in a text box that has the focus from the start,
 * where Enter accepts and Escape cancels.
 */
using System.Windows.Forms;

namespace Project_Veldevex
{
    /// <summary>Asks the name of a new bookmark folder.</summary>
    public class FolderNameDialog : DialogForm
    {
        private readonly TextBox _nameBox = new TextBox();

        /// <summary>
        /// The name is trimmed, so a name made only of spaces comes back empty.
        /// </summary>
        public string FolderName => _nameBox.Text.Trim();

        public FolderNameDialog(bool darkMode)
            : base("New Folder", "Folder name:", 110)
        {
            MessageLabel.Height = 30;
            var panel = new Panel { Padding = new Padding(12, 0, 12, 0) };
            _nameBox.Dock = DockStyle.Top;
            panel.Controls.Add(_nameBox);
            AddContent(panel);
            ActiveControl = _nameBox;
            AddButton("Cancel", DialogResult.Cancel);
            AddButton("OK", DialogResult.OK);
            ApplyFluentStyling(darkMode);
        }
    }
}
