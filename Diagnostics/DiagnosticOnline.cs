using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;

namespace Diagnostics
{
    public partial class Diagnostic
    {
        /// <summary>
        /// Set by ActiveDiagSetup on diagnostics known to misbehave against CControls devices (developer notes)
        /// </summary>
        public bool futureCControls;

        /// <summary>
        /// Set by ActiveDiagSetup on diagnostics known to misbehave against Karg devices (developer notes)
        /// </summary>
        public bool futureKarg;

        /// <summary>
        /// The start of a diagnostic's help page on the conformance wiki; the test number follows
        /// </summary>
        public const string WIKI_URL = "http://wiki.conformance.example/wiki/index.php?title=BC ";

        /// <summary>
        /// Reads the IUT's Object_Identifier to make sure it still answers (e.g. before a test that expects no reply).
        /// A router without a Device object counts as online. If the device does not answer, the diagnostic is marked
        /// failed and false is returned.
        /// </summary>
        public bool CheckStillOnline()
        {
            // Nodes that are not a BACnetDevice (a router without a Device object) have nothing to
            // read and count as online.
            BACnetDevice dev = bacnetNode as BACnetDevice;
            if (dev == null)
            {
                return true;
            }
            // Array index -1 reads the whole property, with the node's default timeout.
            RespType resp = dev.ReadPropertyResp(PROPERTY_ID.PROP_OBJECT_IDENTIFIER, -1, true, true, BACnetNode.defaultTimeoutMs, 2, null);
            // Only a timeout counts as offline. An Error or Reject still shows the device is
            // answering, so it returns true.
            if (resp is RespTypeTimeout)
            {
                MarkDiagnosticFailed("tpde01700 - The IUT does not answer a ReadProperty of its Object_Identifier, it seems to be offline: " + resp);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Milliseconds a diagnostic waits for the IUT's answer to one of its requests
        /// </summary>
        public uint timeToAllowForDiagnosticResponse
        {
            get { return (uint)responseTimeout; }
        }

        /// <summary>
        /// WaitForRequest as DiagnosticOld.DiscoverObject calls it: an unconfirmed (or confirmed, or network) request of the
        /// given kind, waiting extraTime ms. The other conditions are what the IUT's request must meet anyway.
        /// </summary>
        public ReqType WaitForRequest(uint extraTime, bool requireSpecifiedAdverb, bool requireSpecifiedDestination, bool requireSpecifiedSource,
            MessageTypeApp.PDU_TYPE? messageTypeAPP, APDUConfirmedService.CONFIRMED_SERVICE? confirmedMessageType,
            APDUUnconfirmedService.UNCONFIRMED_SERVICE? unconfirmedMessageType, MessageTypeNet.NETWORK_MESSAGE_TYPE? messageTypeNet)
        {
            return WaitForRequest(extraTime, true, false, false, (BACnetNode)null, confirmedMessageType, unconfirmedMessageType, messageTypeNet);
        }

        /// <summary>
        /// Writes Out_Of_Service and reads it back; false (and the diagnostic marked skipped) if the object will not take it
        /// </summary>
        public bool ConfirmOutOfService(BACnetObject testObject, bool outOfService)
        {
            // Anything other than a SimpleAck (an Error, a Reject or a timeout) counts as the
            // object refusing the write.
            RespType resp = testObject.WritePropertyResp(PROPERTY_ID.PROP_OUT_OF_SERVICE, new BACnetDatatypeBoolean(outOfService));
            if (!(resp is RespTypeSimpleAck))
            {
                MarkDiagnosticSkippingTest(cm_WriteErrorResponse("tpde01708", "Could not write", testObject, PROPERTY_ID.PROP_OUT_OF_SERVICE, outOfService, resp));
                return false;
            }
            BACnetProperty readBack = testObject.ReadProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, -1, true);
            // Compares the read-back value with the boolean as a number (true as 1, false as 0). A
            // missing read gives null, and null never equals either, so it is treated as a
            // mismatch.
            if (readBack?.ToUInt() != (outOfService ? 1u : 0u))
            {
                MarkDiagnosticSkippingTest(cm_ReadbackError("tpde01709", testObject, PROPERTY_ID.PROP_OUT_OF_SERVICE, readBack, outOfService));
                return false;
            }
            return true;
        }
    }
}
