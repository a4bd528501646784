using System.Drawing;
using System.IO;
using System.Reflection;

namespace BACnet_Site_Auditor.Properties
{
    /// <summary>
    /// The images the form designer uses, embedded in the assembly under the names "BACnet_Site_Auditor.Properties.*.png"
    /// </summary>
    internal class Resources
    {
        private static Bitmap settingsImage;
        private static Bitmap connectionsImage;

        /// <summary>
        /// Each image is loaded on first use and the same Bitmap is returned afterwards, so callers
        /// must not dispose it.
        /// </summary>
        internal static Bitmap settings
        {
            get { return settingsImage ?? (settingsImage = LoadBitmap("settings.png")); }
        }

        internal static Bitmap connections
        {
            get { return connectionsImage ?? (connectionsImage = LoadBitmap("connections.png")); }
        }

        private static Bitmap LoadBitmap(string name)
        {
            // A name that isn't embedded gives a null stream, and the Bitmap constructor then
            // throws.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(Resources).Namespace + "." + name))
            {
                // Bitmap needs its stream for as long as it lives: copy it, so the resource stream can close
                using (Bitmap image = new Bitmap(stream))
                {
                    return new Bitmap(image);
                }
            }
        }
    }
}
