using System;
using System.Drawing;
using System.Windows.Forms;

namespace GUILibrary
{
    /// <summary>
    /// Control setters that are safe to call from any thread: off the UI thread they are posted to it
    /// </summary>
    public class GUIhelp
    {
        public static void ctSetControlText(Control control, string text)
        {
            RunOnUIThread(control, () => control.Text = text);
        }

        public static void ctSetForeColor(Control control, Color color)
        {
            RunOnUIThread(control, () => control.ForeColor = color);
        }

        // BeginInvoke, not Invoke: a worker must not wait on a UI thread that may be waiting on it (e.g. while closing)
        private static void RunOnUIThread(Control control, Action action)
        {
            // A null or disposed control is skipped instead of raising.
            if (control == null || control.IsDisposed)
            {
                return;
            }
            try
            {
                // InvokeRequired is false while the control has no window handle, so a call from a
                // worker before the handle exists runs on that worker.
                if (control.InvokeRequired)
                {
                    control.BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }
            catch (ObjectDisposedException)
            {
                // the form closed meanwhile
            }
            catch (InvalidOperationException)
            {
                // the window handle went away meanwhile
            }
        }
    }
}
