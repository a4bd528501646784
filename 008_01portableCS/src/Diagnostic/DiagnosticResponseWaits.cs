using System;
using BACnetLibrary;

namespace Diagnostics
{
    /// <summary>
    /// The forms of WaitForPacket and WaitForResponse with named arguments (timeout_ms, ignoreAbortMessages, ...) that the
    /// array and ReadPropertyMultiple diagnostics (dist/DiagnosticActive.cs) call
    /// </summary>
    public partial class Diagnostic
    {
        /// <summary>
        /// The packet of the next response from the IUT, skipping Abort PDUs when ignoreAbortMessages and Reject PDUs when
        /// ignoreRejectMessages; TimeoutException if none came within timeout_ms. (Called with named arguments.)
        /// </summary>
        public BACnetInPacket WaitForPacket(bool ignoreAbortMessages, bool ignoreRejectMessages, uint timeout_ms)
        {
            RespType rt = pktQueueToDiagnosticApplication.WaitForResponse(false, 0, timeout_ms, ignoreAbortMessages, ignoreRejectMessages);
            if (rt is RespTypeTimeout)
            {
                throw new TimeoutException(rt.ToString());
            }
            if (rt.bacnetInPacket?.metaComments != null)
            {
                metaCommentsDiagnostic = rt.bacnetInPacket.metaComments;
            }
            return rt.bacnetInPacket;
        }

        /// <summary>
        /// The next response from the IUT (with waitForSpecificInvokeID: the reply with invokeID), skipping Abort PDUs when
        /// ignoreAbortMessages and Reject PDUs when ignoreRejectMessages; a RespTypeTimeout if none came within timeout_ms.
        /// (Called with named arguments.)
        /// </summary>
        public RespType WaitForResponse(bool waitForSpecificInvokeID, byte invokeID, uint timeout_ms, bool ignoreAbortMessages, bool ignoreRejectMessages)
        {
            RespType rt = pktQueueToDiagnosticApplication.WaitForResponse(waitForSpecificInvokeID, invokeID, timeout_ms, ignoreAbortMessages, ignoreRejectMessages);
            if (!(rt is RespTypeTimeout) && rt.bacnetInPacket?.metaComments != null)
            {
                metaCommentsDiagnostic = rt.bacnetInPacket.metaComments;
            }
            return rt;
        }
    }
}
