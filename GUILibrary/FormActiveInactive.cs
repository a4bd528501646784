using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace GUILibrary
{
    /// <summary>
    /// Asks for a binary value: the choice ("Active" or "Inactive") replaces the text of the StringBuilder.
    /// Closing the form without a choice leaves it as it was.
    /// </summary>
    public class FormActiveInactive : Form
    {
        readonly StringBuilder choice;

        public FormActiveInactive(StringBuilder choice)
        {
            // The caller's StringBuilder is kept by reference, so the choice reaches the caller
            // through it.
            this.choice = choice;
            Text = "Binary value";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(220, 60);

            Button active = new Button();
            active.Text = "Active";
            active.Location = new Point(15, 18);
            active.Size = new Size(90, 25);
            active.Click += (sender, e) => Choose("Active");

            Button inactive = new Button();
            inactive.Text = "Inactive";
            inactive.Location = new Point(115, 18);
            inactive.Size = new Size(90, 25);
            inactive.Click += (sender, e) => Choose("Inactive");

            Controls.Add(active);
            Controls.Add(inactive);
        }

        void Choose(string value)
        {
            // Clear comes before Append so only the choice remains; otherwise it would be added
            // after the earlier text.
            choice.Clear();
            choice.Append(value);
            // OK marks that a choice was made; closing the form any other way leaves the text
            // unchanged.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
