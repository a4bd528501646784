using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace CommonSiteAnalyzers
{
    /// <summary>
    /// Edits the site settings (Properties.Settings); OK validates and saves them, Cancel leaves them as they were
    /// </summary>
    public class FormSiteMonitorPreferences : Form
    {
        // the value of a file setting that has never been chosen: no warning for it
        private const string notChosen = "newInstall";

        private TableLayoutPanel table;
        private TextBox textBoxSiteName;
        private TextBox textBoxPollInterval;
        private TextBox textBoxDiscoveryInterval;
        private TextBox textBoxMeasurementTimeout;
        private TextBox textBoxLatencyThreshold;
        private TextBox textBoxFailThreshold;
        private TextBox textBoxLocalNN;
        private ComboBox comboBoxDeviceFile;
        private ComboBox comboBoxSubnetsFile;
        private CheckBox checkBoxReportToFile;
        private CheckBox checkBoxReportToCloud;
        private CheckBox checkBoxRunRouterAudit;
        private CheckBox checkBoxProbeBBMDs;
        private CheckBox checkBoxOpportunisticAtStartup;
        private CheckBox checkBoxOpportunisticAfterLearn;
        private CheckBox checkBoxDontShowInconsequential;
        private Button buttonOK;
        private Button buttonCancel;

        // the Browse buttons change these settings at once (CommonSiteAnalyzerUtilities.Determine*): closing without OK puts them back
        private readonly string deviceFilenameBefore;
        private readonly string subnetsFilenameBefore;

        public FormSiteMonitorPreferences()
        {
            // Read before any Browse click can change them, so OnFormClosing can put them back.
            Properties.Settings settings = Properties.Settings.Default;
            deviceFilenameBefore = settings.deviceFilename;
            subnetsFilenameBefore = settings.subnetsFilename;

            // Layout runs once, at ResumeLayout, after every row is in the table.
            SuspendLayout();
            Name = "FormSiteMonitorPreferences";
            Text = "Site Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(8);

            // The three columns are label, field and Browse button. RowCount is the index of the
            // next free row and grows by one per row added, so rows appear in call order.
            table = new TableLayoutPanel();
            table.AutoSize = true;
            table.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            table.ColumnCount = 3;
            table.Dock = DockStyle.Fill;
            Controls.Add(table);

            textBoxSiteName = AddTextBox("textBoxSiteName", "Site name", settings.siteName);
            textBoxPollInterval = AddTextBox("textBoxPollInterval", "Poll interval (ms)", settings.pollInterval.ToString(CultureInfo.InvariantCulture));
            textBoxDiscoveryInterval = AddTextBox("textBoxDiscoveryInterval", "Discovery interval (ms)", settings.discoveryInterval.ToString(CultureInfo.InvariantCulture));
            textBoxMeasurementTimeout = AddTextBox("textBoxMeasurementTimeout", "Measurement timeout (ms)", settings.measurementTimeout);
            textBoxLatencyThreshold = AddTextBox("textBoxLatencyThreshold", "Slow device threshold (ms)", settings.latencyThreshold);
            textBoxFailThreshold = AddTextBox("textBoxFailThreshold", "Unreliable device threshold (%)", settings.failThreshold);
            textBoxLocalNN = AddTextBox("textBoxLocalNN", "Local network number", settings.localNN);
            comboBoxDeviceFile = AddFileChooser("comboBoxDeviceFile", "Device file (*.csv)", settings.deviceFilename, CommonSiteAnalyzerUtilities.DetermineDeviceFilenames);
            comboBoxSubnetsFile = AddFileChooser("comboBoxSubnetsFile", "Subnets file (*.csv)", settings.subnetsFilename, CommonSiteAnalyzerUtilities.DetermineSubnets);
            checkBoxReportToFile = AddCheckBox("checkBoxReportToFile", "Write reports to file", settings.reportToFile);
            checkBoxReportToCloud = AddCheckBox("checkBoxReportToCloud", "Report to cloud", settings.reportToCloud);
            checkBoxRunRouterAudit = AddCheckBox("checkBoxRunRouterAudit", "Run router audit", settings.runRouterAudit);
            checkBoxProbeBBMDs = AddCheckBox("checkBoxProbeBBMDs", "Probe BBMDs (read BDT and FDT)", settings.probeBBMDs);
            checkBoxOpportunisticAtStartup = AddCheckBox("checkBoxOpportunisticAtStartup", "Start opportunistic detection at start-up", settings.autostartOpportunisticAtStartup);
            checkBoxOpportunisticAfterLearn = AddCheckBox("checkBoxOpportunisticAfterLearn", "Start opportunistic detection after discovery", settings.autostartOpportunisticAfterLearn);
            checkBoxDontShowInconsequential = AddCheckBox("checkBoxDontShowInconsequential", "Leave inconsequential items out of reports", settings.dontShowInconsequential);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.AutoSize = true;
            // With right-to-left flow the first control added sits rightmost: Cancel at the far
            // right, OK to its left.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Dock = DockStyle.Fill;
            // DialogResult.Cancel closes the dialog without a handler; OnFormClosing then restores
            // the filenames.
            buttonCancel = new Button { Name = "buttonCancel", Text = "Cancel", DialogResult = DialogResult.Cancel };
            // OK has no DialogResult of its own, so an invalid entry keeps the dialog open.
            // buttonOK_Click sets it only after saving.
            buttonOK = new Button { Name = "buttonOK", Text = "OK" };
            buttonOK.Click += buttonOK_Click;
            buttons.Controls.Add(buttonCancel);
            buttons.Controls.Add(buttonOK);
            table.Controls.Add(buttons, 0, table.RowCount);
            table.SetColumnSpan(buttons, 3);
            table.RowCount++;

            // Enter runs the same checks as clicking OK, and Escape acts as Cancel.
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            ResumeLayout(true);
        }

        private TextBox AddTextBox(string name, string label, string value)
        {
            TextBox textBox = new TextBox { Name = name, Text = value, Width = 320, Anchor = AnchorStyles.Left | AnchorStyles.Right };
            AddRow(label, textBox, null);
            return textBox;
        }

        private ComboBox AddFileChooser(string name, string label, string value, Action<ComboBox> browse)
        {
            // The stored notChosen value shows as an empty box, and FilenameSetting turns an empty
            // box back into notChosen, so an untouched chooser saves what it loaded.
            ComboBox comboBox = new ComboBox { Name = name, Text = value == notChosen ? "" : value, Width = 320, Anchor = AnchorStyles.Left | AnchorStyles.Right };
            Button button = new Button { Text = "Browse...", AutoSize = true };
            // The lambda hands over this combo box, so Browse fills it and writes the setting at
            // once, before OK.
            button.Click += (sender, e) => browse(comboBox);
            AddRow(label, comboBox, button);
            return comboBox;
        }

        private CheckBox AddCheckBox(string name, string text, bool value)
        {
            CheckBox checkBox = new CheckBox { Name = name, Text = text, Checked = value, AutoSize = true };
            // Column 1 with a span of two keeps check boxes under the fields, with no label.
            table.Controls.Add(checkBox, 1, table.RowCount);
            table.SetColumnSpan(checkBox, 2);
            table.RowCount++;
            return checkBox;
        }

        private void AddRow(string label, Control field, Control button)
        {
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, table.RowCount);
            table.Controls.Add(field, 1, table.RowCount);
            if (button != null)
            {
                table.Controls.Add(button, 2, table.RowCount);
            }
            table.RowCount++;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // The text is checked untrimmed. NumberStyles.Integer allows surrounding white space,
            // so the trimmed text below parses to the same number.
            List<string> problems = CheckValues(textBoxPollInterval.Text, textBoxDiscoveryInterval.Text, textBoxMeasurementTimeout.Text,
                textBoxLatencyThreshold.Text, textBoxFailThreshold.Text, textBoxLocalNN.Text);
            if (problems.Count > 0)
            {
                MessageBox.Show(this, string.Join(Environment.NewLine, problems), "Site Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Nothing is written unless every number passed, so a rejected OK leaves the other
            // settings as they were.
            Properties.Settings settings = Properties.Settings.Default;
            settings.siteName = textBoxSiteName.Text.Trim();
            // This cannot throw, because CheckValues has already accepted this text as a positive
            // int.
            settings.pollInterval = int.Parse(textBoxPollInterval.Text.Trim(), CultureInfo.InvariantCulture);
            settings.discoveryInterval = int.Parse(textBoxDiscoveryInterval.Text.Trim(), CultureInfo.InvariantCulture);
            settings.measurementTimeout = textBoxMeasurementTimeout.Text.Trim();
            settings.latencyThreshold = textBoxLatencyThreshold.Text.Trim();
            settings.failThreshold = textBoxFailThreshold.Text.Trim();
            settings.localNN = textBoxLocalNN.Text.Trim();
            settings.deviceFilename = FilenameSetting(comboBoxDeviceFile.Text);
            settings.subnetsFilename = FilenameSetting(comboBoxSubnetsFile.Text);
            settings.reportToFile = checkBoxReportToFile.Checked;
            settings.reportToCloud = checkBoxReportToCloud.Checked;
            settings.runRouterAudit = checkBoxRunRouterAudit.Checked;
            settings.probeBBMDs = checkBoxProbeBBMDs.Checked;
            settings.autostartOpportunisticAtStartup = checkBoxOpportunisticAtStartup.Checked;
            settings.autostartOpportunisticAfterLearn = checkBoxOpportunisticAfterLearn.Checked;
            settings.dontShowInconsequential = checkBoxDontShowInconsequential.Checked;
            settings.Save();

            // Set before Close so that OnFormClosing keeps the new filenames instead of restoring
            // the old ones.
            DialogResult = DialogResult.OK;
            Close();
        }

        // Cancel, Escape or the close box
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only the two filenames need restoring, since the other settings are written only by
            // OK. The restore is in memory; nothing here calls Save.
            if (DialogResult != DialogResult.OK)
            {
                Properties.Settings.Default.deviceFilename = deviceFilenameBefore;
                Properties.Settings.Default.subnetsFilename = subnetsFilenameBefore;
            }
            base.OnFormClosing(e);
        }

        private static string FilenameSetting(string text)
        {
            // Blank text is stored as notChosen, so "  " becomes notChosen and " a.csv " becomes
            // "a.csv".
            return string.IsNullOrWhiteSpace(text) ? notChosen : text.Trim();
        }

        /// <summary>
        /// Warns (one message box over the owner) about site settings that will not work: numbers out of range,
        /// a device or subnets file that does not exist
        /// </summary>
        public static void CheckSettings(Form owner)
        {
            // This is static so it can run without opening the dialog, and unlike OK it also
            // checks that the chosen files exist. The ints go back to text so that one set of
            // rules serves both callers.
            Properties.Settings settings = Properties.Settings.Default;
            List<string> problems = CheckValues(settings.pollInterval.ToString(CultureInfo.InvariantCulture),
                settings.discoveryInterval.ToString(CultureInfo.InvariantCulture), settings.measurementTimeout,
                settings.latencyThreshold, settings.failThreshold, settings.localNN);
            CheckFile(problems, "Device file", settings.deviceFilename);
            CheckFile(problems, "Subnets file", settings.subnetsFilename);
            if (problems.Count > 0)
            {
                MessageBox.Show(owner, string.Join(Environment.NewLine, problems) + Environment.NewLine + Environment.NewLine + "Change them in Settings.",
                    "Site Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static void CheckFile(List<string> problems, string what, string filename)
        {
            // A never-chosen file is not reported. File.Exists is false for a missing file and
            // also for a path it cannot check.
            if (filename != notChosen && !File.Exists(filename))
            {
                problems.Add(string.Format("{0} [{1}] does not exist", what, filename));
            }
        }

        // the ranges are those the analysers parse and accept (SiteAnalyzers.measurementTimeoutValue, Analysis)
        private static List<string> CheckValues(string pollInterval, string discoveryInterval, string measurementTimeout,
            string latencyThreshold, string failThreshold, string localNN)
        {
            // Each failing value adds its own line, so the user sees every problem at once. An
            // empty list means all values pass.
            List<string> problems = new List<string>();
            int number;
            uint unsigned;
            double real;
            // Zero, negatives and anything beyond int range fail.
            if (!int.TryParse(pollInterval, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number <= 0)
            {
                problems.Add("Poll interval must be a whole number of milliseconds above 0");
            }
            if (!int.TryParse(discoveryInterval, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number <= 0)
            {
                problems.Add("Discovery interval must be a whole number of milliseconds above 0");
            }
            // uint rejects a minus sign. The bounds are inclusive, and 300000 ms is five minutes.
            if (!uint.TryParse(measurementTimeout, NumberStyles.Integer, CultureInfo.InvariantCulture, out unsigned) || unsigned < 500 || unsigned > 300000)
            {
                problems.Add("Measurement timeout must be from 500 to 300000 ms");
            }
            // Any value from 0 to uint.MaxValue is accepted, with no range.
            if (!uint.TryParse(latencyThreshold, NumberStyles.Integer, CultureInfo.InvariantCulture, out unsigned))
            {
                problems.Add("Slow device threshold must be a whole number of milliseconds");
            }
            // Fractions are allowed, such as 2.5, and both bounds are inclusive.
            if (!double.TryParse(failThreshold, NumberStyles.Float, CultureInfo.CurrentCulture, out real) || real < 0 || real > 100)
            {
                problems.Add("Unreliable device threshold must be a percentage from 0 to 100");
            }
            // Both bounds are inclusive.
            if (!int.TryParse(localNN, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number < 0 || number > 65534)
            {
                problems.Add("Local network number must be from 0 to 65534");
            }
            return problems;
        }
    }
}
