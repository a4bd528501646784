using BaseLibrary;

namespace GUILibrary
{
    /// <summary>
    /// One line of the event log (EventManager): the text, and the comments the decoder left on the packet, if any
    /// </summary>
    public class EventEntry
    {
        public string message;
        /// <summary>
        /// Not set by the constructor, so it stays null until assigned.
        /// </summary>
        public MetaComment metacomments;

        public EventEntry(string message)
        {
            this.message = message;
        }
    }
}
