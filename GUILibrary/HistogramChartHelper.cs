using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;

namespace GUILibrary
{
    /// <summary>
    /// Turns the Y values of one chart series into a histogram in another series of the same chart.
    /// Modelled on the MS Chart samples' utility of the same name, with a title, a sigma trim and a vertical scale added.
    /// </summary>
    public class HistogramChartHelper
    {
        /// <summary>
        /// The number of equal intervals the values are counted in.
        /// </summary>
        public int SegmentIntervalNumber { get; set; } = 20;

        /// <summary>
        /// Counts the data series' Y values into SegmentIntervalNumber equal intervals between their least and greatest value,
        /// and shows the counts as columns in the histogram series (created if missing; X = the interval's centre), in place of the
        /// data series, which keeps its points but is no longer drawn.
        /// </summary>
        /// <param name="chart">The chart holding both series.</param>
        /// <param name="dataSeriesName">The series whose Y values are counted.</param>
        /// <param name="histogramSeriesName">The series that receives the counts.</param>
        /// <param name="title">Becomes the chart's only title.</param>
        /// <param name="sigmaTrim">Values further than this many standard deviations from the mean are left out; 0 or less keeps them all.</param>
        /// <param name="vertScale">The Y axis runs to the greatest count times this (0.5 shows the lower half, clipping the tallest columns); 1, or 0 or less, is automatic.</param>
        public void CreateHistogram(Chart chart, string dataSeriesName, string histogramSeriesName, string title, double sigmaTrim, double vertScale)
        {
            // Throws if no series has this name. The Y values are copied, so trimming never
            // changes the data series' own points.
            Series dataSeries = chart.Series[dataSeriesName];
            List<double> values = dataSeries.Points.Select(point => point.YValues[0]).ToList();

            // At least two values are needed. With one value sigma is 0, and only values equal to
            // the mean would survive.
            if (sigmaTrim > 0 && values.Count > 1)
            {
                double mean = values.Average();
                // Population deviation, dividing by Count rather than Count-1. For 1, 2, 3 the
                // mean is 2 and sigma is about 0.816, so a trim of 1 keeps only the 2.
                double sigma = Math.Sqrt(values.Sum(value => (value - mean) * (value - mean)) / values.Count);
                values = values.Where(value => Math.Abs(value - mean) <= sigmaTrim * sigma).ToList();
            }

            Series histogramSeries = chart.Series.FindByName(histogramSeriesName) ?? chart.Series.Add(histogramSeriesName);
            histogramSeries.ChartArea = dataSeries.ChartArea;
            histogramSeries.Legend = dataSeries.Legend;
            histogramSeries.ChartType = SeriesChartType.Column;
            histogramSeries.IsVisibleInLegend = false;
            // Cleared so that calling again replaces the columns instead of adding to them.
            histogramSeries.Points.Clear();
            dataSeries.Enabled = false;

            int greatestCount = 0;
            if (values.Count > 0)
            {
                double least = values.Min();
                double greatest = values.Max();
                // If all values are equal there is one zero-width interval. Math.Max also stops a
                // SegmentIntervalNumber of 0 or less from giving an empty array.
                int intervals = greatest > least ? Math.Max(1, SegmentIntervalNumber) : 1;
                double width = (greatest - least) / intervals;
                int[] counts = new int[intervals];
                foreach (double value in values)
                {
                    // With least 0, greatest 10 and 20 intervals, the width is 0.5. The value 3.2
                    // goes to index 6, whose centre is 3.25. The value 10 gives index 20, which is
                    // clamped below.
                    int index = width > 0 ? (int)((value - least) / width) : 0;
                    counts[Math.Min(index, intervals - 1)]++;     // the greatest value falls in the last interval
                }
                for (int i = 0; i < intervals; i++)
                {
                    histogramSeries.Points.AddXY(least + width * (i + 0.5), counts[i]);
                    greatestCount = Math.Max(greatestCount, counts[i]);
                }
            }

            // Falls back to the first area when the series names no area that exists.
            ChartArea chartArea = chart.ChartAreas.FindByName(histogramSeries.ChartArea) ?? (chart.ChartAreas.Count > 0 ? chart.ChartAreas[0] : null);
            if (chartArea != null)
            {
                bool scaled = vertScale > 0 && vertScale != 1 && greatestCount > 0;
                // NaN restores automatic scaling. With a greatest count of 7 and a scale of 0.5,
                // the maximum is ceil(3.5) = 4, and it is never below 1.
                chartArea.AxisY.Maximum = scaled ? Math.Max(1, Math.Ceiling(greatestCount * vertScale)) : double.NaN;
            }

            chart.Titles.Clear();
            chart.Titles.Add(new Title(title));
        }
    }
}
