using System;
using System.Drawing;
using System.Windows.Forms;

namespace GUILibrary
{
    /// <summary>
    /// Base of the program's main forms
    /// </summary>
    public class FormOurStandard : Form
    {
        /// <summary>
        /// Puts the form where it was saved. Keeps the designer's size when the saved size is empty, and the default
        /// place when the saved place is empty or its title bar would be on no screen (e.g. a monitor since removed).
        /// </summary>
        public void SetInitialLocation(Point savedLocation, Size savedSize)
        {
            if (savedSize.Width > 0 && savedSize.Height > 0)
            {
                Size = savedSize;
            }

            // Checked with the size just applied, because the test covers the title bar across
            // that width.
            if (savedLocation.IsEmpty || !IsOnAScreen(new Rectangle(savedLocation, Size)))
            {
                return;
            }

            StartPosition = FormStartPosition.Manual;
            Location = savedLocation;
        }

        // true when enough of the title bar is on some screen to grab it with the mouse
        private static bool IsOnAScreen(Rectangle bounds)
        {
            Rectangle titleBar = new Rectangle(bounds.X, bounds.Y, bounds.Width, SystemInformation.CaptionHeight);
            foreach (Screen screen in Screen.AllScreens)
            {
                Rectangle visible = Rectangle.Intersect(screen.WorkingArea, titleBar);
                // At least 100 px of the title bar, or all of it on a narrower form, must lie in a
                // working area (the screen minus taskbars).
                if (visible.Width >= Math.Min(100, bounds.Width) && visible.Height > 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
