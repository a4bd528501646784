/*
 * Defines the result notifications a diagnostic can carry, each subclass fixing a priority,
 * display color, icon file name and status text. The abstract base stores these values plus an
 * optional user message and a generated message, and its comparison operators rank notifications
 * by priority alone. Most subclasses take the diagnostic and build their message from its name,
 * while the parameterless constructors leave the message null.
 */
using BaseLibrary;
using System.Windows.Forms;
using BACnet;
using GUILibrary;
using System.Drawing;

namespace Diagnostics
{
    /// <summary>
    /// Equality is not overloaded, so == remains a reference check even when two instances share a
    /// priority and both &lt;= and &gt;= hold between them.
    /// </summary>
    public abstract class diagNotification
    {
        /// <summary>
        /// Sole key for the ordering operators; color, icon and text play no part in comparisons.
        /// </summary>
        internal GUILibrary.myTreeNode.DiagPriority priority;
        internal System.Drawing.Color color;
        internal string userMessage;
        internal string image;
        /// <summary>
        /// Stays null unless a subclass constructor that receives the diagnostic fills it in.
        /// </summary>
        internal string message = null;

        /// <summary>
        /// Leaves color at its default empty value and image null, so instances built this way
        /// carry no display color or icon.
        /// </summary>
        internal diagNotification(GUILibrary.myTreeNode.DiagPriority pri)
        {
            priority = pri;
        }
        /// <summary>
        /// The icon defaults to questionRed.ico when none is passed, as happens for the not-tested
        /// notification.
        /// </summary>
        internal diagNotification(GUILibrary.myTreeNode.DiagPriority pri, System.Drawing.Color col, string userMessage = null, string icon = "questionRed.ico")
        {
            priority = pri;
            color = col;
            this.userMessage = userMessage;
            this.image = icon;
        }
        internal abstract string status { get; }
        /// <summary>
        /// Each operator throws a ProgrammingException on a null operand instead of returning
        /// false, so both sides must exist. The null test is a reference comparison because == is
        /// not overloaded for this type.
        /// </summary>
        public static bool operator <=   (diagNotification a, diagNotification b) { if ((a == null) || (b == null)) throw new ProgrammingException("m1343");  return a.priority <= b.priority; }
        public static bool operator >=   (diagNotification a, diagNotification b) { if ((a == null) || (b == null)) throw new ProgrammingException("m1344");  return a.priority >= b.priority; }
        public static bool operator <    (diagNotification a, diagNotification b) { if ((a == null) || (b == null)) throw new ProgrammingException("m1345");  return a.priority <  b.priority; }
        public static bool operator >    (diagNotification a, diagNotification b) { if ((a == null) || (b == null)) throw new ProgrammingException("m1346");  return a.priority >  b.priority; }
    }
    public class diagNotificationFail : diagNotification
    {
        internal override string status { get { return "Fail"; } }
        /// <summary>
        /// Chains to the parameterless constructor for the failure priority, red color and disabled
        /// icon, then reassigns userMessage, which that chain had set to null.
        /// </summary>
        public diagNotificationFail(Diagnostic diag, string userMessage = null) : this()
        {
            message = $@"*** Diagnostic [ {diag.GetDiagnosticName()} ] Fails ***";
            this.userMessage = userMessage;
        }
        /// <summary>
        /// Used on its own, it yields a failure with no generated message and no user message.
        /// </summary>
        public diagNotificationFail() : base(myTreeNode.DiagPriority.FAILURE, Color.Red, null, "disabled.ico") { }
    }
    public class diagNotificationNotBTLrecommended : diagNotification
    {
        internal override string status { get { return "Does not meet BTL recommendations"; } }
        internal diagNotificationNotBTLrecommended(Diagnostic diag) : base(myTreeNode.DiagPriority.NOTBTLRECOMMENDED, Diagnostic.colorDiagnosticNotBTLrecommended, null, "questionRed.ico")
            { message = $@"Diagnostic [ {diag.GetDiagnosticName()} ] does not meet BTL recommendations"; }
        /// <summary>
        /// Uses the short base constructor, so unlike the overload above it has no color, icon or
        /// message.
        /// </summary>
        public diagNotificationNotBTLrecommended() : base(myTreeNode.DiagPriority.NOTBTLRECOMMENDED) { }
    }
    public class diagNotificationNotBITSrecommended : diagNotification
    {
        internal override string status { get { return "Does not meet Veltrane recommendations"; } }
        internal diagNotificationNotBITSrecommended(Diagnostic diag) : base(myTreeNode.DiagPriority.NOTBITSRECOMMENDED, Diagnostic.colorDiagnosticNotBITSrecommended, null, "questionRed.ico")
            { message = $@"Diagnostic [ {diag.GetDiagnosticName()} ] does not meet our (Veltrane Labs, Inc.) recommendations"; }
    }
    public class diagNotificationSkipping : diagNotification
    {
        internal override string status { get { return "Skipped"; } }
        internal diagNotificationSkipping(Diagnostic diag) : base(myTreeNode.DiagPriority.SKIPPING, Color.SandyBrown, null, "questionRed.ico")
            { message = $@"Diagnostic [ {diag.GetDiagnosticName()} ] skipped, and device needs to be configured properly before submitting to BTL"; }
    }
    public class diagNotificationNote : diagNotification
    {
        internal override string status { get { return "Has note"; } }
        /// <summary>
        /// No diagnostic is passed, so message stays null for this notification.
        /// </summary>
        internal diagNotificationNote() : base(myTreeNode.DiagPriority.NOTE, Color.White, null, "questionRed.ico") { }
    }
    public class diagNotificationIgnore : diagNotification
    {
        internal override string status { get { return "Ignored"; } }
        internal diagNotificationIgnore(Diagnostic diag) : base(myTreeNode.DiagPriority.IGNORING, Color.Khaki, null, "questionRed.ico")
            { message = $@"Diagnostic [ {diag.GetDiagnosticName()} ] not required for this device"; }
    }
    public class diagNotificationSuccess : diagNotification
    {
        internal override string status { get { return "Pass"; } }
        /// <summary>
        /// Carries neither a diagnostic name nor a user message; only its status, priority, color
        /// and checkmark icon set it apart.
        /// </summary>
        public diagNotificationSuccess() : base(myTreeNode.DiagPriority.SUCCESS, Color.LightGreen, null, "checkmark.png") { }
    }
    internal class diagNotificationDORVANORTodo : diagNotification
    {
        internal override string status { get { return "Todo"; } }
        internal diagNotificationDORVANORTodo(Diagnostic diag) : base(myTreeNode.DiagPriority.TODEBUG, Color.Magenta, null, "questionRed.ico")
            { message = $@"Diagnostic [ {diag.GetDiagnosticName()} ] still has to be completed by Veltrane. Please contact info@veltrane.example"; }
    }
    internal class diagNotificationProgrammingError : diagNotification
    {
        internal override string status { get { return "Programming Error, please report"; } }
        internal diagNotificationProgrammingError(Diagnostic diag) : base(myTreeNode.DiagPriority.PROGRAMMINGERROR, Color.SkyBlue, null, "questionRed.ico")
            { message = $@"Diagnostic [ {diag.GetDiagnosticName()} ] has a programming error. Please contact info@veltrane.example"; }
    }
    public class diagNotificationNotTested : diagNotification
    {
        internal override string status { get { return "Not Tested"; } }
        /// <summary>
        /// Omits the icon and user message arguments, so image falls back to questionRed.ico and
        /// message stays null.
        /// </summary>
        internal diagNotificationNotTested() : base(myTreeNode.DiagPriority.NOTTESTED, Color.SandyBrown) { }
    }
}
