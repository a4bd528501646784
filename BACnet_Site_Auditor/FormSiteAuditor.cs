/*
 * Serves as the main window of the BACnet site auditor. Buttons and the Load handler mostly set
 * flags or make calls on the static SiteAnalyzers state (startToDiscover, startToLearn,
 * startToMeasure, startOpportunistic, paused, runRouterAudit), and background threads and timers
 * act on those flags. The UI timer reads SiteAnalyzers.monitoredDeviceList under its lock to size
 * the two virtual list views, which then pull their rows through RetrieveVirtualItem handlers.
 * About every twelve ticks, the timer redraws the histogram for the device whose BACnetRoute is
 * stored in the Tag of the focused poll-stat row. FormSiteMonitor_Load must finish before
 * measurement starts, because it starts the measuring thread and, when the settings allow it,
 * discovery.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Threading;
using System.IO;
using System.Net;
using System.Drawing.Drawing2D;
using System.Net.Sockets;
using System.Xml.Serialization;
using BACnetLibrary;
using BaseLibrary;
using GUILibrary;
using DeviceKnowledgebase;
using CommonSiteAnalyzers;
using System.Timers;

namespace BACnet_Site_Auditor
    {
    public partial class FormSiteAuditor : FormOurStandard
        {
        /// <summary>
        /// Checked and cleared only in timerUpdateListView_Tick, which then refreshes the Pause
        /// button text and shows the pause message box on the UI thread.
        /// </summary>
        bool triggerWireSharkPause = false;
        /// <summary>
        /// Its Tag holds the BACnetRoute written in listViewPollStat_RetrieveVirtualItem. The timer
        /// and FindFocusDev use that route, not the row index, to find the matching monitor, so the
        /// selection follows the device even if list order changes.
        /// </summary>
        ListViewItem lvFocus = null;            // the currently selected entry in the status list
        /// <summary>
        /// Passed to CreateHistogram on each redraw; when it is above zero, the chart title also
        /// gets a suffix such as "3-Sigma", using no decimals.
        /// </summary>
        double showSigma = 0;                   // number of standard deviations to trim
        /// <summary>
        /// Kept so that repeated clicks on the import button reuse one playback window until that
        /// window has been disposed.
        /// </summary>
        Form pcap = null;
        /// <summary>
        /// One instance is reused by every SetupChart call, so all four home charts draw from a
        /// single random sequence.
        /// </summary>
        Random random = new Random ();
        /// <summary>
        /// Any exception from the startup calls is caught here, so the form is still built and
        /// shown. A port-in-use error only shows a message box, while other errors are also
        /// panic-logged.
        /// </summary>
        public FormSiteAuditor ()
            {
            // This must run first, because the lines below touch controls and the Icon that it
            // creates.
            InitializeComponent ();

            try
                {
                // The startup message goes out before any other setup, tagged with the product
                // name.
                BACnetTrafficAnalyzer.SendBTAstartupMessage (Application.ProductName);
                // Layout is suspended around the visibility and Dock changes so that they cause a
                // single layout pass when ResumeLayout runs.
                this.SuspendLayout ();
                buttonCreateBTL.Visible = true;
                // Publishes this form's icon, loaded from resources in InitializeComponent,
                // through a static field in BaseLib.
                BaseLib.globalIcon = this.Icon;
                tabControlTools.Dock = DockStyle.Fill;
                this.ResumeLayout ();
                // The report system is initialized with this form as its argument, after the
                // layout work above.
                Reporters.Reports.Initialize (this);
                }
            catch (BaseLibrary.ExceptionPortInUse e)
                {
                System.Windows.Forms.MessageBox.Show (e.Message, "Error on Startup");
                }
            catch (Exception e)
                {
                Reporters.Reports.MessagePanic ("mxxxx", e);
                System.Windows.Forms.MessageBox.Show (e.Message, "Error on Startup", MessageBoxButtons.OK);
                }
            }

        /// <summary>
        /// dummy data to test histogram 
        /// </summary>
        void SetupChart (Chart chart, string name, int count, bool errorsNotLatencies)
            {
            // Titles are cleared first, so calling SetupChart again on the same chart does not
            // stack titles.
            chart.Titles.Clear ();
            var title = new Title (name);
            title.Font = new Font ("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, ((byte) (0)));
            chart.Titles.Add (title);
            chart.Dock = DockStyle.Fill;

            // With count 0, the loop body never runs, so no points are added and the axes keep
            // their designer values.
            for (int i = 0; i < count; i++)
                {
                int minRange;
                int maxRange;


                // Error mode draws values 0 to 29 (Random.Next excludes the upper bound) on a 0 to
                // 100 axis. Latency mode draws values 20 to 499 on a logarithmic axis capped at
                // 1000.
                if (errorsNotLatencies)
                    {
                    minRange = 0;
                    maxRange = 30;
                    chart.ChartAreas[0].AxisY.Maximum = 100;
                    }
                else
                    {
                    minRange = 20;
                    maxRange = 500;
                    chart.ChartAreas[0].AxisY.Maximum = 1000;
                    chart.ChartAreas[0].AxisY.IsLogarithmic = true;
                    }

                var series = chart.Series[0];
                series.IsVisibleInLegend = false;


                // The point is added to Series[0], which is the only series the charts are
                // expected to have.
                int r = random.Next (minRange, maxRange);
                int index = series.Points.AddY (r);

                // The threshold is 80% of maxRange. In error mode that is 24, so values 25 to 29
                // turn red; in latency mode it is 400, so values 401 to 499 turn red.
                if (r > maxRange * 0.8)
                    series.Points[index].Color = Color.Red;
                }

            }


        /// <summary>
        /// Runs the whole startup sequence inside one try block. It sets up the charts and list
        /// views, imports the subnet file and optionally the device file, starts the measuring
        /// thread and opportunistic detection, then optionally starts discovery. A failure at any
        /// step skips the remaining steps but still reaches CheckSettings.
        /// </summary>
        private void FormSiteMonitor_Load (object sender, EventArgs e)
            {
            try
                {
                // The local label converts startTime2 to local time, while the next label prints
                // startTime2 as stored, using dots between the time parts.
                labelSTlocal.Text = CommonSiteAnalyzerUtilities.startTime2.ToLocalTime ().ToString ();
                labelSTUTC.Text = CommonSiteAnalyzerUtilities.startTime2.ToString ("yyyy-MM-dd HH.mm.ss");


                // The network-health doughnut gets five slices with weights 20, 2, 14, 15 and 30.
                // They are coloured in order from green, through three orange-red shades, to pure
                // red.
                userControlHome1.chartNetHealth.Series[0].ChartType = SeriesChartType.Doughnut;
                userControlHome1.chartNetHealth.Titles.Clear ();
                var folderTitle = new Title ("BACnet Network Health");
                folderTitle.Font = new System.Drawing.Font ("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, ((byte) (0)));
                userControlHome1.chartNetHealth.Titles.Add (folderTitle);

                userControlHome1.chartNetHealth.Series[0].Points.AddXY ("0%", 20);
                userControlHome1.chartNetHealth.Series[0].Points.AddXY ("<0.5%", 2);
                userControlHome1.chartNetHealth.Series[0].Points.AddXY ("<5%", 14);
                userControlHome1.chartNetHealth.Series[0].Points.AddXY ("<30%", 15);
                userControlHome1.chartNetHealth.Series[0].Points.AddXY (">30%", 30);
                // This custom chart property turns off the slice labels, so only the colours and
                // the legend show the bands.
                userControlHome1.chartNetHealth.Series[0]["PieLabelStyle"] = "Disabled";

                userControlHome1.chartNetHealth.Series[0].Points[0].Color = Color.Green;
                userControlHome1.chartNetHealth.Series[0].Points[1].Color = Color.FromArgb (252, 208, 0);
                userControlHome1.chartNetHealth.Series[0].Points[2].Color = Color.FromArgb (252, 148, 0);
                userControlHome1.chartNetHealth.Series[0].Points[3].Color = Color.FromArgb (252, 83, 3);
                userControlHome1.chartNetHealth.Series[0].Points[4].Color = Color.FromArgb (252, 0, 0);
                userControlHome1.chartNetHealth.Series[0].IsValueShownAsLabel = false;

                // The device charts get 80 bars each and the network charts 10. The error charts
                // use the 0 to 100 scale and the latency charts use the logarithmic scale.
                SetupChart (userControlHome1.chartDeviceErrors, "Device Error Rate (%)", 80, true);    // histo
                SetupChart (userControlHome1.chartDeviceLatencies, "Device Latencies (ms)", 80, false);    // histo
                SetupChart (userControlHome1.chartNetworkErrors, "Network Error Rate (%)", 10, true);    // histo
                SetupChart (userControlHome1.chartNetworkLatencies, "Network Latencies (ms)", 10, false);    // histo

                textBoxFolderComment.Text = "No Comment";


                userControlHome1.listViewErrors.VirtualListSize = 3;        //some dummy text

                // The saved location and size are applied through the base class helper;
                // FormClosing and buttonMinimize_Click write them back.
                base.SetInitialLocation (BACnet_Site_Auditor.Properties.Settings.Default.MainFormLocation,
                    BACnet_Site_Auditor.Properties.Settings.Default.MainFormSize);

                UserManagement.UpdateTitle (this);


                #region "InitializeListView_PollStat"

                listViewPollStat.View = View.Details;
                foreach (ColumnHeader ch in listViewPollStat.Columns)
                    {
                    // A width of -2 tells a ListView column to size itself to fit its header text.
                    ch.Width = -2;
                    }
                listViewPollStat.View = View.Details;        // Details is a name which has been given
                listViewPollStat.VirtualMode = true;
                // The list starts empty; timerUpdateListView_Tick later sets VirtualListSize to
                // the device count.
                listViewPollStat.VirtualListSize = 0;
                listViewPollStat.FullRowSelect = true;
                listViewPollStat.Name = "Ping Stat ListView";
                // These ten headers must stay in the same order as the subitems built in
                // listViewPollStat_RetrieveVirtualItem: route, ID, name, description, statistics,
                // then five timestamps.
                listViewPollStat.Columns.Add ("Path");
                listViewPollStat.Columns.Add ("Dev ID");
                listViewPollStat.Columns.Add ("Dev Name");
                listViewPollStat.Columns.Add ("Description");
                listViewPollStat.Columns.Add ("Statistics");
                listViewPollStat.Columns.Add ("Last Response");
                listViewPollStat.Columns.Add ("Last Timeout");
                listViewPollStat.Columns.Add ("First Response");
                listViewPollStat.Columns.Add ("First Timeout");
                listViewPollStat.Columns.Add ("Longest Delay at");
                // Called after the columns exist so the stored settings have columns to apply to.
                // It is paired with SaveSettings in FormSiteMonitor_FormClosing.
                listViewPollStat.LoadSettings ();
                // In virtual mode, the ListView asks for every row through this event and throws
                // if no handler supplies an item.
                listViewPollStat.RetrieveVirtualItem += listViewPollStat_RetrieveVirtualItem;      // I attempted this in design mode by setting this property in the pulldown window, but it did not save. So I added it as code

                #endregion

                #region "BACnetNodes ListView Connections"

                listViewDevices.View = View.Details;         // Details is a name which has been given
                listViewDevices.VirtualMode = true;
                listViewDevices.VirtualListSize = 0;
                listViewDevices.FullRowSelect = true;
                listViewDevices.Name = "Node Stat ListView";
                // These eight headers are filled by
                // CommonSiteAnalyzerUtilities.RetrieveListViewItem, so any change here must match
                // that helper.
                listViewDevices.Columns.Add ("Path");
                listViewDevices.Columns.Add ("Dev ID");
                listViewDevices.Columns.Add ("Model Name");
                listViewDevices.Columns.Add ("Dev Name");
                listViewDevices.Columns.Add ("Type");
                listViewDevices.Columns.Add ("Routed Networks");
                listViewDevices.Columns.Add ("BDT");
                listViewDevices.Columns.Add ("FDT");
                listViewDevices.LoadSettings ();
                listViewDevices.RetrieveVirtualItem += listViewDevices_RetrieveVirtualItem;      // I attempted this in design mode by setting this property in the pulldown window, but it did not save. So I added it as code

                #endregion

                // The subnet file is always imported, and before the device list, whether or not
                // autoloadDevices is set.
                Config.ImportSubnetFile ();


                if (BACnet_Site_Auditor.Properties.Settings.Default.autoloadDevices)
                    {
                    // Uses the same device file as the Import Default Site File button.
                    Config.ImportDeviceFile (SiteAnalyzers.deviceFilename);     // Load sites.csv
                    }

                // Makes the Node Stat button text match the current value of runRouterAudit before
                // the user can click it.
                UpdateAuditButton ();

                // The measuring loop runs on its own thread. IsBackground means the thread will
                // not keep the process alive after the form closes.
                SiteAnalyzers.devicePingThread = new Thread (new ThreadStart (SiteAnalyzers.ThreadMeasureLatency));
                SiteAnalyzers.devicePingThread.IsBackground = true;
                SiteAnalyzers.devicePingThread.Name = "Measure";
                SiteAnalyzers.devicePingThread.Start ();

                SiteAnalyzers.StartOpportunistic ();



                // When autostart is on, startToDiscover is set before DiscoverDevices is called,
                // so a Discover click during the run only shows "Already Started" until
                // DiscoveryComplete clears the flag.
                if (BACnet_Site_Auditor.Properties.Settings.Default.autostartMeasurements)
                    {
                    try
                        {
                        labelBusy.Visible = true;

                        SiteAnalyzers.startToDiscover = true;
                        // The interval is at least 500: a discoveryInterval of 200 becomes 500,
                        // while 1000 stays 1000.
                        SiteAnalyzers.ourBACnetManager.DiscoverDevices (DiscoveryComplete, SiteAnalyzers.Callback_IDmessageReceived, false, Math.Max (SiteAnalyzers.discoveryInterval, 500));
                        }
                    catch (Exception myE)
                        {
                        Reporters.Reports.MessagePanic ("m2147", myE);
                        }
                    }

                // Both threads are handed to the BACnet manager's closing list, which happens
                // after the measuring thread has started.
                SiteAnalyzers.ourBACnetManager.RegisterThreadForClosing (SiteAnalyzers.devicePingThread);
                SiteAnalyzers.ourBACnetManager.RegisterThreadForClosing (SiteAnalyzers.threadSearchForTrouble);


                }
            catch (Exception e2)
                {
                Reporters.Reports.MessagePanic ("m2314", e2);
                }

            // This sits outside the try block, so the preferences check runs even when startup
            // failed part way.
            FormSiteMonitorPreferences.CheckSettings (this);
            }

        private void FormSiteMonitor_FormClosing (object sender, FormClosingEventArgs e)
            {
            Reporters.Reports.MessageTodo ("m0817 - wtf is this?", Reporters.ReleaseTarget.EVB);

            // Bounds are stored only in Normal state, so the saved values are those of the
            // restored window and not of a minimized or maximized one.
            if (this.WindowState == FormWindowState.Normal)
                {
                BACnet_Site_Auditor.Properties.Settings.Default.MainFormSize = this.Size;
                BACnet_Site_Auditor.Properties.Settings.Default.MainFormLocation = this.Location;
                BACnet_Site_Auditor.Properties.Settings.Default.Save ();
                }

            // The column settings of both list views are saved whatever the window state is.
            listViewPollStat.SaveSettings ();
            listViewDevices.SaveSettings ();

            }

        private void buttonMinimize_Click (object sender, EventArgs e)
            {
            // This stores the bounds the same way FormSiteMonitor_FormClosing does.
            if (this.WindowState == FormWindowState.Normal)
                {
                BACnet_Site_Auditor.Properties.Settings.Default.MainFormSize = this.Size;
                BACnet_Site_Auditor.Properties.Settings.Default.MainFormLocation = this.Location;
                BACnet_Site_Auditor.Properties.Settings.Default.Save ();
                }
            }

        /// <summary>
        /// Passed, along with ButtonsShowRunning, as callbacks to
        /// FormConnectionsV2.HandleFormConnectionsV2.
        /// </summary>
        private void ButtonsReadyToRun ()
            {
            }
        private void ButtonsShowRunning ()
            {
            }

        #region "ListView"
        /// <summary>
        /// Builds one row of the poll-statistics view while holding the device-list lock. When the
        /// list is empty or any step throws, it returns a row of "*" padded to the column count,
        /// because a virtual ListView always needs an item back.
        /// </summary>
        private void listViewPollStat_RetrieveVirtualItem (object sender, RetrieveVirtualItemEventArgs e)
            {
            try
                {
                lock (SiteAnalyzers.monitoredDeviceList)
                    {
                    // The list can be empty while the view still asks for a row, for example after
                    // the list is cleared and before the next tick shrinks VirtualListSize.
                    if (SiteAnalyzers.monitoredDeviceList.Count == 0)
                        {
                        ListViewItem lvi1 = new ListViewItem ("*");
                        while (lvi1.SubItems.Count < ((ListView) sender).Columns.Count) lvi1.SubItems.Add ("*");

                        e.Item = lvi1;
                        return;
                        }

                    // The row index is used directly as a list index. This holds while
                    // VirtualListSize matches the count set in the timer; an index past the end
                    // lands in the outer catch and gives a "*" row.
                    BACnetMonitor dev = SiteAnalyzers.monitoredDeviceList[e.ItemIndex];



                    // source route
                    ListViewItem lvi;
                    // Devices that have no route yet show "TBD" in the first column.
                    if (dev.bacnetRoute != null)
                        lvi = new ListViewItem (dev.bacnetRoute.ToString ());
                    else
                        lvi = new ListViewItem ("TBD");

                    // Device ID of device 
                    if (dev.bacnetDeviceObject == null || dev.bacnetDeviceObject.propObjectID == null)
                        lvi.SubItems.Add ("");
                    else
                        lvi.SubItems.Add (dev.bacnetDeviceObject.propObjectID.ToString ());

                    // Device Name

                    if (dev.bacnetDeviceObject != null && dev.bacnetDeviceObject.propObjectName != null)
                        lvi.SubItems.Add (dev.bacnetDeviceObject.propObjectName.ToString ());
                    else
                        lvi.SubItems.Add ("");

                    // Remember the bacnetRoute here so that later we can refer back to it to find focus
                    lvi.Tag = dev.bacnetRoute;

                    // Description of device
                    try
                        {
                        // The description is shown only after a description read has been tried
                        // and returned a value; otherwise the cell holds a single space.
                        if (dev.data.triedDescription && dev.bacnetDeviceObject?.propDescription != null)
                            {
                            lvi.SubItems.Add (dev.bacnetDeviceObject.propDescription.ToString ());
                            }
                        else
                            {
                            lvi.SubItems.Add (" ");
                            }

                        }
                    catch (Exception e2)
                        {
                        Reporters.Reports.MessagePanic ("m2411", e2);
                        // This inner catch still adds a cell, so the later columns do not shift
                        // left by one.
                        lvi.SubItems.Add ("m2070");
                        }

                    Reporters.Reports.MessageTodo ("m2423 - rearrange sequence, make single digit precision", Reporters.ReleaseTarget.EVB);
                    // Uses two decimals throughout. For example, 200 tries with 3 timeouts and a
                    // failure rate of 1.5 shows as "Tries: 200,  Errors: 3, 1.50 %" followed by
                    // the min, max and average in milliseconds.
                    lvi.SubItems.Add (string.Format ("Tries: {0},  Errors: {1}, {2:f2} %,  Min: {3:f2},  Max: {4:f2},  Avg: {5:f2}",
                        dev.critStats.tries, dev.critStats.timeouts, dev.critStats.failsPercentage, dev.critStats.minMilliseconds, dev.critStats.maxMilliseconds, dev.critStats.averageResponse));

                    // default(DateTime) means the event has not happened yet, so the cell is left
                    // blank. Otherwise the time shows with a two-digit year and four
                    // fractional-second digits.
                    lvi.SubItems.Add (dev.critStats.lastResponse.Equals (default (DateTime)) ? "" : dev.critStats.lastResponse.ToString ("yy-MM-dd HH:mm:ss.ffff"));
                    lvi.SubItems.Add (dev.critStats.lastTimeout.Equals (default (DateTime)) ? "" : dev.critStats.lastTimeout.ToString ("yy-MM-dd HH:mm:ss.ffff"));
                    lvi.SubItems.Add (dev.critStats.firstResponse.Equals (default (DateTime)) ? "" : dev.critStats.firstResponse.ToString ("yy-MM-dd HH:mm:ss.ffff"));
                    lvi.SubItems.Add (dev.critStats.firstTimeout.Equals (default (DateTime)) ? "" : dev.critStats.firstTimeout.ToString ("yy-MM-dd HH:mm:ss.ffff"));
                    lvi.SubItems.Add (dev.critStats.longestDelay.Equals (default (DateTime)) ? "" : dev.critStats.longestDelay.ToString ("yy-MM-dd HH:mm:ss.ffff"));


                    while (lvi.SubItems.Count < ((ListView) sender).Columns.Count) lvi.SubItems.Add ("****");
                    // The padding loop above fills any columns beyond the ten built here, so the
                    // item always matches the view's column count.
                    e.Item = lvi;
                    }
                }
            catch (Exception e2)
                {
                // Exceptions are logged, and a placeholder row is still returned so that painting
                // can continue.
                Reporters.Reports.MessagePanic ("m2157", e2);
                ListViewItem lvi1 = new ListViewItem ("*");
                while (lvi1.SubItems.Count < ((ListView) sender).Columns.Count) lvi1.SubItems.Add ("*");
                e.Item = lvi1;
                }



            }
        private void listViewDevices_RetrieveVirtualItem (object sender, RetrieveVirtualItemEventArgs e)
            {
            // The Devices view gets its rows from the shared helper, which fills the eight columns
            // added in Load.
            CommonSiteAnalyzerUtilities.RetrieveListViewItem ((ListView) sender, e);
            }

        #endregion


        private void toolStripButtonShowConnections_Click (object sender, EventArgs e)
            {
            // Passes the manager, the connection file name and the two button callbacks to the
            // connections window.
            FormConnectionsV2.HandleFormConnectionsV2 (this, SiteAnalyzers.ourBACnetManager, Program.btcConnectionFileName, ButtonsShowRunning, ButtonsReadyToRun);
            }


        /// <summary>
        /// Runs on the UI thread. The designer enables this timer without setting an interval, so
        /// the WinForms default of 100 ms applies. Each tick resizes both lists, handles a pending
        /// pause, selects a first row if none is focused, and redraws the histogram about every
        /// twelve ticks.
        /// </summary>
        private void timerUpdateListView_Tick (object sender, EventArgs e)
            {
            try
                {
                lock (SiteAnalyzers.monitoredDeviceList)
                    {
                    // The count label and both VirtualListSize values are read under the same
                    // lock, so they agree with each other.
                    labelDeviceCount.Text = string.Format ("Devices: {0}", SiteAnalyzers.monitoredDeviceList.Count ());
                    listViewDevices.VirtualListSize = SiteAnalyzers.monitoredDeviceList.Count;
                    listViewPollStat.VirtualListSize = SiteAnalyzers.monitoredDeviceList.Count;

                    // The flag is cleared before the message box is shown. MessageBox.Show is
                    // modal, so the timer's own tick is not handled again until the box is closed.
                    if (triggerWireSharkPause)
                        {
                        triggerWireSharkPause = false;
                        UpdatePauseButton ();
                        MessageBox.Show (this, "Testing paused because the 'Pause if measurement > 3 seconds' checkbox is checked in the 'Settings' menu", "Measurement Paused");
                        }

                    // When nothing is focused yet, row 0 is selected. Reading Items[0] in virtual
                    // mode calls listViewPollStat_RetrieveVirtualItem, which takes the same lock
                    // again on this thread, and C# locks allow that re-entry.
                    if (lvFocus == null)
                        {
                        if (listViewPollStat.VirtualListSize > 0)
                            {
                            listViewPollStat.Focus ();

                            lvFocus = listViewPollStat.Items[0];
                            listViewPollStat.Items[0].Selected = true;
                            listViewPollStat.Items[0].Focused = true;
                            }
                        }

                    // Invalidate makes both views ask for their visible rows again, so the
                    // statistics shown stay current.
                    listViewPollStat.Invalidate ();
                    listViewDevices.Invalidate ();
                    }

                try
                    {
                    // timerCount only advances when this condition holds. Starting from 0 after a
                    // redraw, values 0 to 10 fail the test and 11 passes, so a redraw happens
                    // every twelfth qualifying tick, about 1.2 s. ForceHistogramUpdate sets 1000
                    // so the next qualifying tick redraws.
                    if (lvFocus != null && SiteAnalyzers.monitoredDeviceList.Count > 0 && timerCount++ > 10)
                        {
                        timerCount = 0;

                        // Points are cleared first, so a device with too few samples ends with an
                        // empty chart.
                        chartHisto.Series["Default"].Points.Clear ();
                        Reporters.Reports.MessageTodo ("m2524 - implement stuff for EVB too", Reporters.ReleaseTarget.Developer);
                        BACnetMonitor dev = null;

                        // The list lock is held only while searching for the device and is
                        // released before dev is locked, so the two locks are never held together
                        // here.
                        lock (SiteAnalyzers.monitoredDeviceList)
                            {
                            foreach (BACnetMonitor entry in SiteAnalyzers.monitoredDeviceList)
                                {
                                if (entry.bacnetRoute != null && entry.bacnetRoute.Equals (lvFocus.Tag as BACnetRoute))          // if lvi and entry are the same
                                    {
                                    dev = entry;
                                    break;
                                    }
                                }
                            }

                        if (dev != null)
                            {
                            // Holds the device lock while copying its samples; buttonClear_Click
                            // takes the same lock before it clears them.
                            lock (dev)
                                {
                                // At least three samples are needed; with two or fewer, the chart
                                // stays empty.
                                if (dev.data.responseMeasurementList.Count > 2)
                                    {
                                    for (int i = 0; i < dev.data.responseMeasurementList.Count; i++)
                                        {
                                        chartHisto.Series["Default"].Points.AddY (dev.data.responseMeasurementList[i]);
                                        }

                                    // Builds a histogram with 100 segments from the "Default"
                                    // series. The title takes a form such as "<monitor> - <device
                                    // object> - <name> - Milliseconds -  2-Sigma".
                                    HistogramChartHelper hstGram = new HistogramChartHelper ();
                                    hstGram.SegmentIntervalNumber = 100;
                                    try
                                        {
                                        var name = dev.ToString ();
                                        if (dev.bacnetDeviceObject != null)
                                            {
                                            name += " - " + dev.bacnetDeviceObject.ToString ();
                                            if (dev.bacnetDeviceObject.propObjectName != null)
                                                name += " - " + dev.bacnetDeviceObject.propObjectName.ToString ();
                                            }
                                        name += " - Milliseconds";
                                        if (showSigma > 0)
                                            name += " -  "  + showSigma.ToString ("f0") + "-Sigma";
                                        hstGram.CreateHistogram (chartHisto, "Default", "Histogram", name, showSigma, vertScale);
                                        }
                                    catch (Exception e2)
                                        {
                                        Reporters.Reports.MessagePanic ("m2600", e2);
                                        }
                                    }
                                }
                            }
                        }
                    }
                catch (Exception)
                    {
                    }
                }
            catch (Exception e2)
                {
                Reporters.Reports.MessagePanic ("m2601", e2);
                }

            }
        /// <summary>
        /// Close raises FormClosing, which saves the window bounds and the list settings.
        /// </summary>
        private void buttonClose_Click (object sender, EventArgs e)
            {
            Close ();
            }

        /// <summary>
        /// Called any time the form is resized- including when the form is made visible and when it is minimized
        /// </summary>
        private void FormSiteMonitor_Resize (object sender, EventArgs e)
            {
            // Minimizing also raises Resize, so the handler returns early in that state.
            if (FormWindowState.Minimized == WindowState)
                {
                return;
                }

            if (WindowState == FormWindowState.Normal)
                {
                }
            }

        private void notifyIconSiteMonitor_Click (object sender, EventArgs e)
            {
            this.Show ();
            this.WindowState = FormWindowState.Normal;
            }

        private void FormSiteMonitor_Shown (object sender, EventArgs e)
            {
            if (BACnet_Site_Auditor.Properties.Settings.Default.autostartMeasurements)
                {
                }
            }

        void ForceHistogramUpdate ()
            {
            // Any value above 10 makes the next qualifying tick in timerUpdateListView_Tick redraw
            // the histogram.
            timerCount = 1000;      // will force it to refresh so user doesnt feel like he is going slow
            }

        void UpdatePauseButton ()
            {
            // The button text names the action a click will take, so "Continue" appears while
            // paused.
            buttonPause.Text = SiteAnalyzers.paused ? "Continue" : "Pause";
            }

        private void buttonPause_Click (object sender, EventArgs e)
            {
            // Toggles the paused flag in SiteAnalyzers; other code reads that shared flag.
            SiteAnalyzers.paused = (!SiteAnalyzers.paused);
            UpdatePauseButton ();
            }

        /// <summary>
        /// The designer attaches this handler to listViewPollStat's MouseClick. The focused item's
        /// Tag route then decides which device the histogram shows.
        /// </summary>
        private void listViewDevices_MouseClick (object sender, MouseEventArgs e)
            {
            ListView lv = sender as ListView;
            timerCount = 1000;      // will force it to refresh so user doesnt feel like he is going slow
            lvFocus = lv.FocusedItem;
            }

        /// <summary>
        /// find the entry in the main qualifying list (not the cache) which has the focused entry on the listview
        /// </summary>
        BACnetMonitor FindFocusDev ()
            {
            if (lvFocus != null && SiteAnalyzers.monitoredDeviceList.Count > 0)
                {
                lock (lvFocus)
                    {
                    lock (SiteAnalyzers.monitoredDeviceList)
                        {
                        foreach (BACnetMonitor entry in SiteAnalyzers.monitoredDeviceList)
                            {
                            if (entry.bacnetRoute != null && entry.bacnetRoute.Equals (lvFocus.Tag))          // if lvi and entry are the same
                                {
                                return entry;
                                }
                            }
                        }
                    }
                }
            return null;

            }


        private void button1sigma_Click (object sender, EventArgs e)
            {
            // These handlers set the trim level in sigmas for the histogram and force an immediate
            // redraw. Both steps run on the UI thread before the next tick, so their order makes
            // no difference.
            ForceHistogramUpdate ();
            showSigma = 1;
            }

        private void button2sigma_Click (object sender, EventArgs e)
            {
            ForceHistogramUpdate ();
            showSigma = 2;
            }

        private void buttonTrim3sigma_Click (object sender, EventArgs e)
            {
            ForceHistogramUpdate ();
            showSigma = 3;
            }

        private void buttonClearSigma_Click (object sender, EventArgs e)
            {
            ForceHistogramUpdate ();
            // Resets the vertical scale as well as the trim, so both histogram settings go back to
            // their start values.
            vertScale = 1;
            showSigma = 0;
            }

        private void buttonP5sigma_Click (object sender, EventArgs e)
            {
            ForceHistogramUpdate ();
            showSigma = 0.5;
            }

        private void buttonP1sigma_Click (object sender, EventArgs e)
            {
            ForceHistogramUpdate ();
            showSigma = 0.1;
            }

        /// <summary>
        /// Removes every sample within 0.00001 of the maximum, so duplicate peaks go together. For
        /// example, with samples 12, 40, 40.000001 and 15, the maximum is 40.000001, and both
        /// samples near 40 are removed. The device's statistics are then cleared.
        /// </summary>
        private void buttonTrim_Click (object sender, EventArgs e)
            {

            var entry = FindFocusDev ();
            // The Count check comes before Max, because Max throws on an empty sequence.
            if (entry != null && entry.data.responseMeasurementList.Count > 0)
                {
                var maxval = entry.data.responseMeasurementList.Max ();
                entry.data.responseMeasurementList.RemoveAll (i => Math.Abs (i - maxval) < 0.00001);        // cant directly compare floats
                entry.critStats.Clear ();
                }
            }

        private void buttonHalf_Click (object sender, EventArgs e)
            {
            // Each click halves the scale passed to CreateHistogram, so two clicks give 0.25;
            // buttonClearSigma_Click sets it back to 1.
            vertScale /= 2;
            }

        string SavefileDir ()
            {
            // An empty setting is replaced with the product-named folder under the user's
            // Documents folder, and saved so later calls return it at once.
            if (string.IsNullOrEmpty (BACnet_Site_Auditor.Properties.Settings.Default.saveDatasetDir))
                {
                BACnet_Site_Auditor.Properties.Settings.Default.saveDatasetDir = Environment.GetFolderPath (Environment.SpecialFolder.Personal) + "\\" + Application.ProductName;
                BACnet_Site_Auditor.Properties.Settings.Default.Save ();
                }
            return BACnet_Site_Auditor.Properties.Settings.Default.saveDatasetDir;
            }
        void SavefileDirUpdate (string filename)
            {
            BACnet_Site_Auditor.Properties.Settings.Default.saveDatasetFile = System.IO.Path.GetDirectoryName (filename);
            BACnet_Site_Auditor.Properties.Settings.Default.Save ();
            }

        private void saveToolStripMenuItem_Click (object sender, EventArgs e)
            {
            // The current pause state is saved and measurement is paused for the dialog and the
            // save. The saved state is restored after the try/catch, so a failed save still
            // resumes.
            var pause = SiteAnalyzers.paused;
            SiteAnalyzers.paused = true;

            try
                {
                saveFileDialogDataset.InitialDirectory = SavefileDir ();
                // The default name starts with the UTC time, using dots instead of colons, because
                // Windows file names cannot contain colons.
                BACnet_Site_Auditor.Properties.Settings.Default.saveDatasetFile = DateTime.UtcNow.ToString ("yyyy-MM-dd HH.mm") + " - " + Application.ProductName + " Dataset.xml"; ;
                BACnet_Site_Auditor.Properties.Settings.Default.Save ();

                saveFileDialogDataset.FileName = BACnet_Site_Auditor.Properties.Settings.Default.saveDatasetFile;
                saveFileDialogDataset.DefaultExt = "xml";

                DialogResult result = saveFileDialogDataset.ShowDialog ();
                if (result == DialogResult.OK)
                    {
                    SiteAnalyzers.deviceListSaveWrapper.Save (saveFileDialogDataset.FileName);
                    SavefileDirUpdate (saveFileDialogDataset.FileName);
                    }
                }
            catch (Exception myE)
                {
                Reporters.Reports.MessagePanic ("m2602", myE);
                }

            SiteAnalyzers.paused = pause;
            }

        private void openToolStripMenuItem_Click (object sender, EventArgs e)
            {
            var pause = SiteAnalyzers.paused;
            SiteAnalyzers.paused = true;

            try
                {
                openFileDialogDataset.InitialDirectory = SavefileDir ();
                openFileDialogDataset.DefaultExt = "xml";
                openFileDialogDataset.Filter = "Filter|*.xml";

                DialogResult result = openFileDialogDataset.ShowDialog ();
                if (result == DialogResult.OK)
                    {
                    SavefileDirUpdate (openFileDialogDataset.FileName);

                    // The loaded file replaces the save wrapper. The as cast gives null when the
                    // file holds another type.
                    SiteAnalyzers.deviceListSaveWrapper = SerializeWrapper.Load (typeof (BACnetMonitorSerializeWrapper), openFileDialogDataset.FileName) as BACnetMonitorSerializeWrapper;

                    // On success, pause is forced to true so that the restore line below leaves
                    // measurement paused, and freeze is set alongside it.
                    pause = true;
                    SiteAnalyzers.freeze = true;
                    }

                }
            catch (Exception myE)
                {
                Reporters.Reports.MessagePanic ("m2603", myE);
                }

            SiteAnalyzers.paused = pause;
            }

        /// <summary>
        /// Clears the device list under its lock, then both queues, and undoes the paused and
        /// frozen state that opening a dataset sets.
        /// </summary>
        private void startNewToolStripMenuItem_Click (object sender, EventArgs e)
            {
            lock (SiteAnalyzers.monitoredDeviceList)
                SiteAnalyzers.monitoredDeviceList.Clear ();
            SiteAnalyzers.devicePollQueue.Clear ();
            SiteAnalyzers.deviceOfflineQueue.Clear ();

            SiteAnalyzers.paused = false;
            SiteAnalyzers.freeze = false;
            }

        private void settingsToolStripMenuItem_Click (object sender, EventArgs e)
            {
            FormSiteMonitorPreferences form = new FormSiteMonitorPreferences ();
            // The dialog is modal. ApplySettings runs whichever way the dialog is closed.
            form.ShowDialog ();

            CommonSiteAnalyzerUtilities.ApplySettings ();
            }




        void UpdateAuditButton ()
            {
            // The button text names the action a click will take, depending on runRouterAudit.
            buttonStopAudit.Text = SiteAnalyzers.runRouterAudit ? "Stop Node Stat" : "Start Node Stat";
            }
        private void buttonStopAudit_Click (object sender, EventArgs e)
            {
            SiteAnalyzers.runRouterAudit = (!SiteAnalyzers.runRouterAudit);
            UpdateAuditButton ();
            }

        /// <summary>
        /// The completion callback passed to DiscoverDevices and StartBBMDDiscovery. It updates
        /// controls through the GUIhelp helpers, may start learning and opportunistic detection,
        /// and clears startToDiscover last so the Discover button works again.
        /// </summary>
        void DiscoveryComplete ()
            {
            GUIhelp.ctSetControlText (labelBusy, "Complete");
            GUIhelp.ctSetForeColor (labelBusy, Color.ForestGreen);
            GUIhelp.ctSetControlText (textBoxFolderComment, "Post Discovery");

            if (BACnet_Site_Auditor.Properties.Settings.Default.autostartMeasurements)
                {
                SiteAnalyzers.Log ("Starting to measure");
                SiteAnalyzers.startToLearn = true;
                }

            if (SiteAnalyzers.autostartOpportunisticAfterLearn)
                {
                SiteAnalyzers.Log ("Starting Opportunistic device detection");
                SiteAnalyzers.startOpportunistic = true;
                }
            SiteAnalyzers.startToDiscover = false;  // done with the discover process

            }

        private void buttonDiscover_Click (object sender, EventArgs e)
            {
            try
                {
                // A second click while discovery is running only changes the label text and does
                // not start another discovery.
                if (SiteAnalyzers.startToDiscover)
                    {
                    labelBusy.Text = "Already Started";
                    return;
                    }

                labelBusy.Visible = true;
                labelBusy.Text = "Busy";
                labelBusy.ForeColor = Color.Tomato; ;

                SiteAnalyzers.startToDiscover = true;
                // Applies the same 500 minimum interval and the same completion callback as the
                // autostart path in Load.
                SiteAnalyzers.ourBACnetManager.DiscoverDevices (DiscoveryComplete, SiteAnalyzers.Callback_IDmessageReceived, false, Math.Max (SiteAnalyzers.discoveryInterval, 500));
                progressBar1.Value = 0;
                }
            catch (Exception ex)
                {
                Reporters.Reports.MessagePanic ("m0999", ex);
                }
            }

        private void buttonReport_Click (object sender, EventArgs e)
            {
            // Passes the progress bar and the comment box text to the report run.
            SiteAnalyzers.DoAllReports (progressBar1, textBoxFolderComment.Text);
            }

        private void buttonClear_Click (object sender, EventArgs e)
            {
            try
                {
                // Clears the manager first, then every monitor's statistics and samples. It takes
                // the list lock and then each entry's lock, the same entry lock the timer uses
                // while drawing.
                SiteAnalyzers.ourBACnetManager.Clear ();
                ForceHistogramUpdate ();

                lock (SiteAnalyzers.monitoredDeviceList)
                    {
                    foreach (BACnetMonitor entry in SiteAnalyzers.monitoredDeviceList)
                        {
                        lock (entry)
                            {
                            entry.critStats.Clear ();
                            entry.data.responseMeasurementList.Clear ();
                            }
                        }
                    }

                listViewPollStat.Invalidate ();
                }
            catch
                {
                }
            }


        private void buttonLoadDeviceFile_Click (object sender, EventArgs e)
            {
            // Imports the same default site file that Load imports when autoloadDevices is set.
            Config.ImportDeviceFile (SiteAnalyzers.deviceFilename);     // Load sites.csv
            }

        private void buttonRemove_Click (object sender, EventArgs e)
            {
            // The shared helper clears both the Devices view and the monitored device list.
            CommonSiteAnalyzerUtilities.ClearLists (listViewDevices, SiteAnalyzers.monitoredDeviceList);
            }

        private void buttonFolder_Click (object sender, EventArgs e)
            {
            var dir = FileHandling.EstablishApplicationSubpath (SiteAnalyzers.reportDirectoryName);
            // Process.Start on a folder path opens it in the Windows shell.
            System.Diagnostics.Process.Start (dir);
            }

        private void buttonTraceRoute_Click (object sender, EventArgs e)
            {
            List<IPAddress> destinations = new List<IPAddress> (NetUtils.GetTraceRoute (BACnet_Site_Auditor.Properties.Settings.Default.traceRouteHost, 1));
            }

        private void buttonImportAnother_Click (object sender, EventArgs e)
            {
            try
                {
                OpenFileDialog openFileDialog1 = new OpenFileDialog ();
                openFileDialog1.Filter = "*.csv | *.csv";
                // The dialog opens in a folder derived from the last directory used, and shows
                // only .csv files.
                openFileDialog1.InitialDirectory = Path.GetDirectoryName (FileOperations.lastDirectoryUsed);

                DialogResult result = openFileDialog1.ShowDialog ();
                if (result == DialogResult.OK)
                    {
                    // The chosen file's folder is remembered before the import, so it is kept even
                    // if the import then fails.
                    FileOperations.lastDirectoryUsed = Path.GetDirectoryName (openFileDialog1.FileName);
                    Config.ImportDeviceFile (openFileDialog1.FileName);
                    }
                }
            catch (Exception)
                {
                }
            }

        // Test code simulates BACnet Traffic
        private void buttonSimulateIAm_Click (object sender, EventArgs e)
            {
            // Builds an I-Am and puts it on the manager's incoming queue, so it is processed like
            // a received packet. The packet is a forwarded NPDU from the simulatedIAmBBMD setting,
            // sent by the simulatedIAmDevice endpoint on network 1111, for device instance 111111
            // with vendor 462 and no segmentation.
            try
                {
                BACnetLibrary.BACnetInPacket inPacket = new BACnetInPacket ();

                inPacket.bvlcInfo = new BVLCinfoForwardedNPDU (new BaseLibrary.myIPEndPoint (BACnet_Site_Auditor.Properties.Settings.Default.simulatedIAmBBMD));    // initial hop
                inPacket.npci = new NPCI (new BACnetAddress (1111, new BACnetMACaddressIPEP (new myIPEndPoint (BACnet_Site_Auditor.Properties.Settings.Default.simulatedIAmDevice))));      // device responding to WhoIs
                inPacket.bacnetMessage = new APDUUnconfirmedServiceRequestIAm (new BACnetPropertyObjectIdentifier (BACnetLibrary.BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, 111111u), 1234,
                    new BACnetPropertySegmentation (BACnetPropertySegmentation.SEGMENTATION.NO_SEGMENTATION), (VendorID) 462);   // i am no segment vendor 462

                // Sets the message's back-reference to its packet, so code handling the message
                // can reach the packet's BVLC and NPCI data.
                inPacket.bacnetMessage.parentBACnetInPacket = inPacket;

                SiteAnalyzers.ourBACnetManager.bacnetManagerIncomingQueue.Enqueue (inPacket);
                }
            catch (Exception err)
                {
                Reporters.Reports.MessagePanic ("m2428", err);
                }
            }

        // use hopcount field to improve speed of audit in some cases - meaning I need to be able to override where WHO-IS is sent
        private void buttonHopcountProbe_Click (object sender, EventArgs e)
            {

            try
                {

                SiteAnalyzers.Log ("Hopcount Probe");


                lock (SiteAnalyzers.ourBACnetManager.accessibleNetworks)
                    {
                    // With no router entries, it logs and returns; the lock statement releases the
                    // lock on return.
                    if (SiteAnalyzers.ourBACnetManager.accessibleNetworks.Count < 1)
                        {
                        SiteAnalyzers.Log ("No suitable router found");
                        return;
                        }

                    foreach (RouterCacheEntry sourceEntry in SiteAnalyzers.ourBACnetManager.accessibleNetworks)
                        {
                        // The network list for each router comes from the manager, looked up by
                        // that router's MAC address.
                        List<ushort> networks = SiteAnalyzers.ourBACnetManager.AccessibleNetworkList (((BACnetRoute) sourceEntry.bacnetRoute).bacnetAddress.mac);

                        foreach (ushort network in networks)
                            {
                            BACnetRoute destRoute = new BACnetRouteDirect (sourceEntry.bacnetRoute, network, new BACnetMACAddressBroadcast ());

                            // or use this special syntax variation
                            destRoute = new BACnetLibrary.BACnetRouteDirect (sourceEntry.bacnetRoute, new BACnetLibrary.ADR (network, new BACnetLibrary.BACnetMACAddressBroadcast ()));


                            SiteAnalyzers.Log ("Sending with hopcount set to 2");
                            SiteAnalyzers.ourBACnetManager.SendWhoIs (destRoute, 2);
                            Thread.Sleep (SiteAnalyzers.pollInterval);
                            }
                        }
                    }


                }
            catch (Exception err)
                {
                Reporters.Reports.MessagePanic ("m2429", err);
                }

            }


        private void buttonLurk_Click (object sender, EventArgs e)
            {
            SiteAnalyzers.Log ("Allowing Opportunistic detection (button pressed)");
            // Shows the Listening label and sets the comment text that buttonReport_Click passes
            // to the reports.
            labelListening.Visible = true;
            textBoxFolderComment.Text = "Opportunistic";
            SiteAnalyzers.startOpportunistic = true;
            }

        private void buttonMeasure_Click (object sender, EventArgs e)
            {
            SiteAnalyzers.Log ("Starting to learn (button pressed)");
            // Shows the Learning label and sets the comment text that buttonReport_Click passes to
            // the reports.
            labelPolling.Visible = true;
            textBoxFolderComment.Text = "Learning";
            SiteAnalyzers.startToLearn = true;
            }

        private void buttonMeasure2_Click (object sender, EventArgs e)
            {
            SiteAnalyzers.Log ("Starting to measure (button pressed)");
            labelMeasuring.Visible = true;
            textBoxFolderComment.Text = "Measuring";
            // Sets the flag, then starts the shared measuring timer with pollInterval as its
            // period in milliseconds.
            SiteAnalyzers.startToMeasure = true;

            SiteAnalyzers.tmrMeasure.Interval = SiteAnalyzers.pollInterval;
            // Removing the handler before adding it keeps exactly one subscription after repeated
            // clicks; removing a handler that is not attached does nothing.
            SiteAnalyzers.tmrMeasure.Elapsed -= new System.Timers.ElapsedEventHandler (SiteAnalyzers.tmrMeasure_Elapsed);
            SiteAnalyzers.tmrMeasure.Elapsed += new System.Timers.ElapsedEventHandler (SiteAnalyzers.tmrMeasure_Elapsed);
            SiteAnalyzers.tmrMeasure.Start ();
            }

        private void backgroundWorkerPlaySounds_DoWork (object sender, DoWorkEventArgs e)
            {
            // Each cycle plays two exclamation sounds one second apart and then waits three
            // seconds, so a cancellation request takes effect within about four seconds.
            while (backgroundWorkerPlaySounds.CancellationPending == false)
                {
                SystemSounds.Exclamation.Play ();
                System.Threading.Thread.Sleep (1000);
                SystemSounds.Exclamation.Play ();
                System.Threading.Thread.Sleep (3000);
                }
            }

        private void buttonClearBroadcastStats_Click (object sender, EventArgs e)
            {
            try
                {
                // Clears every monitor's broadcast statistics and the site-wide statistics inside
                // one lock, so the timer never sees them half reset.
                lock (SiteAnalyzers.monitoredDeviceList)
                    {
                    foreach (var bnet in SiteAnalyzers.monitoredDeviceList)
                        {
                        bnet.ClearBroadcastStats ();
                        }
                    SiteAnalyzers.siteBroadcastStats.ClearStats ();
                    }
                }
            catch (Exception ex)
                {
                Reporters.Reports.MessagePanic ("m1000", ex);
                }

            }

        private void buttonExamineBBMDs_Click (object sender, EventArgs e)
            {
            try
                {
                labelBusy.Visible = true;

                // Sets startToDiscover so the Discover button reports "Already Started" until
                // DiscoveryComplete clears the flag.
                SiteAnalyzers.startToDiscover = true;

                // Starts BBMD discovery with the same callbacks and 500 ms minimum interval as
                // ordinary discovery.
                Discovery.StartBBMDDiscovery (SiteAnalyzers.ourBACnetManager, DiscoveryComplete, SiteAnalyzers.Callback_IDmessageReceived, null, true, Math.Max (SiteAnalyzers.discoveryInterval, 500), null);

                progressBar1.Value = 0;
                }
            catch (Exception ex)
                {
                Reporters.Reports.MessagePanic ("m1001", ex);
                }

            }

        private void buttonCreateBTL_Click (object sender, EventArgs e)
            {
            var reportPath = FileHandling.EstablishApplicationSubpath (SiteAnalyzers.reportDirectoryName);

            string path = FileHandling.EstablishApplicationSubpath ("Reports\\");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory (path);

            // Fills in the BTL status first, then writes the device library as JSON to "BACnet
            // Model Information.json" in the Reports folder.
            VendorDeviceControl.AutoPopulateBTLstatus ();
            var fullFileSpec = path + "BACnet Model Information.json";
            VendorDeviceControl.WriteKnowledgeBase (staticsForDeviceKnowledgebase.deviceLibrary, fullFileSpec);
            }

        private void buttonImportNpcap_Click (object sender, EventArgs e)
            {
            // The import flag is set before the window opens, and even when opening it fails.
            SiteAnalyzers.startImport = true;

            try
                {
                // A closed modeless form is disposed, so a new playback window is created only
                // when none exists or the last one was closed.
                if (pcap == null || pcap.IsDisposed)
                    {
                    // The new window receives the manager and SiteAnalyzers.ProcessIncoming as its
                    // packet handler.
                    pcap = new CapturePlayback (SiteAnalyzers.ourBACnetManager, SiteAnalyzers.ProcessIncoming);
                    }

                pcap.Show ();
                pcap.BringToFront ();


                }
            catch (Exception ex)
                {
                Reporters.Reports.MessagePanic ("m0166", ex);
                }

            }

        /// <summary>
        /// The completion callback for the MS/TP search; it sets the label through the GUIhelp
        /// helpers.
        /// </summary>
        void ScanComplete ()
            {
            GUIhelp.ctSetForeColor (labelMSTPscanBusy, Color.Blue);
            GUIhelp.ctSetControlText (labelMSTPscanBusy, "Done");
            }

        private void button1_Click (object sender, EventArgs e)
            {
            try
                {
                // Shows "Scanning" until ScanComplete changes the label to "Done".
                labelMSTPscanBusy.Text = "Scanning";
                labelMSTPscanBusy.ForeColor = Color.Green; ;

                CommonSiteAnalyzerUtilities.StartMSTPsearch (SiteAnalyzers.ourBACnetManager, ScanComplete);
                progressBar1.Value = 0;
                }
            catch (Exception ex)
                {
                Reporters.Reports.MessagePanic ("m1001", ex);
                }

            }
        }
    }
