using System;
using System.Windows.Forms;

namespace Reporters
{
    /// <summary>
    /// The application's debug log window; it starts hidden and shows the protocol messages
    /// </summary>
    public class FormDebug : Form
    {
        ListView listViewProtocol = new ListView();

        public FormDebug(Form mainForm)
        {
            Text = mainForm.Text + " - Debug";
            Icon = mainForm.Icon;
            listViewProtocol.Dock = DockStyle.Fill;
            Controls.Add(listViewProtocol);
            Reports.LVSetup(listViewProtocol, "Protocol");
        }

        public void AddProtocol(string message)
        {
            // Calls from other threads are re-posted to the UI thread without waiting. This needs
            // the window handle, which Reports.Initialize creates by showing and then hiding the
            // form.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(AddProtocol), message);
                return;
            }
            Reports.LVAdd(listViewProtocol, message);
        }
    }
}
