using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GUILibrary
{
    /// <summary>
    /// The images the tree views share. The keys are the file names the tree nodes use as ImageKey; the images are
    /// simple placeholders drawn here (a coloured mark each), so no image files are needed.
    /// </summary>
    public static class FormCommonResources
    {
        /// <summary>
        /// Every image key the device tree and the diagnostics use, with the colour of its placeholder
        /// </summary>
        public static readonly Dictionary<string, Color> imageKeys = new Dictionary<string, Color>
        {
            { "questionRed.ico", Color.Red },
            { "checkmark.png", Color.Green },
            { "disabled.ico", Color.DarkRed },
            { "redCross.png", Color.Crimson },
            { "device.png", Color.SteelBlue },
            { "routerDevice.png", Color.DarkCyan },
            { TreeViewIcons.RouterIcon, Color.Teal },
            { TreeViewIcons.unknownNodeType, Color.Gray },
            { TreeViewIcons.ImageObject, Color.Goldenrod },
            { TreeViewIcons.ImageProperty, Color.Olive },
            { TreeViewIcons.RouteIcon, Color.MediumPurple },
            { TreeViewIcons.Network, Color.RoyalBlue },
            { TreeViewIcons.NetworkIcon, Color.Navy },
            { TreeViewIcons.routerTable, Color.SaddleBrown },
            { TreeViewIcons.Connection, Color.DarkSlateGray },
        };

        /// <summary>
        /// A new image list holding every key in imageKeys
        /// </summary>
        public static ImageList GetCommonImageList()
        {
            ImageList il = new ImageList();
            // 32-bit depth keeps the alpha channel, so the transparent ground around each circle
            // stays transparent.
            il.ColorDepth = ColorDepth.Depth32Bit;
            // Matches the 16x16 bitmaps from Placeholder, so the images are not scaled.
            il.ImageSize = new Size(16, 16);
            foreach (KeyValuePair<string, Color> kv in imageKeys)
            {
                // Each call draws new bitmaps, so every list returned holds its own copies.
                il.Images.Add(kv.Key, Placeholder(kv.Value));
            }
            return il;
        }

        /// <summary>
        /// A 16x16 placeholder: a filled circle of the colour on a transparent ground
        /// </summary>
        internal static Bitmap Placeholder(Color color)
        {
            Bitmap bm = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bm))
            {
                // Clearing to Transparent leaves only the circle visible against the tree view's
                // background.
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Brush b = new SolidBrush(color))
                {
                    // An inset of 2 on each side centres the circle: 2 + 12 + 2 = 16 pixels.
                    g.FillEllipse(b, 2, 2, 12, 12);
                }
            }
            // Not disposed here; the caller owns the bitmap.
            return bm;
        }
    }
}
