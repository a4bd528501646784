using System.IO;
using Reporters;

namespace BaseLibrary
{
    public class FileHandling
    {
        /// <summary>
        /// The application's own folder (Documents\ProductName), created on demand
        /// </summary>
        public static string EstablishApplicationPath()
        {
            string path = Reports.applicationFileDirectory;
            // CreateDirectory does nothing when the folder exists, so this can be called every
            // time.
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// A folder below the application's folder (a relative subpath) or anywhere (an absolute one), created on demand.
        /// Keeps a trailing separator if the caller gave one.
        /// </summary>
        public static string EstablishApplicationSubpath(string subpath)
        {
            // Path.Combine returns subpath unchanged when it is rooted, which is what lets
            // absolute paths work.
            string path = Path.Combine(EstablishApplicationPath(), subpath);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
