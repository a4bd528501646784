using System.Collections.Generic;

using Diagnostics;
using DiagnosticSupport;
using BaseLibrary;
using BACnetLibrary;
using BACnetLibrary.Packets;
using GUILibrary;

using static BACnetLibrary.BACnetEnums;
using static BACnetLibrary.MessageTypeApp;

namespace Diagnostics
{
    /// <summary>
    /// Cross-checks the configured execute flags for I-Am, I-Have, Who-Is and Who-Has against the
    /// device's Protocol_Services_Supported bitstring. Each mismatch adds a failure, and success is
    /// marked only when there are none.
    /// </summary>
    public class BITS_01502_BIBB_Client_Server_Mode_Sanity : DiagnosticOld
    {
        string helpString = @"http://help.example/wiki/index.php?title=BIT00040 - Basic BIBB Sanity Check";

        public BITS_01502_BIBB_Client_Server_Mode_Sanity(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00040", "Basic BIBB (Protocol Services Supported) Sanity check", helpString);
        }

        protected override void Execute()
        {
            int errorCount = 0;

            uint protocolVersion = ConfirmProtocolRevisionRead(false);  // zero means unknown.  we don't do a requred DC for Protocol Revision.  Not sure if we should.

            // Without the services bitstring none of the checks can run, so an error response ends
            // the test as failed.
            RespType epdu = device.ReadPropertyResp(PROPERTY_ID.PROP_PROTOCOL_SERVICES_SUPPORTED, -1, false, false, 5000U, 3);
            if (epdu is RespTypeError)
            {
                MarkDiagnosticFailed("tpde00678 - Diagnostic Failed due to " + epdu.ToString());
                return;
            }
            // A response that is not the services-supported property type throws instead of
            // marking a normal failure.
            BACnetPropertyProtocolServicesSupported ssup = epdu.GetBACnetProperty() as BACnetPropertyProtocolServicesSupported;
            if (ssup == null)
            {
                throw new ExceptionDiagFail("tpde00679 - Incorrect response received");
            }

            // Since we now support bibbServices as a list, we don't really need the items or the profile anymore, but we won't throw the whole thing out yet.
            List<BIBBservice> bibbs = bacnetNode.bacnetNodeParameters.MakeServicesConfiguredList(protocolVersion);

            // Find returns null when the service is not in the configured list, and that service
            // is then not checked at all.
            BIBBservice stest = bibbs.Find(f => f.service == SERVICES_SUPPORTED.I_AM);
            if (stest != null && !stest.execute)  // e.g. if we're not supposed to be Executing, then...
            { // but we do support it (without confirmed COV), so it's an error.
                // Supporting I-Am while not configured to execute it is accepted only if
                // SubscribeCOV is also supported.
                if (ssup.GetService(SERVICES_SUPPORTED.I_AM))
                {
                    if (!ssup.GetService(SERVICES_SUPPORTED.SUBSCRIBE_COV))
                    {
                        MarkDiagnosticFailed("Only A-Devices (Client Devices), or B-Devices that support confirmed COV should EXECUTE I-Am.\n\r(Read Addendum K.5.1-K.5.4 carefully)\n\rAnd right-click your device in the treeview and check Device Settings / Client and Server options there");
                        errorCount++;
                    }
                }
            }
            // I-Have has no such exception: support without execute configured always fails.
            stest = bibbs.Find(f => f.service == SERVICES_SUPPORTED.I_HAVE);
            if (stest != null && !stest.execute)  // e.g. if we're not supposed to be Executing, then...
            { // but we do support it, so it's an error.
                if (ssup.GetService(SERVICES_SUPPORTED.I_HAVE))
                {
                    MarkDiagnosticFailed("Only A-Devices (Client Devices) should EXECUTE I-Have.\n\r(Read Addendum K.5.1-K.5.4 carefully)\n\rAnd right-click your device in the treeview and check Device Settings / Client and Server options there");
                    errorCount++;
                }
            }
            stest = bibbs.Find(f => f.service == SERVICES_SUPPORTED.WHO_IS);
            // Who-Is and Who-Has use the opposite sense. Being configured to execute while the
            // service is absent from the bitstring fails.
            if (stest != null && stest.execute)  // e.g. if we're supposed to be Executing, then...
            { // but we don't support it, so it's an error.
                if (!ssup.GetService(SERVICES_SUPPORTED.WHO_IS))
                {
                    MarkDiagnosticFailed("Only B-Devices (Server Devices) should EXECUTE Who-Is.\n\r(Read Addendum K.5.1-K.5.4 carefully)\n\rAnd right-click your device in the treeview and check Device Settings / Client and Server options there");
                    errorCount++;
                }
            }
            stest = bibbs.Find(f => f.service == SERVICES_SUPPORTED.WHO_HAS);
            if (stest != null && stest.execute)  // e.g. if we're supposed to be Executing, then...
            { // but we don't support it, so it's an error.
                if (!ssup.GetService(SERVICES_SUPPORTED.WHO_HAS))
                {
                    MarkDiagnosticFailed("Only B-Devices (Server Devices) should EXECUTE Who-Has\n\r(Read Addendum K.5.1-K.5.4 carefully)\n\rAnd right-click your device in the treeview and check Device Settings / Client and Server options there");
                    errorCount++;
                }
            }
            if (errorCount == 0)
                MarkDiagnosticSuccess();
        }

        /// <summary>
        /// Not called from Execute. Returns 10 after marking a failure, 1 after a not-recommended
        /// note, and 0 when stt is set in ssup.
        /// </summary>
        private int CheckOneSanity(BACnetPropertyProtocolServicesSupported ssup, SERVICES_SUPPORTED stt, bool shouldNotMust, bool serverNotClient)
        { // WE DON'T USE THIS ANYMORE, BUT LEFT IN HERE IN CASE WE WANT TO REUSE THE CODE BELOW
            string class1 = "Client";
            if (serverNotClient)
            {
                class1 = "Server";
            }
            if (!ssup.GetService(stt))
            {
                if (shouldNotMust)
                {
                    MarkDiagnosticFailed("tpde00564 - All " + class1 + " devices must support " + EnumToDescription(stt));
                    return 10;
                }
                else
                {
                    MarkDiagnosticNotBITSrecommended("tpde00563 - All " + class1 + " devices SHOULD support " + EnumToDescription(stt));
                    return 1;
                }
            }
            return 0;
        }
    }
}
