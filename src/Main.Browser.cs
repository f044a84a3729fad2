/*
 * A Panel subclass whose constructor turns on double buffering and user painting, so WinForms
 * paints it through an off-screen buffer to cut flicker.
 */
using Microsoft.Web.WebView2.Core;

namespace Project_Veldevex
{
    public class DoubleBufferedPanel : System.Windows.Forms.Panel
    {
        public DoubleBufferedPanel()
        {
            DoubleBuffered = true;
            SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, value: true);
            UpdateStyles();
        }
    }
}
