/*
 * Lets the user pick a file through an open-file dialog seeded from a combo box, and keeps the
 * last directory chosen in persisted application settings.
 */
using BaseLibrary;
using System;
using System.Windows.Forms;
using System.IO;

namespace GUILibrary
{
    public class FileOperations
    {
        // the last path used
        public static string lastDirectoryUsed
        {
            // An empty stored value is replaced by the application path through the setter, which
            // also saves it; the getter then returns the stored value.
            get { if (string.IsNullOrEmpty(Properties.Settings.Default.lastDirectoryUsed)) lastDirectoryUsed = FileHandling.EstablishApplicationPath(); return Properties.Settings.Default.lastDirectoryUsed; }
            set { Properties.Settings.Default.lastDirectoryUsed = value; Properties.Settings.Default.Save(); }
        }

        static public string ChooseFileDropdownHistory(ComboBox comboBox, string fileSettings, string extension)
        {
            try
            {
                OpenFileDialog fileDialog = new OpenFileDialog();
                // Uses the extension as both label and pattern, e.g. "*.xml" gives "*.xml |
                // *.xml".
                fileDialog.Filter = extension + " | " + extension;
                if (!string.IsNullOrEmpty(comboBox.Text))
                {
                    fileDialog.InitialDirectory = Path.GetDirectoryName(comboBox.Text);
                    fileDialog.FileName = Path.GetFileName(comboBox.Text);
                }
                DialogResult lastResult = fileDialog.ShowDialog();
                if (lastResult == DialogResult.OK)
                {
                    lastDirectoryUsed = Path.GetDirectoryName(fileDialog.FileName);
                    comboBox.Text = fileDialog.FileName;
                    return fileDialog.FileName;
                }
            }
            catch (Exception)
            {
                // this is intentional - we'll just use the default directory
            }
            // Reached when the dialog is cancelled or any step throws, such as an invalid path in
            // the combo box text.
            return null; // failure to load
        }
    }
}
