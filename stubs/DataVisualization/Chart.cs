// Stand-in for the .NET Framework's chart control (System.Windows.Forms.DataVisualization), because Mono's throws
// NotImplementedException on ChartAreas.Add / Series.Add. It keeps the points and draws them plainly: the titles as
// text, then each enabled series as columns (Column), pie slices (Pie, Doughnut) or a line (any other type).
using System.ComponentModel;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class Chart : Control, ISupportInitialize
    {
        private static readonly Color[] palette =
        {
            Color.FromArgb(65, 140, 240), Color.FromArgb(252, 180, 65), Color.FromArgb(224, 64, 10),
            Color.FromArgb(5, 100, 146), Color.FromArgb(191, 191, 191), Color.FromArgb(26, 59, 105)
        };

        public Chart()
        {
            ChartAreas = new ChartAreaCollection { chart = this };
            Series = new SeriesCollection { chart = this };
            Legends = new LegendCollection { chart = this };
            Titles = new TitleCollection { chart = this };
            BackColor = Color.White;
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        public ChartAreaCollection ChartAreas { get; }

        public SeriesCollection Series { get; }

        public LegendCollection Legends { get; }

        public TitleCollection Titles { get; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            RectangleF area = new RectangleF(4, 4, Width - 8, Height - 8);

            // Legends added to the chart are never drawn here, unlike the framework's chart, which
            // draws each legend it holds.
            foreach (Title title in Titles)
            {
                Font font = title.Font ?? Font;
                SizeF size = g.MeasureString(title.Text ?? "", font, (int)Math.Max(1, area.Width));
                g.DrawString(title.Text ?? "", font, Brushes.Black, new RectangleF(area.X + (area.Width - size.Width) / 2, area.Y, size.Width + 1, size.Height));
                area.Y += size.Height;
                area.Height -= size.Height;
            }

            // All series are drawn into the same rectangle, one over another, even when they name
            // different chart areas, whereas the framework's chart gives each ChartArea its own
            // part of the control.
            foreach (Series series in Series)
            {
                if (!series.Enabled || series.Points.Count == 0 || area.Width < 10 || area.Height < 10)
                {
                    continue;
                }
                if (series.ChartType == SeriesChartType.Pie || series.ChartType == SeriesChartType.Doughnut)
                {
                    DrawPie(g, series, area);
                }
                else
                {
                    ChartArea chartArea = ChartAreas.FindByName(series.ChartArea) ?? (ChartAreas.Count > 0 ? ChartAreas[0] : null);
                    DrawXY(g, series, chartArea != null ? chartArea.AxisY : new Axis(), area);
                }
            }
        }

        private void DrawPie(Graphics g, Series series, RectangleF area)
        {
            double total = 0;
            foreach (DataPoint point in series.Points)
            {
                total += Math.Abs(point.YValues[0]);
            }
            float diameter = Math.Min(area.Width, area.Height);
            RectangleF circle = new RectangleF(area.X + (area.Width - diameter) / 2, area.Y + (area.Height - diameter) / 2, diameter, diameter);
            float angle = -90;
            for (int i = 0; i < series.Points.Count && total > 0; i++)
            {
                DataPoint point = series.Points[i];
                float sweep = (float)(360 * Math.Abs(point.YValues[0]) / total);
                using (Brush brush = new SolidBrush(point.Color.IsEmpty ? palette[i % palette.Length] : point.Color))
                {
                    g.FillPie(brush, circle.X, circle.Y, circle.Width, circle.Height, angle, sweep);
                }
                angle += sweep;
            }
            if (series.ChartType == SeriesChartType.Doughnut)
            {
                circle.Inflate(-diameter / 4, -diameter / 4);
                using (Brush brush = new SolidBrush(BackColor))
                {
                    g.FillEllipse(brush, circle);
                }
            }
        }

        private void DrawXY(Graphics g, Series series, Axis axis, RectangleF area)
        {
            double top = axis.Maximum;
            if (double.IsNaN(top))
            {
                top = 0;
                foreach (DataPoint point in series.Points)
                {
                    top = Math.Max(top, point.YValues[0]);
                }
            }
            double bottom = axis.IsLogarithmic ? 1 : 0;
            if (top <= bottom)
            {
                top = bottom + 1;
            }

            // Room for the Y labels on the left and the X labels below.
            string topLabel = top.ToString("g4");
            float labelWidth = Math.Max(g.MeasureString(topLabel, Font).Width, g.MeasureString(bottom.ToString("g4"), Font).Width);
            float labelHeight = Font.Height;
            RectangleF plot = new RectangleF(area.X + labelWidth + 2, area.Y + labelHeight / 2, area.Width - labelWidth - 8, area.Height - labelHeight * 1.5f - 2);
            if (plot.Width < 4 || plot.Height < 4)
            {
                return;
            }
            // Only the two axis lines and the top and bottom Y values are drawn, without the grid
            // lines and interval labels the framework's chart draws.
            g.DrawLine(Pens.Gray, plot.Left, plot.Top, plot.Left, plot.Bottom);
            g.DrawLine(Pens.Gray, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
            g.DrawString(topLabel, Font, Brushes.Black, area.X, plot.Top - labelHeight / 2);
            g.DrawString(bottom.ToString("g4"), Font, Brushes.Black, area.X, plot.Bottom - labelHeight / 2);

            int count = series.Points.Count;
            float slot = plot.Width / count;
            Color seriesColor = series.Color.IsEmpty ? palette[0] : series.Color;
            PointF[] line = new PointF[count];
            for (int i = 0; i < count; i++)
            {
                DataPoint point = series.Points[i];
                float y = ToPixel(point.YValues[0], bottom, top, axis.IsLogarithmic, plot);
                float x = plot.Left + slot * i + slot / 2;
                line[i] = new PointF(x, y);
                if (series.ChartType == SeriesChartType.Column)
                {
                    float width = Math.Max(1, slot * 0.8f);
                    using (Brush brush = new SolidBrush(point.Color.IsEmpty ? seriesColor : point.Color))
                    {
                        g.FillRectangle(brush, x - width / 2, y, width, plot.Bottom - y);
                    }
                }
            }
            if (series.ChartType != SeriesChartType.Column && count > 1)
            {
                using (Pen pen = new Pen(seriesColor, 2))
                {
                    g.DrawLines(pen, line);
                }
            }

            // The first and the last X labels.
            string first = XLabel(series.Points[0], 0);
            string last = XLabel(series.Points[count - 1], count - 1);
            g.DrawString(first, Font, Brushes.Black, plot.Left, plot.Bottom + 1);
            if (count > 1)
            {
                g.DrawString(last, Font, Brushes.Black, plot.Right - g.MeasureString(last, Font).Width, plot.Bottom + 1);
            }
        }

        private static float ToPixel(double value, double bottom, double top, bool logarithmic, RectangleF plot)
        {
            value = Math.Max(bottom, Math.Min(top, value));
            double fraction = logarithmic
                ? (Math.Log10(value) - Math.Log10(bottom)) / (Math.Log10(top) - Math.Log10(bottom))
                : (value - bottom) / (top - bottom);
            return plot.Bottom - (float)(fraction * plot.Height);
        }

        private static string XLabel(DataPoint point, int index)
        {
            if (point.axisLabel != null)
            {
                return point.axisLabel;
            }
            return point.XValue != 0 ? point.XValue.ToString("g4") : (index + 1).ToString();
        }
    }
}
