using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using BACnetLibrary;

namespace GUILibrary
{
    /// <summary>
    /// Edits the Connections file: one BACnet/IP comm channel per row (name, interface, UDP port, broadcast address:port,
    /// network number). OK saves the file in the format ConnectionSetting reads and restarts the BACnetManager's listeners on
    /// it; if they do not start, the previous file and channels are put back and the dialog stays open. Cancel changes nothing.
    /// </summary>
    public class FormConnectionsV2 : Form
    {
        /// <summary>
        /// Column indexes match the order of the AddColumn calls in the constructor; reordering
        /// those calls means renumbering these.
        /// </summary>
        private const int ColumnName = 0;
        private const int ColumnInterface = 1;
        private const int ColumnPort = 2;
        private const int ColumnBroadcast = 3;
        private const int ColumnNetwork = 4;

        private readonly BACnetManager bacnetManager;
        private readonly string connectionsFile;
        private readonly Action showRunning;
        private readonly Action readyToRun;

        private readonly DataGridView dataGridViewConnections;
        private readonly Button buttonAdd;
        private readonly Button buttonRemove;
        private readonly Button buttonOK;
        private readonly Button buttonCancel;

        /// <summary>
        /// Shows the dialog modally over owner. showRunning is called before the listeners restart, readyToRun after.
        /// </summary>
        public static void HandleFormConnectionsV2(Form owner, BACnetManager mgr, string connectionsFile, Action showRunning, Action readyToRun)
        {
            using (FormConnectionsV2 form = new FormConnectionsV2(mgr, connectionsFile, showRunning, readyToRun))
            {
                form.ShowDialog(owner);
            }
        }

        private FormConnectionsV2(BACnetManager mgr, string connectionsFile, Action showRunning, Action readyToRun)
        {
            bacnetManager = mgr;
            this.connectionsFile = connectionsFile;
            this.showRunning = showRunning;
            this.readyToRun = readyToRun;

            Text = "BACnet/IP Connections";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(760, 300);
            MinimumSize = new Size(560, 220);

            dataGridViewConnections = new DataGridView();
            dataGridViewConnections.Name = "dataGridViewConnections";
            dataGridViewConnections.Dock = DockStyle.Fill;
            dataGridViewConnections.AllowUserToAddRows = false;
            dataGridViewConnections.AllowUserToDeleteRows = false;
            dataGridViewConnections.RowHeadersVisible = false;
            dataGridViewConnections.SelectionMode = DataGridViewSelectionMode.CellSelect;
            dataGridViewConnections.MultiSelect = false;
            dataGridViewConnections.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            AddColumn("Name", "Name", 25);
            AddColumn("Interface", "Interface (IPv4 address or Any)", 22);
            AddColumn("Port", "UDP Port", 12);
            AddColumn("Broadcast", "Broadcast address:port", 25);
            AddColumn("Network", "Network number", 16);

            buttonAdd = MakeButton("buttonAdd", "Add");
            buttonAdd.Click += buttonAdd_Click;
            buttonRemove = MakeButton("buttonRemove", "Remove");
            buttonRemove.Click += buttonRemove_Click;
            buttonOK = MakeButton("buttonOK", "OK");
            buttonOK.Click += buttonOK_Click;
            buttonCancel = MakeButton("buttonCancel", "Cancel");
            buttonCancel.DialogResult = DialogResult.Cancel;

            FlowLayoutPanel left = new FlowLayoutPanel();
            left.Dock = DockStyle.Left;
            left.AutoSize = true;
            left.Controls.Add(buttonAdd);
            left.Controls.Add(buttonRemove);

            FlowLayoutPanel right = new FlowLayoutPanel();
            right.Dock = DockStyle.Right;
            right.AutoSize = true;
            right.FlowDirection = FlowDirection.RightToLeft;
            right.Controls.Add(buttonCancel);
            right.Controls.Add(buttonOK);

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 40;
            bottom.Padding = new Padding(4);
            bottom.Controls.Add(left);
            bottom.Controls.Add(right);

            Controls.Add(dataGridViewConnections);
            Controls.Add(bottom);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;

            LoadRows();
        }

