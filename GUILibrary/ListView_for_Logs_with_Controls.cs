using System.Windows.Forms;

namespace GUILibrary
{
    /// <summary>
    /// The list view of a log (EventManager): a ListViewNonFlicker whose last column takes up the width left over.
    /// </summary>
    public class ListView_for_Logs_with_Controls : ListViewNonFlicker
    {
        public ListView_for_Logs_with_Controls()
        {
            // The last column is refitted on every resize.
            Resize += (sender, e) => AdjustLastColumnToFill(ClientSize.Width);
        }

        /// <summary>
        /// Widens (or narrows) the last column so the columns fill width; it keeps at least 50 pixels.
        /// </summary>
        public void AdjustLastColumnToFill(int width)
        {
            if (Columns.Count == 0)
            {
                return;
            }
            int used = 0;
            for (int i = 0; i < Columns.Count - 1; i++)
            {
                used += Columns[i].Width;
            }
            // The scroll bar's width is always kept free. At width 600, with the other columns at
            // 400 and a scroll bar of 17, the last column gets 183.
            int last = width - used - SystemInformation.VerticalScrollBarWidth;
            Columns[Columns.Count - 1].Width = last < 50 ? 50 : last;
        }
    }
}
