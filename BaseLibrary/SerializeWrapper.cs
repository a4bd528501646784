using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace BaseLibrary
{
    /// <summary>
    /// Base for data sets that are saved to and loaded from a file as a whole ([Serializable], binary formatted).
    /// </summary>
    [Serializable]
    public class SerializeWrapper
    {
        public void Save(string filename)
        {
            string directory = Path.GetDirectoryName(filename);
            // A bare file name has no directory part, and the current directory is used.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // FileMode.Create replaces any existing file of that name.
            using (FileStream fs = new FileStream(filename, FileMode.Create))
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(fs, this);
            }
        }

        /// <summary>
        /// Load an object saved by Save. Returns null if the file does not hold an object of the given type.
        /// </summary>
        public static object Load(Type type, string filename)
        {
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                BinaryFormatter bf = new BinaryFormatter();
                object obj = bf.Deserialize(fs);
                // A null result passes through as null; only a non-null object of another type is
                // turned into null. An unreadable or corrupt file throws.
                if (obj != null && !type.IsInstanceOfType(obj))
                {
                    return null;
                }
                return obj;
            }
        }
    }
}
