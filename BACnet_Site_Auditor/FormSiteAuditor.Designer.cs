namespace BACnet_Site_Auditor
{
    partial class FormSiteAuditor
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea3 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend3 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series3 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormSiteAuditor));
            this.timerUpdateListView = new System.Windows.Forms.Timer(this.components);
            this.menuStripMainform = new System.Windows.Forms.MenuStrip();
            this.settingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripButtonShowConnections = new System.Windows.Forms.ToolStripButton();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.tabControlTools = new System.Windows.Forms.TabControl();
            this.tabPageNodeStat = new System.Windows.Forms.TabPage();
            this.tableLayoutPanel4 = new System.Windows.Forms.TableLayoutPanel();
            this.listViewDevices = new GUILibrary.ListViewNonFlicker();
            this.panel6 = new System.Windows.Forms.Panel();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.buttonStopAudit = new System.Windows.Forms.Button();
            this.tabPagePollStat = new System.Windows.Forms.TabPage();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanel3 = new System.Windows.Forms.TableLayoutPanel();
            this.chartHisto = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.label1 = new System.Windows.Forms.Label();
            this.listViewPollStat = new GUILibrary.ListViewNonFlicker();
            this.panel4 = new System.Windows.Forms.Panel();
            this.tabPageTools = new System.Windows.Forms.TabPage();
            this.labelMSTPscanBusy = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.buttonImportNpcap = new System.Windows.Forms.Button();
            this.labelSTlocal = new System.Windows.Forms.Label();
            this.labelSTUTC = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.buttonCreateBTL = new System.Windows.Forms.Button();
            this.buttonExamineBBMDs = new System.Windows.Forms.Button();
            this.buttonClearBroadcastStats = new System.Windows.Forms.Button();
            this.buttonMQTTtest = new System.Windows.Forms.Button();
            this.buttonHopcountProbe = new System.Windows.Forms.Button();
            this.buttonSimulateIAm = new System.Windows.Forms.Button();
            this.buttonTraceRoute = new System.Windows.Forms.Button();
            this.tabPageHome = new System.Windows.Forms.TabPage();
            this.userControlHome1 = new CommonSiteAnalyzers.UserControlHome();
            this.panel2 = new System.Windows.Forms.Panel();
            this.labelDeviceCount = new System.Windows.Forms.Label();
            this.labelMeasuring = new System.Windows.Forms.Label();
            this.buttonMeasure2 = new System.Windows.Forms.Button();
            this.textBoxFolderComment = new System.Windows.Forms.TextBox();
            this.labelListening = new System.Windows.Forms.Label();
            this.labelPolling = new System.Windows.Forms.Label();
            this.buttonLurk = new System.Windows.Forms.Button();
            this.buttonImportAnother = new System.Windows.Forms.Button();
            this.buttonFolder = new System.Windows.Forms.Button();
            this.labelBusy = new System.Windows.Forms.Label();
            this.buttonRemove = new System.Windows.Forms.Button();
            this.buttonMeasure = new System.Windows.Forms.Button();
            this.buttonLoadDeviceFile = new System.Windows.Forms.Button();
            this.buttonClear = new System.Windows.Forms.Button();
            this.buttonReport = new System.Windows.Forms.Button();
            this.buttonDiscover = new System.Windows.Forms.Button();
            this.buttonPause = new System.Windows.Forms.Button();
            this.buttonClose = new System.Windows.Forms.Button();
            this.buttonMinimize = new System.Windows.Forms.Button();
            this.saveFileDialogDataset = new System.Windows.Forms.SaveFileDialog();
            this.openFileDialogDataset = new System.Windows.Forms.OpenFileDialog();
            this.backgroundWorkerPlaySounds = new System.ComponentModel.BackgroundWorker();
            this.menuStripMainform.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.tabControlTools.SuspendLayout();
            this.tabPageNodeStat.SuspendLayout();
            this.tableLayoutPanel4.SuspendLayout();
            this.panel6.SuspendLayout();
            this.tabPagePollStat.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.tableLayoutPanel3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.chartHisto)).BeginInit();
            this.tabPageTools.SuspendLayout();
            this.tabPageHome.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // timerUpdateListView
            // 
            this.timerUpdateListView.Enabled = true;
            this.timerUpdateListView.Tick += new System.EventHandler(this.timerUpdateListView_Tick);
            // 
            // menuStripMainform
            // 
            this.menuStripMainform.ImageScalingSize = new System.Drawing.Size(40, 40);
            this.menuStripMainform.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.settingsToolStripMenuItem,
            this.toolStripButtonShowConnections});
            this.menuStripMainform.Location = new System.Drawing.Point(0, 0);
            this.menuStripMainform.Name = "menuStripMainform";
            this.menuStripMainform.Size = new System.Drawing.Size(1284, 66);
            this.menuStripMainform.TabIndex = 5;
            this.menuStripMainform.Text = "menuStrip1";
            // 
            // settingsToolStripMenuItem
            // 
            this.settingsToolStripMenuItem.Image = global::BACnet_Site_Auditor.Properties.Resources.settings;
            this.settingsToolStripMenuItem.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
            this.settingsToolStripMenuItem.Size = new System.Drawing.Size(61, 62);
            this.settingsToolStripMenuItem.Text = "Settings";
            this.settingsToolStripMenuItem.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.settingsToolStripMenuItem.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.settingsToolStripMenuItem.Click += new System.EventHandler(this.settingsToolStripMenuItem_Click);
            // 
            // toolStripButtonShowConnections
            // 
            this.toolStripButtonShowConnections.AutoToolTip = false;
            this.toolStripButtonShowConnections.Image = global::BACnet_Site_Auditor.Properties.Resources.connections;
            this.toolStripButtonShowConnections.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonShowConnections.Name = "toolStripButtonShowConnections";
            this.toolStripButtonShowConnections.Size = new System.Drawing.Size(78, 59);
            this.toolStripButtonShowConnections.Text = "Connections";
            this.toolStripButtonShowConnections.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.toolStripButtonShowConnections.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageAboveText;
            this.toolStripButtonShowConnections.Click += new System.EventHandler(this.toolStripButtonShowConnections_Click);
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.panel1, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.panel2, 0, 1);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 66);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 60F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(1284, 392);
            this.tableLayoutPanel1.TabIndex = 6;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.tabControlTools);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(3, 3);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(1278, 326);
            this.panel1.TabIndex = 0;
            // 
            // tabControlTools
            // 
            this.tabControlTools.Controls.Add(this.tabPageNodeStat);
            this.tabControlTools.Controls.Add(this.tabPagePollStat);
            this.tabControlTools.Controls.Add(this.tabPageTools);
            this.tabControlTools.Controls.Add(this.tabPageHome);
            this.tabControlTools.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlTools.Location = new System.Drawing.Point(0, 0);
            this.tabControlTools.Name = "tabControlTools";
            this.tabControlTools.SelectedIndex = 0;
            this.tabControlTools.Size = new System.Drawing.Size(1278, 326);
            this.tabControlTools.TabIndex = 11;
            // 
            // tabPageNodeStat
            // 
            this.tabPageNodeStat.Controls.Add(this.tableLayoutPanel4);
            this.tabPageNodeStat.Location = new System.Drawing.Point(4, 22);
            this.tabPageNodeStat.Name = "tabPageNodeStat";
            this.tabPageNodeStat.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageNodeStat.Size = new System.Drawing.Size(1270, 300);
            this.tabPageNodeStat.TabIndex = 1;
            this.tabPageNodeStat.Text = "Devices";
            this.tabPageNodeStat.UseVisualStyleBackColor = true;
            // 
            // tableLayoutPanel4
            // 
            this.tableLayoutPanel4.ColumnCount = 2;
            this.tableLayoutPanel4.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel4.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel4.Controls.Add(this.listViewDevices, 0, 0);
            this.tableLayoutPanel4.Controls.Add(this.panel6, 0, 1);
            this.tableLayoutPanel4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel4.Location = new System.Drawing.Point(3, 3);
            this.tableLayoutPanel4.Name = "tableLayoutPanel4";
            this.tableLayoutPanel4.RowCount = 2;
            this.tableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel4.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 45F));
            this.tableLayoutPanel4.Size = new System.Drawing.Size(1264, 294);
            this.tableLayoutPanel4.TabIndex = 0;
            // 
            // listViewDevices
            // 
            this.listViewDevices.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewDevices.FullRowSelect = true;
            this.listViewDevices.HideSelection = false;
            this.listViewDevices.Location = new System.Drawing.Point(3, 3);
            this.listViewDevices.Name = "listViewDevices";
            this.listViewDevices.ShowItemToolTips = true;
            this.listViewDevices.Size = new System.Drawing.Size(1238, 243);
            this.listViewDevices.TabIndex = 0;
            this.listViewDevices.UseCompatibleStateImageBehavior = false;
            this.listViewDevices.View = System.Windows.Forms.View.Details;
            this.listViewDevices.VirtualMode = true;
            // 
            // panel6
            // 
            this.panel6.Controls.Add(this.progressBar1);
            this.panel6.Controls.Add(this.buttonStopAudit);
            this.panel6.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel6.Location = new System.Drawing.Point(3, 252);
            this.panel6.Name = "panel6";
            this.panel6.Size = new System.Drawing.Size(1238, 39);
            this.panel6.TabIndex = 1;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(15, 9);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(233, 23);
            this.progressBar1.TabIndex = 13;
            // 
            // buttonStopAudit
            // 
            this.buttonStopAudit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonStopAudit.Location = new System.Drawing.Point(1079, 9);
            this.buttonStopAudit.Name = "buttonStopAudit";
            this.buttonStopAudit.Size = new System.Drawing.Size(109, 23);
            this.buttonStopAudit.TabIndex = 12;
            this.buttonStopAudit.Text = "Stop Node Stat";
            this.buttonStopAudit.UseVisualStyleBackColor = true;
            this.buttonStopAudit.Click += new System.EventHandler(this.buttonStopAudit_Click);
            // 
            // tabPagePollStat
            // 
            this.tabPagePollStat.Controls.Add(this.tableLayoutPanel2);
            this.tabPagePollStat.Location = new System.Drawing.Point(4, 22);
            this.tabPagePollStat.Name = "tabPagePollStat";
            this.tabPagePollStat.Padding = new System.Windows.Forms.Padding(3);
            this.tabPagePollStat.Size = new System.Drawing.Size(1270, 300);
            this.tabPagePollStat.TabIndex = 0;
            this.tabPagePollStat.Text = "Poll Stat";
            this.tabPagePollStat.UseVisualStyleBackColor = true;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 1;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Controls.Add(this.tableLayoutPanel3, 0, 1);
            this.tableLayoutPanel2.Controls.Add(this.listViewPollStat, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.panel4, 0, 2);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(3, 3);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 3;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 57F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(1264, 294);
            this.tableLayoutPanel2.TabIndex = 9;
            // 
            // tableLayoutPanel3
            // 
            this.tableLayoutPanel3.ColumnCount = 2;
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 71.02102F));
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 28.97898F));
            this.tableLayoutPanel3.Controls.Add(this.chartHisto, 0, 0);
            this.tableLayoutPanel3.Controls.Add(this.label1, 1, 0);
            this.tableLayoutPanel3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel3.Location = new System.Drawing.Point(3, 121);
            this.tableLayoutPanel3.Name = "tableLayoutPanel3";
            this.tableLayoutPanel3.RowCount = 1;
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel3.Size = new System.Drawing.Size(1258, 112);
            this.tableLayoutPanel3.TabIndex = 0;
            // 
            // chartHisto
            // 
            chartArea3.Name = "ChartArea1";
            this.chartHisto.ChartAreas.Add(chartArea3);
            this.chartHisto.Dock = System.Windows.Forms.DockStyle.Fill;
            legend3.Enabled = false;
            legend3.Name = "Legend1";
            this.chartHisto.Legends.Add(legend3);
            this.chartHisto.Location = new System.Drawing.Point(3, 3);
            this.chartHisto.Name = "chartHisto";
            series3.ChartArea = "ChartArea1";
            series3.Legend = "Legend1";
            series3.Name = "Default";
            this.chartHisto.Series.Add(series3);
            this.chartHisto.Size = new System.Drawing.Size(887, 106);
            this.chartHisto.TabIndex = 13;
            this.chartHisto.Text = "chart1";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(896, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(35, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "label1";
            // 
            // listViewPollStat
            // 
            this.listViewPollStat.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listViewPollStat.FullRowSelect = true;
            this.listViewPollStat.HideSelection = false;
            this.listViewPollStat.Location = new System.Drawing.Point(3, 3);
            this.listViewPollStat.Name = "listViewPollStat";
            this.listViewPollStat.ShowItemToolTips = true;
            this.listViewPollStat.Size = new System.Drawing.Size(1258, 112);
            this.listViewPollStat.TabIndex = 3;
            this.listViewPollStat.UseCompatibleStateImageBehavior = false;
            this.listViewPollStat.View = System.Windows.Forms.View.Details;
            this.listViewPollStat.VirtualMode = true;
            this.listViewPollStat.MouseClick += new System.Windows.Forms.MouseEventHandler(this.listViewDevices_MouseClick);
            // 
            // panel4
            // 
            this.panel4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel4.Location = new System.Drawing.Point(3, 239);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(1258, 52);
            this.panel4.TabIndex = 4;
            // 
            // tabPageTools
            // 
            this.tabPageTools.Controls.Add(this.labelMSTPscanBusy);
            this.tabPageTools.Controls.Add(this.button1);
            this.tabPageTools.Controls.Add(this.buttonImportNpcap);
            this.tabPageTools.Controls.Add(this.labelSTlocal);
            this.tabPageTools.Controls.Add(this.labelSTUTC);
            this.tabPageTools.Controls.Add(this.label3);
            this.tabPageTools.Controls.Add(this.label2);
            this.tabPageTools.Controls.Add(this.buttonCreateBTL);
            this.tabPageTools.Controls.Add(this.buttonExamineBBMDs);
            this.tabPageTools.Controls.Add(this.buttonClearBroadcastStats);
            this.tabPageTools.Controls.Add(this.buttonMQTTtest);
            this.tabPageTools.Controls.Add(this.buttonHopcountProbe);
            this.tabPageTools.Controls.Add(this.buttonSimulateIAm);
            this.tabPageTools.Controls.Add(this.buttonTraceRoute);
            this.tabPageTools.Location = new System.Drawing.Point(4, 22);
            this.tabPageTools.Name = "tabPageTools";
            this.tabPageTools.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageTools.Size = new System.Drawing.Size(1270, 300);
            this.tabPageTools.TabIndex = 2;
            this.tabPageTools.Text = "Tools";
            this.tabPageTools.UseVisualStyleBackColor = true;
            // 
            // labelMSTPscanBusy
            // 
            this.labelMSTPscanBusy.Location = new System.Drawing.Point(674, 46);
            this.labelMSTPscanBusy.Name = "labelMSTPscanBusy";
            this.labelMSTPscanBusy.Size = new System.Drawing.Size(100, 23);
            this.labelMSTPscanBusy.TabIndex = 13;
            this.labelMSTPscanBusy.Text = "Not Started";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(527, 41);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(141, 23);
            this.button1.TabIndex = 12;
            this.button1.Text = "Orphan MS/TP Devices";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // buttonImportNpcap
            // 
            this.buttonImportNpcap.Location = new System.Drawing.Point(354, 129);
            this.buttonImportNpcap.Name = "buttonImportNpcap";
            this.buttonImportNpcap.Size = new System.Drawing.Size(141, 23);
            this.buttonImportNpcap.TabIndex = 11;
            this.buttonImportNpcap.Text = "Import *.pcap file";
            this.buttonImportNpcap.UseVisualStyleBackColor = true;
            this.buttonImportNpcap.Click += new System.EventHandler(this.buttonImportNpcap_Click);
            // 
            // labelSTlocal
            // 
            this.labelSTlocal.AutoSize = true;
            this.labelSTlocal.Location = new System.Drawing.Point(135, 208);
            this.labelSTlocal.Name = "labelSTlocal";
            this.labelSTlocal.Size = new System.Drawing.Size(90, 13);
            this.labelSTlocal.TabIndex = 10;
            this.labelSTlocal.Text = "Start Time (Local)";
            // 
            // labelSTUTC
            // 
            this.labelSTUTC.AutoSize = true;
            this.labelSTUTC.Location = new System.Drawing.Point(135, 183);
            this.labelSTUTC.Name = "labelSTUTC";
            this.labelSTUTC.Size = new System.Drawing.Size(86, 13);
            this.labelSTUTC.TabIndex = 9;
            this.labelSTUTC.Text = "Start Time (UTC)";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(33, 208);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(90, 13);
            this.label3.TabIndex = 8;
            this.label3.Text = "Start Time (Local)";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(33, 183);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(86, 13);
            this.label2.TabIndex = 7;
            this.label2.Text = "Start Time (UTC)";
            // 
            // buttonCreateBTL
            // 
            this.buttonCreateBTL.Location = new System.Drawing.Point(354, 100);
            this.buttonCreateBTL.Name = "buttonCreateBTL";
            this.buttonCreateBTL.Size = new System.Drawing.Size(141, 23);
            this.buttonCreateBTL.TabIndex = 6;
            this.buttonCreateBTL.Text = "Create BTL list";
            this.buttonCreateBTL.UseVisualStyleBackColor = true;
            this.buttonCreateBTL.Click += new System.EventHandler(this.buttonCreateBTL_Click);
            // 
            // buttonExamineBBMDs
            // 
            this.buttonExamineBBMDs.Location = new System.Drawing.Point(354, 70);
            this.buttonExamineBBMDs.Name = "buttonExamineBBMDs";
            this.buttonExamineBBMDs.Size = new System.Drawing.Size(141, 23);
            this.buttonExamineBBMDs.TabIndex = 5;
            this.buttonExamineBBMDs.Text = "Examine BBMDs";
            this.buttonExamineBBMDs.UseVisualStyleBackColor = true;
            this.buttonExamineBBMDs.Click += new System.EventHandler(this.buttonExamineBBMDs_Click);
            // 
            // buttonClearBroadcastStats
            // 
            this.buttonClearBroadcastStats.Location = new System.Drawing.Point(354, 41);
            this.buttonClearBroadcastStats.Name = "buttonClearBroadcastStats";
            this.buttonClearBroadcastStats.Size = new System.Drawing.Size(141, 23);
            this.buttonClearBroadcastStats.TabIndex = 4;
            this.buttonClearBroadcastStats.Text = "Clear Broadcast Stats";
            this.buttonClearBroadcastStats.UseVisualStyleBackColor = true;
            this.buttonClearBroadcastStats.Click += new System.EventHandler(this.buttonClearBroadcastStats_Click);
            // 
            // buttonMQTTtest
            // 
            this.buttonMQTTtest.Location = new System.Drawing.Point(33, 129);
            this.buttonMQTTtest.Name = "buttonMQTTtest";
            this.buttonMQTTtest.Size = new System.Drawing.Size(141, 23);
            this.buttonMQTTtest.TabIndex = 3;
            this.buttonMQTTtest.Text = "MQTT Test";
            this.buttonMQTTtest.UseVisualStyleBackColor = true;
            // 
            // buttonHopcountProbe
            // 
            this.buttonHopcountProbe.Location = new System.Drawing.Point(33, 100);
            this.buttonHopcountProbe.Name = "buttonHopcountProbe";
            this.buttonHopcountProbe.Size = new System.Drawing.Size(141, 23);
            this.buttonHopcountProbe.TabIndex = 2;
            this.buttonHopcountProbe.Text = "Hopcount Probe";
            this.buttonHopcountProbe.UseVisualStyleBackColor = true;
            this.buttonHopcountProbe.Click += new System.EventHandler(this.buttonHopcountProbe_Click);
            // 
            // buttonSimulateIAm
            // 
            this.buttonSimulateIAm.Location = new System.Drawing.Point(33, 71);
            this.buttonSimulateIAm.Name = "buttonSimulateIAm";
            this.buttonSimulateIAm.Size = new System.Drawing.Size(141, 23);
            this.buttonSimulateIAm.TabIndex = 1;
            this.buttonSimulateIAm.Text = "Simulate Incoming I-Am";
            this.buttonSimulateIAm.UseVisualStyleBackColor = true;
            this.buttonSimulateIAm.Click += new System.EventHandler(this.buttonSimulateIAm_Click);
            // 
            // buttonTraceRoute
            // 
            this.buttonTraceRoute.Location = new System.Drawing.Point(33, 41);
            this.buttonTraceRoute.Name = "buttonTraceRoute";
            this.buttonTraceRoute.Size = new System.Drawing.Size(141, 23);
            this.buttonTraceRoute.TabIndex = 0;
            this.buttonTraceRoute.Text = "TraceRoute";
            this.buttonTraceRoute.UseVisualStyleBackColor = true;
            this.buttonTraceRoute.Click += new System.EventHandler(this.buttonTraceRoute_Click);
            // 
            // tabPageHome
            // 
            this.tabPageHome.Controls.Add(this.userControlHome1);
            this.tabPageHome.Location = new System.Drawing.Point(4, 22);
            this.tabPageHome.Name = "tabPageHome";
            this.tabPageHome.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageHome.Size = new System.Drawing.Size(1270, 300);
            this.tabPageHome.TabIndex = 3;
            this.tabPageHome.Text = "Home";
            this.tabPageHome.UseVisualStyleBackColor = true;
            // 
            // userControlHome1
            // 
            this.userControlHome1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.userControlHome1.Location = new System.Drawing.Point(3, 3);
            this.userControlHome1.Name = "userControlHome1";
            this.userControlHome1.Size = new System.Drawing.Size(1264, 294);
            this.userControlHome1.TabIndex = 0;
            // 
            // panel2
            // 
            this.panel2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel2.Controls.Add(this.labelDeviceCount);
            this.panel2.Controls.Add(this.labelMeasuring);
            this.panel2.Controls.Add(this.buttonMeasure2);
            this.panel2.Controls.Add(this.textBoxFolderComment);
            this.panel2.Controls.Add(this.labelListening);
            this.panel2.Controls.Add(this.labelPolling);
            this.panel2.Controls.Add(this.buttonLurk);
            this.panel2.Controls.Add(this.buttonImportAnother);
            this.panel2.Controls.Add(this.buttonFolder);
            this.panel2.Controls.Add(this.labelBusy);
            this.panel2.Controls.Add(this.buttonRemove);
            this.panel2.Controls.Add(this.buttonMeasure);
            this.panel2.Controls.Add(this.buttonLoadDeviceFile);
            this.panel2.Controls.Add(this.buttonClear);
            this.panel2.Controls.Add(this.buttonReport);
            this.panel2.Controls.Add(this.buttonDiscover);
            this.panel2.Controls.Add(this.buttonPause);
            this.panel2.Controls.Add(this.buttonClose);
            this.panel2.Controls.Add(this.buttonMinimize);
            this.panel2.Location = new System.Drawing.Point(3, 335);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(1278, 54);
            this.panel2.TabIndex = 1;
            // 
            // labelDeviceCount
            // 
            this.labelDeviceCount.AutoSize = true;
            this.labelDeviceCount.Location = new System.Drawing.Point(13, 6);
            this.labelDeviceCount.Name = "labelDeviceCount";
            this.labelDeviceCount.Size = new System.Drawing.Size(69, 13);
            this.labelDeviceCount.TabIndex = 27;
            this.labelDeviceCount.Text = "DeviceCount";
            // 
            // labelMeasuring
            // 
            this.labelMeasuring.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelMeasuring.AutoSize = true;
            this.labelMeasuring.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelMeasuring.ForeColor = System.Drawing.Color.ForestGreen;
            this.labelMeasuring.Location = new System.Drawing.Point(561, 6);
            this.labelMeasuring.Name = "labelMeasuring";
            this.labelMeasuring.Size = new System.Drawing.Size(65, 13);
            this.labelMeasuring.TabIndex = 26;
            this.labelMeasuring.Text = "Measuring";
            this.labelMeasuring.Visible = false;
            // 
            // buttonMeasure2
            // 
            this.buttonMeasure2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonMeasure2.AutoSize = true;
            this.buttonMeasure2.Location = new System.Drawing.Point(564, 22);
            this.buttonMeasure2.Name = "buttonMeasure2";
            this.buttonMeasure2.Size = new System.Drawing.Size(70, 23);
            this.buttonMeasure2.TabIndex = 25;
            this.buttonMeasure2.Text = "Measure";
            this.buttonMeasure2.UseVisualStyleBackColor = true;
            this.buttonMeasure2.Click += new System.EventHandler(this.buttonMeasure2_Click);
            // 
            // textBoxFolderComment
            // 
            this.textBoxFolderComment.Location = new System.Drawing.Point(789, 1);
            this.textBoxFolderComment.Name = "textBoxFolderComment";
            this.textBoxFolderComment.Size = new System.Drawing.Size(146, 20);
            this.textBoxFolderComment.TabIndex = 24;
            // 
            // labelListening
            // 
            this.labelListening.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelListening.AutoSize = true;
            this.labelListening.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelListening.ForeColor = System.Drawing.Color.ForestGreen;
            this.labelListening.Location = new System.Drawing.Point(655, 6);
            this.labelListening.Name = "labelListening";
            this.labelListening.Size = new System.Drawing.Size(58, 13);
            this.labelListening.TabIndex = 23;
            this.labelListening.Text = "Listening";
            this.labelListening.Visible = false;
            // 
            // labelPolling
            // 
            this.labelPolling.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelPolling.AutoSize = true;
            this.labelPolling.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelPolling.ForeColor = System.Drawing.Color.ForestGreen;
            this.labelPolling.Location = new System.Drawing.Point(490, 6);
            this.labelPolling.Name = "labelPolling";
            this.labelPolling.Size = new System.Drawing.Size(56, 13);
            this.labelPolling.TabIndex = 22;
            this.labelPolling.Text = "Learning";
            this.labelPolling.Visible = false;
            // 
            // buttonLurk
            // 
            this.buttonLurk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonLurk.Location = new System.Drawing.Point(650, 22);
            this.buttonLurk.Name = "buttonLurk";
            this.buttonLurk.Size = new System.Drawing.Size(87, 23);
            this.buttonLurk.TabIndex = 21;
            this.buttonLurk.Text = "Opportunistic";
            this.buttonLurk.UseVisualStyleBackColor = true;
            this.buttonLurk.Click += new System.EventHandler(this.buttonLurk_Click);
            // 
            // buttonImportAnother
            // 
            this.buttonImportAnother.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonImportAnother.Location = new System.Drawing.Point(314, 22);
            this.buttonImportAnother.Name = "buttonImportAnother";
            this.buttonImportAnother.Size = new System.Drawing.Size(92, 23);
            this.buttonImportAnother.TabIndex = 20;
            this.buttonImportAnother.Text = "Import File";
            this.buttonImportAnother.UseVisualStyleBackColor = true;
            this.buttonImportAnother.Click += new System.EventHandler(this.buttonImportAnother_Click);
            // 
            // buttonFolder
            // 
            this.buttonFolder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonFolder.Location = new System.Drawing.Point(864, 22);
            this.buttonFolder.Name = "buttonFolder";
            this.buttonFolder.Size = new System.Drawing.Size(70, 23);
            this.buttonFolder.TabIndex = 19;
            this.buttonFolder.Text = "Folder";
            this.buttonFolder.UseVisualStyleBackColor = true;
            this.buttonFolder.Click += new System.EventHandler(this.buttonFolder_Click);
            // 
            // labelBusy
            // 
            this.labelBusy.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelBusy.AutoSize = true;
            this.labelBusy.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelBusy.ForeColor = System.Drawing.Color.Tomato;
            this.labelBusy.Location = new System.Drawing.Point(417, 6);
            this.labelBusy.Name = "labelBusy";
            this.labelBusy.Size = new System.Drawing.Size(34, 13);
            this.labelBusy.TabIndex = 18;
            this.labelBusy.Text = "Busy";
            this.labelBusy.Visible = false;
            // 
            // buttonRemove
            // 
            this.buttonRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonRemove.Location = new System.Drawing.Point(88, 22);
            this.buttonRemove.Name = "buttonRemove";
            this.buttonRemove.Size = new System.Drawing.Size(70, 23);
            this.buttonRemove.TabIndex = 17;
            this.buttonRemove.Text = "Clear List";
            this.buttonRemove.UseVisualStyleBackColor = true;
            this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
            // 
            // buttonMeasure
            // 
            this.buttonMeasure.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonMeasure.Location = new System.Drawing.Point(488, 22);
            this.buttonMeasure.Name = "buttonMeasure";
            this.buttonMeasure.Size = new System.Drawing.Size(70, 23);
            this.buttonMeasure.TabIndex = 16;
            this.buttonMeasure.Text = "Learn";
            this.buttonMeasure.UseVisualStyleBackColor = true;
            this.buttonMeasure.Click += new System.EventHandler(this.buttonMeasure_Click);
            // 
            // buttonLoadDeviceFile
            // 
            this.buttonLoadDeviceFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonLoadDeviceFile.Location = new System.Drawing.Point(175, 22);
            this.buttonLoadDeviceFile.Name = "buttonLoadDeviceFile";
            this.buttonLoadDeviceFile.Size = new System.Drawing.Size(133, 23);
            this.buttonLoadDeviceFile.TabIndex = 15;
            this.buttonLoadDeviceFile.Text = "Import Default Site File";
            this.buttonLoadDeviceFile.UseVisualStyleBackColor = true;
            this.buttonLoadDeviceFile.Click += new System.EventHandler(this.buttonLoadDeviceFile_Click);
            // 
            // buttonClear
            // 
            this.buttonClear.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonClear.Location = new System.Drawing.Point(12, 22);
            this.buttonClear.Name = "buttonClear";
            this.buttonClear.Size = new System.Drawing.Size(70, 23);
            this.buttonClear.TabIndex = 14;
            this.buttonClear.Text = "Reset Stats";
            this.buttonClear.UseVisualStyleBackColor = true;
            this.buttonClear.Click += new System.EventHandler(this.buttonClear_Click);
            // 
            // buttonReport
            // 
            this.buttonReport.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonReport.Location = new System.Drawing.Point(788, 22);
            this.buttonReport.Name = "buttonReport";
            this.buttonReport.Size = new System.Drawing.Size(70, 23);
            this.buttonReport.TabIndex = 13;
            this.buttonReport.Text = "Report";
            this.buttonReport.UseVisualStyleBackColor = true;
            this.buttonReport.Click += new System.EventHandler(this.buttonReport_Click);
            // 
            // buttonDiscover
            // 
            this.buttonDiscover.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonDiscover.Location = new System.Drawing.Point(416, 22);
            this.buttonDiscover.Name = "buttonDiscover";
            this.buttonDiscover.Size = new System.Drawing.Size(70, 23);
            this.buttonDiscover.TabIndex = 12;
            this.buttonDiscover.Text = "Discover";
            this.buttonDiscover.UseVisualStyleBackColor = true;
            this.buttonDiscover.Click += new System.EventHandler(this.buttonDiscover_Click);
            // 
            // buttonPause
            // 
            this.buttonPause.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonPause.Location = new System.Drawing.Point(1028, 22);
            this.buttonPause.Name = "buttonPause";
            this.buttonPause.Size = new System.Drawing.Size(75, 23);
            this.buttonPause.TabIndex = 11;
            this.buttonPause.Text = "Pause";
            this.buttonPause.UseVisualStyleBackColor = true;
            this.buttonPause.Click += new System.EventHandler(this.buttonPause_Click);
            // 
            // buttonClose
            // 
            this.buttonClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonClose.Location = new System.Drawing.Point(1109, 22);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(75, 23);
            this.buttonClose.TabIndex = 9;
            this.buttonClose.Text = "Exit";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // buttonMinimize
            // 
            this.buttonMinimize.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonMinimize.Location = new System.Drawing.Point(1190, 22);
            this.buttonMinimize.Name = "buttonMinimize";
            this.buttonMinimize.Size = new System.Drawing.Size(75, 23);
            this.buttonMinimize.TabIndex = 8;
            this.buttonMinimize.Text = "Minimize";
            this.buttonMinimize.UseVisualStyleBackColor = true;
            this.buttonMinimize.Click += new System.EventHandler(this.buttonMinimize_Click);
            // 
            // openFileDialogDataset
            // 
            this.openFileDialogDataset.FileName = "openFileDialogDataSet";
            // 
            // backgroundWorkerPlaySounds
            // 
            this.backgroundWorkerPlaySounds.WorkerSupportsCancellation = true;
            this.backgroundWorkerPlaySounds.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerPlaySounds_DoWork);
            // 
            // FormSiteAuditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1284, 458);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.menuStripMainform);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStripMainform;
            this.Margin = new System.Windows.Forms.Padding(8, 7, 8, 7);
            this.MinimumSize = new System.Drawing.Size(1300, 400);
            this.Name = "FormSiteAuditor";
            this.Text = "BACnet Site Auditor";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormSiteMonitor_FormClosing);
            this.Load += new System.EventHandler(this.FormSiteMonitor_Load);
            this.Shown += new System.EventHandler(this.FormSiteMonitor_Shown);
            this.Resize += new System.EventHandler(this.FormSiteMonitor_Resize);
            this.menuStripMainform.ResumeLayout(false);
            this.menuStripMainform.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.tabControlTools.ResumeLayout(false);
            this.tabPageNodeStat.ResumeLayout(false);
            this.tableLayoutPanel4.ResumeLayout(false);
            this.panel6.ResumeLayout(false);
            this.tabPagePollStat.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel3.ResumeLayout(false);
            this.tableLayoutPanel3.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.chartHisto)).EndInit();
            this.tabPageTools.ResumeLayout(false);
            this.tabPageTools.PerformLayout();
            this.tabPageHome.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Timer timerUpdateListView;
        private System.Windows.Forms.MenuStrip menuStripMainform;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.TabControl tabControlTools;
        private System.Windows.Forms.TabPage tabPagePollStat;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel3;
        private System.Windows.Forms.ToolStripButton toolStripButtonShowConnections;
        private GUILibrary.ListViewNonFlicker listViewPollStat;
        private System.Windows.Forms.Panel panel4;
        private System.Windows.Forms.Button buttonPause;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.Button buttonMinimize;
        private System.Windows.Forms.TabPage tabPageNodeStat;
        private System.Windows.Forms.TabPage tabPageTools;
        private System.Windows.Forms.Panel panel6;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel4;
        private GUILibrary.ListViewNonFlicker listViewDevices;
        private System.Windows.Forms.DataVisualization.Charting.Chart chartHisto;
        private System.Windows.Forms.Label labelBusy;
        private System.Windows.Forms.Button buttonFolder;
        private System.Windows.Forms.Button buttonTraceRoute;
        private System.Windows.Forms.Button buttonImportAnother;
        private System.Windows.Forms.Button buttonSimulateIAm;
        private System.Windows.Forms.Button buttonHopcountProbe;
        private System.Windows.Forms.Button buttonLurk;
        private System.Windows.Forms.TextBox textBoxFolderComment;
        private System.Windows.Forms.Label labelMeasuring;
        private System.Windows.Forms.Button buttonMeasure2;
        private System.Windows.Forms.Button buttonClearBroadcastStats;
        private System.Windows.Forms.Label labelDeviceCount;
        private System.Windows.Forms.Button buttonExamineBBMDs;
        private System.Windows.Forms.SaveFileDialog saveFileDialogDataset;
        private System.Windows.Forms.OpenFileDialog openFileDialogDataset;
        private System.Windows.Forms.ToolStripMenuItem settingsToolStripMenuItem;
        private System.Windows.Forms.Button buttonStopAudit;
        private System.Windows.Forms.TabPage tabPageHome;
        private CommonSiteAnalyzers.UserControlHome userControlHome1;
        private System.Windows.Forms.Button buttonCreateBTL;
        private System.Windows.Forms.Label labelSTlocal;
        private System.Windows.Forms.Label labelSTUTC;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button buttonImportNpcap;
        private System.ComponentModel.BackgroundWorker backgroundWorkerPlaySounds;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button buttonDiscover;
        private System.Windows.Forms.Button buttonReport;
        private System.Windows.Forms.Button buttonClear;
        private System.Windows.Forms.Button buttonLoadDeviceFile;
        private System.Windows.Forms.Button buttonMeasure;
        private System.Windows.Forms.Button buttonRemove;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label labelPolling;
        private System.Windows.Forms.Label labelListening;
        private System.Windows.Forms.Label labelMSTPscanBusy;
        int timerCount = 10;
        private System.Windows.Forms.Label label1;
        double vertScale = 1.0d;
        private System.Windows.Forms.Button buttonMQTTtest;
    }
}
