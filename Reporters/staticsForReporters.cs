using System.Drawing;

namespace Reporters
{
    // I don't think this class can ever be implemented usefully...
    public static class staticsForReporters
    {
        /// <summary>
        /// Starts null and is shared process-wide; readers must handle no icon.
        /// </summary>
        public static Icon _globalIcon= null;
    }
}
