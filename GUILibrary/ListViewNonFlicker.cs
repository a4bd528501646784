using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Forms;

namespace GUILibrary
{
    /// <summary>
    /// A double-buffered ListView that remembers its columns' widths and order, keyed by its Name
    /// </summary>
    public class ListViewNonFlicker : ListView
    {
        public ListViewNonFlicker()
        {
            // Painting to an off-screen buffer stops the flicker on redraw.
            DoubleBuffered = true;
        }

        /// <summary>
        /// Applies the saved widths and order, if they were saved for the same number of columns
        /// </summary>
        public void LoadSettings()
        {
            // Entries are keyed only by Name, so list views with the same Name share one layout.
            string[] saved = FindSaved(Properties.Settings.Default.listViewColumns);
            if (saved == null)
            {
                return;
            }

            int[] widths = ParseNumbers(saved[1]);
            int[] order = ParseNumbers(saved[2]);
            // A change in the column count discards the saved layout. The order is then not
            // applied either.
            if (widths == null || widths.Length != Columns.Count)
            {
                return;
            }

            for (int i = 0; i < Columns.Count; i++)
            {
                Columns[i].Width = widths[i];
            }

            // the order must be a permutation of the columns, else it is left as it is
            if (order != null && order.Length == Columns.Count && order.OrderBy(n => n).SequenceEqual(Enumerable.Range(0, Columns.Count)))
            {
                for (int i = 0; i < Columns.Count; i++)
                {
                    // order[i] is the display position of column i.
                    Columns[i].DisplayIndex = order[i];
                }
            }
        }

        /// <summary>
        /// Saves the columns' widths and order
        /// </summary>
        public void SaveSettings()
        {
            // a new collection, so the settings store sees a changed value: the other list views' entries, then ours
            StringCollection all = new StringCollection();
            if (Properties.Settings.Default.listViewColumns != null)
            {
                foreach (string entry in Properties.Settings.Default.listViewColumns)
                {
                    // Our earlier entry is dropped so each Name has only one entry.
                    if (entry.Split('\t')[0] != Name)
                    {
                        all.Add(entry);
                    }
                }
            }

            ColumnHeader[] columns = Columns.Cast<ColumnHeader>().ToArray();
            all.Add(string.Join("\t", Name,
                string.Join(",", columns.Select(c => c.Width)),
                string.Join(",", columns.Select(c => c.DisplayIndex))));

            Properties.Settings.Default.listViewColumns = all;
            // Save writes the value to the user's user.config.
            Properties.Settings.Default.Save();
        }

        // an entry is "Name<TAB>width,width,...<TAB>displayIndex,displayIndex,..."
        private string[] FindSaved(StringCollection all)
        {
            if (all == null)
            {
                return null;
            }
            foreach (string entry in all)
            {
                string[] parts = entry.Split('\t');
                // An entry must have exactly three parts, and the first matching entry wins.
                if (parts.Length == 3 && parts[0] == Name)
                {
                    return parts;
                }
            }
            return null;
        }

        private static int[] ParseNumbers(string text)
        {
            // Empty items are skipped, so "10,,20" gives [10, 20], and an empty string gives an
            // empty array.
            string[] items = text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            int[] numbers = new int[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                if (!int.TryParse(items[i], out numbers[i]))
                {
                    // One bad number discards the whole list.
                    return null;
                }
            }
            return numbers;
        }
    }
}
