// Exceptions a diagnostic throws to end itself with a result (Diagnostic.WrappedExecute turns each into a Mark...):
// ExceptionDiagFail -> Failed, ExceptionDiagSkip / ExceptionUserCancel -> Skipped, ExceptionDiagIgnore / DiagnosticNotSupported -> Ignored,
// ExceptionDiagBTL -> not BTL recommended, ExceptionTodo -> todo, ExceptionDiagStopOnError -> Failed (stop on error),
// ExceptionFailedToRead / ExceptionFailedToWrite -> Failed with the object, property and response; BACnetErrorException -> Failed.
using System;

namespace BACnetLibrary
{
    public class ExceptionDiagFail : Exception
    {
        public ExceptionDiagFail(string message) : base(message)
        {
        }
    }

    public class ExceptionDiagSkip : Exception
    {
        public ExceptionDiagSkip(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the causing exception as InnerException, so a skip that arose from another error
        /// still carries that error.
        /// </summary>
        public ExceptionDiagSkip(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class ExceptionDiagIgnore : Exception
    {
        public ExceptionDiagIgnore(string message) : base(message)
        {
        }
    }

    public class ExceptionDiagBTL : Exception
    {
        public ExceptionDiagBTL(string message) : base(message)
        {
        }
    }

    public class ExceptionDiagStopOnError : Exception
    {
        /// <summary>
        /// Takes no message; every instance carries the fixed text "Stop on error".
        /// </summary>
        public ExceptionDiagStopOnError() : base("Stop on error")
        {
        }
    }

    public class ExceptionUserCancel : Exception
    {
        /// <summary>
        /// Takes no message; every instance carries the fixed text "User canceled".
        /// </summary>
        public ExceptionUserCancel() : base("User canceled")
        {
        }
    }

    public class ExceptionTodo : Exception
    {
        public ExceptionTodo(string message) : base(message)
        {
        }
    }

    public class DiagnosticNotSupported : Exception
    {
        public DiagnosticNotSupported(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A BACnet-Error-PDU where none was acceptable
    /// </summary>
    public class BACnetErrorException : Exception
    {
        public BACnetError error;

        /// <summary>
        /// The error may be left out or null when only the text is known.
        /// </summary>
        public BACnetErrorException(string message, BACnetError error = null) : base(message)
        {
            this.error = error;
        }

        public override string ToString()
        {
            // Replaces the default text, which would show the type name and stack trace. With no
            // error this is just Message; otherwise it is Message, a space, then the error's own
            // text.
            return Message + (error != null ? " " + error : "");
        }
    }

    public class ExceptionFailedToRead : Exception
    {
        public string tpde;
        public BACnetObject bacnetObject;
        public PROPERTY_ID pid;
        public RespType response;

        /// <summary>
        /// The message joins tpde, the object and the property ID, e.g. "&lt;tpde&gt; - Failed to
        /// read &lt;object&gt;.&lt;pid&gt;". The response is kept only in its field and does not
        /// appear in the message.
        /// </summary>
        public ExceptionFailedToRead(string tpde, BACnetObject bacnetObject, PROPERTY_ID pid, RespType response) : base(tpde + " - Failed to read " + bacnetObject + "." + pid)
        {
            this.tpde = tpde;
            this.bacnetObject = bacnetObject;
            this.pid = pid;
            this.response = response;
        }
    }

    public class ExceptionFailedToWrite : Exception
    {
        public BACnetObject bacnetObject;
        public PROPERTY_ID pid;
        public object property;
        public RespType response;

        /// <summary>
        /// Unlike the read case there is no tpde. The property field holds the value that was to be
        /// written, and neither it nor the response appears in the message.
        /// </summary>
        public ExceptionFailedToWrite(BACnetObject bacnetObject, PROPERTY_ID pid, object property, RespType response) : base("Failed to write " + bacnetObject + "." + pid)
        {
            this.bacnetObject = bacnetObject;
            this.pid = pid;
            this.property = property;
            this.response = response;
        }
    }
}
