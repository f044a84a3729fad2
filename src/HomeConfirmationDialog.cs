using System.Windows.Forms;

namespace Project_Veldevex
{
    /// <summary>Asks before the current tab goes to the home page; Yes goes, No stays.</summary>
    public class HomeConfirmationDialog : DialogForm
    {
        public HomeConfirmationDialog(string homeUrl)
            : base("Go to Home", "Go to the home page?\n\n" + homeUrl, 120)
        {
            AddButton("No", DialogResult.No);
            AddButton("Yes", DialogResult.Yes);
        }
    }
}