        private void AddColumn(string name, string header, float weight)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.Name = name;
            column.HeaderText = header;
            column.FillWeight = weight;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            dataGridViewConnections.Columns.Add(column);
        }

        private static Button MakeButton(string name, string text)
        {
            Button button = new Button();
            button.Name = name;
            button.Text = text;
            button.Size = new Size(90, 28);
            return button;
        }

        // the file's channels; if the file is missing or unreadable, the channels the manager has open
        private void LoadRows()
        {
            string problem = null;
            if (File.Exists(connectionsFile))
            {
                try
                {
                    // ReadOrCreate is reached only when the file exists. A file that reads with no
                    // channels leaves the grid empty rather than falling back to the manager's
                    // channels.
                    foreach (ConnectionSetting cs in ConnectionSetting.ReadOrCreate(connectionsFile))
                    {
                        AddRow(cs.name, cs.interfaceName, cs.port, cs.broadcastAddress, cs.broadcastPort, cs.networkNumber);
                    }
                    return;
                }
                catch (Exception e)
                {
                    // Rows added before the exception are cleared, so the fallback list is not
                    // mixed with part of the file.
                    dataGridViewConnections.Rows.Clear();
                    problem = connectionsFile + " could not be read (" + e.Message + "). Showing the channels in use instead.";
                }
            }
            if (bacnetManager != null)
            {
                // Restart empties this list under the same lock, so the rows are never read from
                // it halfway through a swap.
                lock (bacnetManager.listOfBACnetChannels)
                {
                    foreach (CommChannelBACnet cc in bacnetManager.listOfBACnetChannels)
                    {
                        AddRow(cc.name, cc.interfaceName, cc.port, cc.broadcastAddress, cc.broadcastPort, cc.PredefinedLocalNetworkNumber);
                    }
                }
            }
            if (problem != null)
            {
                // LoadRows runs from the constructor, before the dialog is on screen. Waiting for
                // Shown puts the warning over the dialog instead of before it.
                Shown += (s, e) => MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void AddRow(string name, string interfaceName, int port, IPAddress broadcastAddress, int broadcastPort, ushort networkNumber)
        {
            // A null broadcast address gives text such as ":port", which ValidateRows rejects, so
            // such a row must be edited before OK can succeed.
            dataGridViewConnections.Rows.Add(name, interfaceName, port.ToString(CultureInfo.InvariantCulture),
                (broadcastAddress == null ? "" : broadcastAddress.ToString()) + ":" + broadcastPort.ToString(CultureInfo.InvariantCulture),
                networkNumber.ToString(CultureInfo.InvariantCulture));
        }

        private void buttonAdd_Click(object sender, EventArgs e)
        {
            // a next free port after the highest one in the list
            int port = CommChannelBACnet.DefaultBACnetPort;
            // Only parsable ports at or above the default move the suggestion, and 65535 never
            // does, so it stays within 1..65535. With D the default, rows D and D+2 give D+3; a
            // list with only lower ports gives D. The interface column is not considered.
            foreach (DataGridViewRow row in dataGridViewConnections.Rows)
            {
                int used;
                if (int.TryParse(Convert.ToString(row.Cells[ColumnPort].Value), out used) && used >= port && used < 65535)
                {
                    port = used + 1;
                }
            }
            // The name and port are only suggestions; a clash with an existing row is reported by
            // ValidateRows on OK. Network number 0 means none configured.
            AddRow("Channel " + (dataGridViewConnections.Rows.Count + 1), "Any", port, IPAddress.Broadcast, CommChannelBACnet.DefaultBACnetPort, 0);
            int added = dataGridViewConnections.Rows.Count - 1;
            dataGridViewConnections.CurrentCell = dataGridViewConnections.Rows[added].Cells[ColumnName];
            // BeginEdit(true) selects the cell's text, so typing replaces the suggested name.
            dataGridViewConnections.BeginEdit(true);
        }

        private void buttonRemove_Click(object sender, EventArgs e)
        {
            DataGridViewCell cell = dataGridViewConnections.CurrentCell;
            if (cell == null)
            {
                return;
            }
            dataGridViewConnections.EndEdit();
            dataGridViewConnections.Rows.RemoveAt(cell.RowIndex);
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Commits the cell being typed in; without it ValidateRows would read that cell's old
            // value.
            dataGridViewConnections.EndEdit();
            List<ConnectionSetting> settings = ValidateRows(out DataGridViewCell badCell, out string problem);
            if (settings == null)
            {
                if (badCell != null)
                {
                    dataGridViewConnections.CurrentCell = badCell;
                }
                MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string error;
            Cursor = Cursors.WaitCursor;
            try
            {
                error = SaveAndRestart(settings);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            // The dialog stays open with the rows as edited so they can be corrected and OK
            // pressed again. If the save worked but the listeners did not start, the file already
            // holds these rows.
            if (error != null)
            {
                MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        // the rows as settings, or null with the first problem found
        private List<ConnectionSetting> ValidateRows(out DataGridViewCell badCell, out string problem)
        {
            List<ConnectionSetting> res = new List<ConnectionSetting>();
            badCell = null;
            problem = null;
            foreach (DataGridViewRow row in dataGridViewConnections.Rows)
            {
                string where = "Row " + (row.Index + 1) + ": ";
                ConnectionSetting cs = new ConnectionSetting();

                cs.name = CellText(row, ColumnName);
                // The file is comma separated and lines starting with # are comments, so either in
                // a name would break the line when read back.
                if (cs.name.Length == 0 || cs.name.IndexOf(',') >= 0 || cs.name.StartsWith("#"))
                {
                    badCell = row.Cells[ColumnName];
                    problem = where + "the name must not be empty, contain a comma or start with #.";
                    return null;
                }

                string interfaceName = CellText(row, ColumnInterface);
                IPAddress interfaceAddress;
                // Any is matched in any case and stored as "Any", so the port clash check below
                // can compare it exactly.
                if (string.Equals(interfaceName, "Any", StringComparison.OrdinalIgnoreCase))
                {
                    cs.interfaceName = "Any";
                }
                else if (IPAddress.TryParse(interfaceName, out interfaceAddress) && interfaceAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    cs.interfaceName = interfaceAddress.ToString();
                }
                else
                {
                    badCell = row.Cells[ColumnInterface];
                    problem = where + "the interface must be an IPv4 address of this machine, or Any.";
                    return null;
                }

                if (!TryParsePort(CellText(row, ColumnPort), out cs.port))
                {
                    badCell = row.Cells[ColumnPort];
                    problem = where + "the UDP port must be a number from 1 to 65535.";
                    return null;
                }

                string broadcast = CellText(row, ColumnBroadcast);
                string broadcastAddress = broadcast;
                cs.broadcastPort = CommChannelBACnet.DefaultBACnetPort;
                int colon = broadcast.IndexOf(':');
                bool broadcastOK = true;
                if (colon >= 0)
                {
                    broadcastAddress = broadcast.Substring(0, colon).Trim();
                    broadcastOK = TryParsePort(broadcast.Substring(colon + 1), out cs.broadcastPort);
                }
                if (!broadcastOK || !IPAddress.TryParse(broadcastAddress, out cs.broadcastAddress) || cs.broadcastAddress.AddressFamily != AddressFamily.InterNetwork)
                {
                    badCell = row.Cells[ColumnBroadcast];
                    problem = where + "the broadcast must be an IPv4 address, optionally followed by :port (1 to 65535), e.g. 192.168.1.255:47808.";
                    return null;
                }

                string network = CellText(row, ColumnNetwork);
                int networkNumber = 0;
                // NumberStyles.None allows digits only, so no sign or negative value gets through;
                // empty means 0. Capping at 65534 means the cast to ushort below never wraps.
                if (network.Length > 0 && (!int.TryParse(network, NumberStyles.None, CultureInfo.InvariantCulture, out networkNumber) || networkNumber > 65534))
                {
                    badCell = row.Cells[ColumnNetwork];
                    problem = where + "the network number must be from 1 to 65534, or 0 (or empty) for none configured.";
                    return null;
                }
                cs.networkNumber = (ushort)networkNumber;

                // Each row is compared only with the rows before it, so the later of two clashing
                // rows is the one reported. Any covers every interface, so it clashes with any row
                // on the same port.
                foreach (ConnectionSetting other in res)
                {
                    if (other.port == cs.port && (other.interfaceName == cs.interfaceName || other.interfaceName == "Any" || cs.interfaceName == "Any"))
                    {
                        badCell = row.Cells[ColumnPort];
                        problem = where + "UDP port " + cs.port + " is already used by " + other.name + " on the same interface.";
                        return null;
                    }
                    if (string.Equals(other.name, cs.name, StringComparison.OrdinalIgnoreCase))
                    {
                        badCell = row.Cells[ColumnName];
                        problem = where + "the name " + cs.name + " is already used.";
                        return null;
                    }
                }
                res.Add(cs);
            }
            return res;
        }

        private static string CellText(DataGridViewRow row, int column)
        {
            return Convert.ToString(row.Cells[column].Value, CultureInfo.InvariantCulture)?.Trim() ?? "";
        }

        private static bool TryParsePort(string text, out int port)
        {
            // Digits only after trimming. 0, signs and values above 65535 are rejected, and a
            // number too big for int fails the parse.
            return int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port) && port >= 1 && port <= 65535;
        }

        /// <summary>
        /// Writes the file and restarts the listeners on it, between showRunning and readyToRun. Returns why they did not start;
        /// null when the new channels are running.
        /// </summary>
        private string SaveAndRestart(List<ConnectionSetting> settings)
        {
            // the comment lines of the default file, then one line per channel
            StringBuilder sb = new StringBuilder();
            // Only the # lines of the default text are kept, so its sample channels are not
            // written alongside the user's.
            foreach (string line in ConnectionSetting.DefaultFileText.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.StartsWith("#"))
                {
                    sb.Append(line).Append("\r\n");
                }
            }
            foreach (ConnectionSetting cs in settings)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0}, {1}, {2}, {3}:{4}, {5}\r\n",
                    cs.name, cs.interfaceName, cs.port, cs.broadcastAddress, cs.broadcastPort, cs.networkNumber);
            }

            try
            {
                // A bare file name has no directory part; it is then written to the current
                // directory and nothing is created.
                string dir = Path.GetDirectoryName(connectionsFile);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(connectionsFile, sb.ToString());
            }
            catch (Exception e)
            {
                // A failed save returns before showRunning, so the running channels are left as
                // they were.
                return "Could not save " + connectionsFile + ": " + e.Message;
            }

            // readyToRun sits in finally so it always follows showRunning, even if Restart throws.
            showRunning?.Invoke();
            try
            {
                return Restart();
            }
            finally
            {
                readyToRun?.Invoke();
            }
        }

        // closes the manager's channels and starts them again from the file; null when all started
        private string Restart()
        {
            if (bacnetManager == null)
            {
                // With no manager there is nothing to restart, and the saved file counts as
                // success.
                return null;
            }
            try
            {
                CommChannelBACnet[] old;
                // The list is emptied under its lock before the channels close, so code walking it
                // under the lock never meets a closed channel.
                lock (bacnetManager.listOfBACnetChannels)
                {
                    old = bacnetManager.listOfBACnetChannels.ToArray();
                    bacnetManager.listOfBACnetChannels.Clear();
                }
                // The old channels must close before StartListeners runs, since the new ones may
                // bind the same UDP ports.
                foreach (CommChannelBACnet cc in old)
                {
                    cc.Close();
                }
                // Whether this succeeds or throws, the old channels are already closed and gone
                // from the list.
                bacnetManager.StartListeners(connectionsFile);
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
    }
}
