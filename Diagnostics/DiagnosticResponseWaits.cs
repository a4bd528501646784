using System;
using BACnetLibrary;

namespace Diagnostics
{
    /// <summary>
    /// The forms of WaitForPacket and WaitForResponse with named arguments that the array and ReadPropertyMultiple
    /// diagnostics (dist/DiagnosticActive.cs: timeout_ms, ignoreAbortMessages, ...) and the Who-Is diagnostics
    /// (BITS_0045x, BITS_0046x, BITS_02001: dataFromDevice, dataFromIUT, ...) call
    /// </summary>
    public partial class Diagnostic
    {
        /// <summary>
        /// The packet of the next response from the IUT, skipping Abort PDUs when ignoreAbortMessages and Reject PDUs when
        /// ignoreRejectMessages; TimeoutException if none came within timeout_ms. (Called with named arguments.)
        /// </summary>
        public BACnetInPacket WaitForPacket(bool ignoreAbortMessages, bool ignoreRejectMessages, uint timeout_ms)
        {
            // False with invoke ID 0 takes the next response whatever its invoke ID.
            RespType rt = pktQueueToDiagnosticApplication.WaitForResponse(false, 0, timeout_ms, ignoreAbortMessages, ignoreRejectMessages);
            if (rt is RespTypeTimeout)
            {
                // A timeout becomes an exception, so callers of this form get a packet or a throw,
                // never a RespTypeTimeout.
                throw new TimeoutException(rt.ToString());
            }
            // metaComments are copied only when the packet has some, so a packet without them does
            // not wipe earlier ones.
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
            // A timeout carries no packet, so the meta comments are left as they were.
            if (!(rt is RespTypeTimeout) && rt.bacnetInPacket?.metaComments != null)
            {
                metaCommentsDiagnostic = rt.bacnetInPacket.metaComments;
            }
            return rt;
        }

        /// <summary>
        /// WaitForPacket under the parameter names the Who-Is diagnostics spell: the same positions as WaitForPacket(timeout,
        /// invokeID, badDecodeTolerated, timeoutsTolerated, errorReturnsTolerated, unconfirmedService, filterDevice), handed on to
        /// it. dataFromDevice = badDecodeTolerated; dataFromIUT = timeoutsTolerated (null on timeout, else TimeoutException);
        /// deviceMustStillBeOnline = errorReturnsTolerated; messageType = the unconfirmed service awaited; speciificDeviceToIgnore
        /// = filterDevice. timeout in ms, as a LingerTimer's remainingLingerTime.
        /// </summary>
        public BACnetInPacket WaitForPacket(int timeout, byte? invokeID, bool dataFromDevice, bool dataFromIUT, bool deviceMustStillBeOnline,
            APDUUnconfirmedService.UNCONFIRMED_SERVICE? messageType, BACnetDevice speciificDeviceToIgnore = null)
        {
            // Negative timeouts (a LingerTimer's remaining time gone past zero, e.g. -120) become
            // 0 before the cast. Without this, casting -120 to uint would give about 4.29 billion
            // ms.
            return WaitForPacket((uint)Math.Max(0, timeout), invokeID, badDecodeTolerated: dataFromDevice, timeoutsTolerated: dataFromIUT, errorReturnsTolerated: deviceMustStillBeOnline,
                unconfirmedService: messageType, filterDevice: speciificDeviceToIgnore);
        }
    }
}
