/*
 * Keeps a picture box from failing while it paints: any exception thrown by the base drawing
 * clears the image and requests a repaint, so the next paint draws an empty box.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Project_Veldevex.Controls
{
    public class SafePictureBox : PictureBox
    {
        protected override void OnPaint(PaintEventArgs pe)
        {
            try
            {
                base.OnPaint(pe);
            }
            catch (ExternalException)
            {
                Image = null;
                Invalidate();
            }
            catch (Exception)
            {
                Image = null;
                Invalidate();
            }
        }
    }
}
