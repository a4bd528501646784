using System.Collections.Generic;

namespace DiagnosticSupport
{
    /// <summary>
    /// An include or exclude filter file (XML): the names of the diagnostics it lists, as shown in the tree
    /// </summary>
    public class FilterToSerialize
    {
        /// <summary>
        /// A public field, so XmlSerializer writes and reads it.
        /// </summary>
        public List<string> filterList = new List<string>();
    }
}
