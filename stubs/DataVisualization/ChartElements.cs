// Stand-in for the .NET Framework's chart control (System.Windows.Forms.DataVisualization), because Mono's throws
// NotImplementedException on ChartAreas.Add / Series.Add. Only the members the project calls are here, with the
// framework's names and signatures, so that code built against this also builds against the framework's.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>The chart types the project uses (values as in the framework).</summary>
    public enum SeriesChartType
    {
        Line = 3,
        Column = 10,
        Pie = 17,
        Doughnut = 18
    }

    /// <summary>A chart element with a name; it repaints its chart when it changes.</summary>
    public abstract class ChartNamedElement
    {
        internal Chart chart;

        public string Name { get; set; } = "";

        internal virtual Chart Owner
        {
            get { return chart; }
        }

        internal void Changed()
        {
            Owner?.Invalidate();
        }
    }

    /// <summary>A list of named elements, indexable by position and by name.</summary>
    public class ChartNamedElementCollection<T> : Collection<T> where T : ChartNamedElement
    {
        internal Chart chart;

        public T this[string name]
        {
            get
            {
                T element = FindByName(name);
                if (element == null)
                {
                    throw new ArgumentException("No chart element named '" + name + "'.", "name");
                }
                return element;
            }
        }

        public T FindByName(string name)
        {
            foreach (T element in this)
            {
                if (element.Name == name)
                {
                    return element;
                }
            }
            return null;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            item.chart = chart;
            chart?.Invalidate();
        }

        protected override void SetItem(int index, T item)
        {
            base.SetItem(index, item);
            item.chart = chart;
            chart?.Invalidate();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            chart?.Invalidate();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            chart?.Invalidate();
        }
    }

    public class ChartAreaCollection : ChartNamedElementCollection<ChartArea>
    {
    }

    public class SeriesCollection : ChartNamedElementCollection<Series>
    {
        public Series Add(string name)
        {
            Series series = new Series(name);
            Add(series);
            return series;
        }
    }

    public class LegendCollection : ChartNamedElementCollection<Legend>
    {
    }

    public class TitleCollection : ChartNamedElementCollection<Title>
    {
    }

    /// <summary>A plotting area; only its Y axis is used.</summary>
    public class ChartArea : ChartNamedElement
    {
        public Axis AxisY { get; } = new Axis();
    }

    /// <summary>An axis: Maximum is NaN for automatic.</summary>
    public class Axis
    {
        public double Maximum { get; set; } = double.NaN;

        public bool IsLogarithmic { get; set; }
    }

    /// <summary>Not drawn by this stand-in.</summary>
    public class Legend : ChartNamedElement
    {
        public bool Enabled { get; set; } = true;
    }

    public class Title : ChartNamedElement
    {
        private string text;
        private Font font;

        public Title(string text)
        {
            this.text = text;
        }

        public string Text
        {
            get { return text; }
            set { text = value; Changed(); }
        }

        /// <summary>Null for the chart's own font.</summary>
        public Font Font
        {
            get { return font; }
            set { font = value; Changed(); }
        }
    }

    /// <summary>What a series and a point share: a colour and the custom properties.</summary>
    public abstract class DataPointCustomProperties : ChartNamedElement
    {
        private readonly Dictionary<string, string> customProperties = new Dictionary<string, string>();
        private Color color = Color.Empty;

        public Color Color
        {
            get { return color; }
            set { color = value; Changed(); }
        }

        public bool IsVisibleInLegend { get; set; } = true;

        public bool IsValueShownAsLabel { get; set; }

        /// <summary>A custom property such as "PieLabelStyle"; kept, not drawn.</summary>
        public string this[string name]
        {
            get
            {
                string value;
                return customProperties.TryGetValue(name, out value) ? value : null;
            }
            set { customProperties[name] = value; }
        }
    }

    public class Series : DataPointCustomProperties
    {
        private SeriesChartType chartType = SeriesChartType.Column;
        private bool enabled = true;

        public Series()
        {
            Points = new DataPointCollection(this);
        }

        public Series(string name) : this()
        {
            Name = name;
        }

        public string ChartArea { get; set; } = "";

        public string Legend { get; set; } = "";

        public SeriesChartType ChartType
        {
            get { return chartType; }
            set { chartType = value; Changed(); }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; Changed(); }
        }

        public DataPointCollection Points { get; }
    }

    public class DataPoint : DataPointCustomProperties
    {
        internal Series series;
        internal string axisLabel;      // the X value when it was given as text

        public DataPoint(double xValue, double yValue)
        {
            XValue = xValue;
            YValues = new double[] { yValue };
        }

        public double XValue { get; set; }

        public double[] YValues { get; set; }

        internal override Chart Owner
        {
            get { return series?.chart; }
        }
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        private readonly Series series;

        internal DataPointCollection(Series series)
        {
            this.series = series;
        }

        public int AddY(double yValue)
        {
            return AddPoint(new DataPoint(0, yValue));
        }

        public int AddXY(double xValue, double yValue)
        {
            return AddPoint(new DataPoint(xValue, yValue));
        }

        /// <summary>A text X value becomes the point's label, and X its position (1, 2, ...).</summary>
        public int AddXY(object xValue, params object[] yValue)
        {
            double y = yValue != null && yValue.Length > 0 ? Convert.ToDouble(yValue[0]) : 0;
            if (xValue is string)
            {
                DataPoint point = new DataPoint(Count + 1, y);
                point.axisLabel = (string)xValue;
                return AddPoint(point);
            }
            return AddPoint(new DataPoint(Convert.ToDouble(xValue), y));
        }

        private int AddPoint(DataPoint point)
        {
            Add(point);
            return Count - 1;
        }

        protected override void InsertItem(int index, DataPoint item)
        {
            base.InsertItem(index, item);
            item.series = series;
            series.Changed();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            series.Changed();
        }
    }
}
