using System;
using System.Collections.Generic;
using System.Linq;  // Needed for LINQ sequence length function.
using System.Windows.Forms;  // Used so we can draw windows.

using GUILibrary; // must do or MyTreeNode not listed.
using DiagnosticSupport; // Must do to access the diagnostic support things.
using BACnetLibrary;
using static BaseLibrary.BaseLib;  // Needed for Verbatim.
using Reporters;

namespace Diagnostics
{
    /// <summary>
    /// Reads Model_Name from the device's own Device object with a one-property
    /// ReadPropertyMultiple. The outcome is judged against whether the device claims to support the
    /// service.
    /// </summary>
    public class BC_9_20_1_1_A_ReadPropMultSingleObj : Diagnostic
    {

        

        public String helpString = "http://wiki.example/wiki/index.php?title=BACnet_Conformance_9_20_1_1_A";



        public BC_9_20_1_1_A_ReadPropMultSingleObj(CommChannelBACnet bnm, myTreeNode deviceTreeNode) : base(bnm, deviceTreeNode)
        {
                ConfigureDiagnosticLabels("BC 135.1", "9.20.1.1-A", "Read Property Multiple - from Single Object", helpString);
        }

        protected override void Execute()
        {
            // This must run before the branch below, because the supported-services bits it loads
            // pick which half of the test runs.
            ConfirmProtocolServicesSupportedRead();  // Passive, this will check to see if the read has been done, and if not, will load the results.

            // Drops replies to the setup reads so they are not mistaken for the
            // ReadPropertyMultiple response.
            ClearIncomingPacketQueue();

            ConfirmObjectListRead(false);  // If the service above does not work, we should check the object list.  This will release
                                   // if either one happens.  This will leave the object list read in read property multiple supported
                                   // is false.

            ClearIncomingPacketQueue();

            // 1. Construct and send read property multiple request with just one request.
            if (device.propertyProtocolServices.GetService(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_READ_PROP_MULTIPLE))
            {
                // The request names one object and one property, so the acknowledgement should
                // hold exactly one result with one value.
                BACnetOutPacket pkt = new BACnetOutPacket(
                        device,
                        APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_READ_PROP_MULTIPLE, device.bacnetDeviceObject.propObjectID.objectID,
                        PROPERTY_ID.PROP_MODEL_NAME);
                pkt.EncodeAndSendPacket();

                // 2. Wait for response packet
                BACnetInPacket incomingPkt = WaitForPacketErrorsNotTolerated(pkt);  // We are sent by this device.

                // 3. Get the Read Access Result List.
                ListReadAccessResultList ratList = incomingPkt.GetReadAccessResultList();

                // 4. Decision tree.
                if (ratList.results.Count == 1)
                {
                    ReadAccessResult rar = ratList.results.ElementAt(0);
                    if ((rar.objectIdentifier != null) && (rar.objectIdentifier.objectID.objectType ==
                        BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE))
                    {
                        if (rar.listOfResults.Count == 1)
                        {
                            ReadAccessPropertyResult prop = rar.listOfResults.ElementAt(0);
                            if (prop.property.propertyID == PROPERTY_ID.PROP_MODEL_NAME)
                            {
                                // The property ID alone is not enough. The decoder must also have
                                // produced a Model_Name value.
                                if (prop.property.GetType() == typeof(BACnetPropertyModelName))
                                {
                                    MarkDiagnosticSuccess(prop.property.ToString());
                                }
                                else
                                {
                                    MarkDiagnosticFailed("tpde00963 - Result was not a String");
                                }
                            }
                            else MarkDiagnosticFailed("tpde00964 - Resulting property ID was not Model Name");
                        }
                        else MarkDiagnosticFailed("tpde00965 - Result no results in value list");
                    }
                    else MarkDiagnosticFailed("tpde00966 - Result was not a Device Object");
                }
            }
            else
            {
                // The same request is still sent when support is not claimed, so the device's
                // actual reaction can be compared with its claim.
                BACnetOutPacket pkt = new BACnetOutPacket(
                        device,
                        APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_READ_PROP_MULTIPLE, device.bacnetDeviceObject.propObjectID.objectID,
                        PROPERTY_ID.PROP_MODEL_NAME);
                pkt.EncodeAndSendPacket();

                // 2. Wait for response packet
                ListReadAccessResultList ratList = new ListReadAccessResultList();
                BACnetInPacket pktIn = WaitForPacket();

                // 4. Decision tree.
                if (pktIn.messageAPDU.pduType == MessageTypeApp.PDU_TYPE.PDU_TYPE_REJECT)
                {
                    // An Unrecognized Service reject matches the claim of no support, so the test
                    // is ignored rather than passed.
                    if (pktIn.messageAPDU.pduRejectReason == APDURejectPDU.REJECT_REASON.REJECT_UNRECOGNIZED_SERVICE)
                    {
                        MarkDiagnosticIgnore("Read Property Multiple ACK Reject_Reason consistent");
                    }
                    else MarkDiagnosticFailed("tpde00967 - Expected 'Reject_Reason Unrecognized_Service");

                }
                else
                {
                    RespType rt = pktIn.ResponseAllocator();

                       

                    // A ComplexAck means the device does handle the service that its services
                    // table denies.
                    if (rt is RespTypeComplexAck)
                    {
                        MarkDiagnosticFailed("tpde00631 - Device indicated Read Property Multiple NOT supported, we should not have a ComplexAck response");
                    }
                    else
                    {
                        MarkDiagnosticFailed("tpde00632 - Unknown error condition");
                        // Any other reply type is unexpected in this branch, so it is also
                        // reported for follow-up.
                        Reports.MessageTodoBecauseSomeoneInTheFieldGotHere("m0900 - " + rt.ToString());
                    }
                }
            }
        }
    }
}
