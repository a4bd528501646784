/*
 * Holds one internal string field that starts out null.
 */
using BaseLibrary;
using System.Windows.Forms;

namespace GUILibrary
{
    internal class FileSettings
    {
        internal string lastFileSelectednonousecomboboxtextfield = null;
    }
}
