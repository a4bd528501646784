namespace GUILibrary
{
    /// <summary>
    /// Links the GUI shows for help and updates; the program sets them at start-up
    /// </summary>
    public class staticsForGUILib
    {
        /// <summary>
        /// These stay null until the program assigns them; nothing in this class sets them.
        /// </summary>
        public static string helpLinkNeat;
        public static string helpLink;
        public static string updateLinkNeat;
        public static string updateLink;
    }
}
