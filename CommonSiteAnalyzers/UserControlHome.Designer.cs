namespace CommonSiteAnalyzers
{
    partial class UserControlHome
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

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea1 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend1 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series1 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea2 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Series series2 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea3 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Series series3 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea4 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Series series4 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea5 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Series series5 = new System.Windows.Forms.DataVisualization.Charting.Series();
            this.tableLayoutPanelHome = new System.Windows.Forms.TableLayoutPanel();
            this.chartNetHealth = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.chartDeviceErrors = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.chartDeviceLatencies = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.chartNetworkErrors = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.chartNetworkLatencies = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.listViewErrors = new System.Windows.Forms.ListView();
            this.columnHeaderNumber = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderDevice = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderError = new System.Windows.Forms.ColumnHeader();
            this.tableLayoutPanelHome.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.chartNetHealth)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chartDeviceErrors)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chartDeviceLatencies)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chartNetworkErrors)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chartNetworkLatencies)).BeginInit();
            this.SuspendLayout();
            // 
            // tableLayoutPanelHome
            // 
            this.tableLayoutPanelHome.ColumnCount = 4;
            this.tableLayoutPanelHome.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tableLayoutPanelHome.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanelHome.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tableLayoutPanelHome.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
            this.tableLayoutPanelHome.Controls.Add(this.chartNetHealth, 0, 0);
            this.tableLayoutPanelHome.Controls.Add(this.chartDeviceErrors, 1, 0);
            this.tableLayoutPanelHome.Controls.Add(this.chartDeviceLatencies, 1, 1);
            this.tableLayoutPanelHome.Controls.Add(this.chartNetworkErrors, 2, 0);
            this.tableLayoutPanelHome.Controls.Add(this.chartNetworkLatencies, 2, 1);
            this.tableLayoutPanelHome.Controls.Add(this.listViewErrors, 3, 0);
            this.tableLayoutPanelHome.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelHome.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanelHome.Name = "tableLayoutPanelHome";
            this.tableLayoutPanelHome.RowCount = 2;
            this.tableLayoutPanelHome.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanelHome.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanelHome.Size = new System.Drawing.Size(1264, 294);
            this.tableLayoutPanelHome.TabIndex = 0;
            // 
            // chartNetHealth
            // 
            chartArea1.Name = "ChartArea1";
            this.chartNetHealth.ChartAreas.Add(chartArea1);
            this.chartNetHealth.Dock = System.Windows.Forms.DockStyle.Fill;
            legend1.Name = "Legend1";
            this.chartNetHealth.Legends.Add(legend1);
            this.chartNetHealth.Location = new System.Drawing.Point(3, 3);
            this.chartNetHealth.Name = "chartNetHealth";
            series1.ChartArea = "ChartArea1";
            series1.Legend = "Legend1";
            series1.Name = "Series1";
            this.chartNetHealth.Series.Add(series1);
            this.tableLayoutPanelHome.SetRowSpan(this.chartNetHealth, 2);
            this.chartNetHealth.Size = new System.Drawing.Size(246, 288);
            this.chartNetHealth.TabIndex = 1;
            this.chartNetHealth.Text = "chartNetHealth";
            // 
            // chartDeviceErrors
            // 
            chartArea2.Name = "ChartArea1";
            this.chartDeviceErrors.ChartAreas.Add(chartArea2);
            this.chartDeviceErrors.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chartDeviceErrors.Location = new System.Drawing.Point(255, 3);
            this.chartDeviceErrors.Name = "chartDeviceErrors";
            series2.ChartArea = "ChartArea1";
            series2.Name = "Series1";
            this.chartDeviceErrors.Series.Add(series2);
            this.chartDeviceErrors.Size = new System.Drawing.Size(310, 141);
            this.chartDeviceErrors.TabIndex = 2;
            this.chartDeviceErrors.Text = "chartDeviceErrors";
            // 
            // chartDeviceLatencies
            // 
            chartArea3.Name = "ChartArea1";
            this.chartDeviceLatencies.ChartAreas.Add(chartArea3);
            this.chartDeviceLatencies.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chartDeviceLatencies.Location = new System.Drawing.Point(255, 150);
            this.chartDeviceLatencies.Name = "chartDeviceLatencies";
            series3.ChartArea = "ChartArea1";
            series3.Name = "Series1";
            this.chartDeviceLatencies.Series.Add(series3);
            this.chartDeviceLatencies.Size = new System.Drawing.Size(310, 141);
            this.chartDeviceLatencies.TabIndex = 3;
            this.chartDeviceLatencies.Text = "chartDeviceLatencies";
            // 
            // chartNetworkErrors
            // 
            chartArea4.Name = "ChartArea1";
            this.chartNetworkErrors.ChartAreas.Add(chartArea4);
            this.chartNetworkErrors.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chartNetworkErrors.Location = new System.Drawing.Point(571, 3);
            this.chartNetworkErrors.Name = "chartNetworkErrors";
            series4.ChartArea = "ChartArea1";
            series4.Name = "Series1";
            this.chartNetworkErrors.Series.Add(series4);
            this.chartNetworkErrors.Size = new System.Drawing.Size(310, 141);
            this.chartNetworkErrors.TabIndex = 4;
            this.chartNetworkErrors.Text = "chartNetworkErrors";
            // 
            // chartNetworkLatencies
            // 
            chartArea5.Name = "ChartArea1";
            this.chartNetworkLatencies.ChartAreas.Add(chartArea5);
            this.chartNetworkLatencies.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chartNetworkLatencies.Location = new System.Drawing.Point(571, 150);
            this.chartNetworkLatencies.Name = "chartNetworkLatencies";
            series5.ChartArea = "ChartArea1";
            series5.Name = "Series1";
            this.chartNetworkLatencies.Series.Add(series5);
            this.chartNetworkLatencies.Size = new System.Drawing.Size(310, 141);
            this.chartNetworkLatencies.TabIndex = 5;
            this.chartNetworkLatencies.Text = "chartNetworkLatencies";
            // 
            // listViewErrors
            // 
            this.listViewErrors.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderNumber,
            this.columnHeaderDevice,
            this.columnHeaderError});
            this.listViewErrors.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewErrors.FullRowSelect = true;
            this.listViewErrors.HideSelection = false;
            this.listViewErrors.Location = new System.Drawing.Point(887, 3);
            this.listViewErrors.Name = "listViewErrors";
            this.tableLayoutPanelHome.SetRowSpan(this.listViewErrors, 2);
            this.listViewErrors.Size = new System.Drawing.Size(374, 288);
            this.listViewErrors.TabIndex = 6;
            this.listViewErrors.UseCompatibleStateImageBehavior = false;
            this.listViewErrors.View = System.Windows.Forms.View.Details;
            this.listViewErrors.VirtualMode = true;
            this.listViewErrors.RetrieveVirtualItem += new System.Windows.Forms.RetrieveVirtualItemEventHandler(this.listViewErrors_RetrieveVirtualItem);
            // 
            // columnHeaderNumber
            // 
            this.columnHeaderNumber.Text = "#";
            this.columnHeaderNumber.Width = 40;
            // 
            // columnHeaderDevice
            // 
            this.columnHeaderDevice.Text = "Device";
            this.columnHeaderDevice.Width = 120;
            // 
            // columnHeaderError
            // 
            this.columnHeaderError.Text = "Error";
            this.columnHeaderError.Width = 200;
            // 
            // UserControlHome
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanelHome);
            this.Name = "UserControlHome";
            this.Size = new System.Drawing.Size(1264, 294);
            this.tableLayoutPanelHome.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.chartNetHealth)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chartDeviceErrors)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chartDeviceLatencies)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chartNetworkErrors)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chartNetworkLatencies)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel tableLayoutPanelHome;
        public System.Windows.Forms.DataVisualization.Charting.Chart chartNetHealth;
        public System.Windows.Forms.DataVisualization.Charting.Chart chartDeviceErrors;
        public System.Windows.Forms.DataVisualization.Charting.Chart chartDeviceLatencies;
        public System.Windows.Forms.DataVisualization.Charting.Chart chartNetworkErrors;
        public System.Windows.Forms.DataVisualization.Charting.Chart chartNetworkLatencies;
        public System.Windows.Forms.ListView listViewErrors;
        private System.Windows.Forms.ColumnHeader columnHeaderNumber;
        private System.Windows.Forms.ColumnHeader columnHeaderDevice;
        private System.Windows.Forms.ColumnHeader columnHeaderError;
    }
}
