using System.Drawing;
using System.IO;

namespace GUILibrary.Properties
{
    /// <summary>
    /// GUILibrary's images (Icons.cs). Blank placeholders made in code: the original image files are not in the repo.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap user
        {
            // Each read makes a new transparent 16x16 bitmap.
            get { return Blank(); }
        }

        internal static Bitmap help
        {
            get { return Blank(); }
        }

        internal static Bitmap LibConnections
        {
            get { return Blank(); }
        }

        internal static Bitmap settings
        {
            get { return Blank(); }
        }

        internal static Bitmap pageView
        {
            get { return Blank(); }
        }

        internal static Icon BACnet_Version_Check
        {
            get { return BlankIcon(); }
        }

        static Bitmap Blank()
        {
            return new Bitmap(16, 16);
        }

        /// <summary>
        /// A transparent 16x16 icon, built as a one-image .ico (32-bit BMP data and an AND mask)
        /// </summary>
        static Icon BlankIcon()
        {
            const int size = 16;
            const int pixelBytes = size * size * 4;
            // 16 pixels at 1 bit each take 2 bytes, padded to 4, so 16 rows take 64 bytes.
            const int maskBytes = size * 4; // 1 bit a pixel, rows padded to 4 bytes
            // 40 + 1024 + 64 = 1128 bytes for the header, the pixels and the mask.
            const int imageBytes = 40 + pixelBytes + maskBytes;
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // ICONDIR
            w.Write((short)0);
            // Type 1 is an icon, not a cursor; the next value is the image count.
            w.Write((short)1);
            w.Write((short)1);
            // ICONDIRENTRY
            w.Write((byte)size);
            w.Write((byte)size);
            // 0 colours means there is no palette; the next byte is reserved.
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write((short)1);
            w.Write((short)32);
            w.Write(imageBytes);
            // The image data starts after the 6-byte ICONDIR and one 16-byte entry, at offset 22.
            w.Write(6 + 16);
            // BITMAPINFOHEADER: the height counts the XOR and the AND bitmaps
            w.Write(40);
            w.Write(size);
            w.Write(size * 2);
            w.Write((short)1);
            w.Write((short)32);
            w.Write(0);
            w.Write(pixelBytes + maskBytes);
            w.Write(0);
            w.Write(0);
            w.Write(0);
            w.Write(0);
            // Every pixel is zero, including alpha, so every pixel is transparent.
            w.Write(new byte[pixelBytes]);
            byte[] mask = new byte[maskBytes];
            for (int i = 0; i < maskBytes; i++)
            {
                // Set bits mark every pixel as transparent in the mask too.
                mask[i] = 0xFF;
            }
            w.Write(mask);
            w.Flush();
            // The stream is rewound so the Icon reads it from the start.
            ms.Position = 0;
            return new Icon(ms);
        }
    }
}
