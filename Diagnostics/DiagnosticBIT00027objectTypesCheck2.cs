/*
 * Reads the device's Protocol_Object_Types_Supported property and, for each type listed, looks for
 * at least one object of that type in the device's object list. The object list must be read
 * first, because the search runs over device.propertyObjectList. Each missing type is recorded as
 * a skipped check and counted. Success is marked only when that count ends at zero, so one missing
 * type leaves the diagnostic without a success mark. A reply that is not a ComplexAck to a
 * ReadProperty fails at once.
 */
using BACnetLibrary;
using System;
using BaseLibrary;
using GUILibrary;
using Reporters;
using System.ComponentModel.Design;
using System.Linq;

namespace Diagnostics
{
    public class DiagnosticBIT00027objectTypesCheck2 : Diagnostic
    {
        public string helpString = "http://wiki.diagtool.example/index.php?title=BIT00027";
        public DiagnosticBIT00027objectTypesCheck2(CommChannelBACnet bnm, myTreeNode device)
            : base(bnm, device)
        {
            // Setup the labels for this Diagnostic.
            base.ConfigureDiagnosticLabels("BITS", "BIT00027", "Check that there is at least one of each type of supported Object Type", helpString);
        }
        protected override void Execute()
        {
            ConfirmObjectListRead();

            // test that there is an instance of each type of support object.
            this.ClearIncomingPacketQueue();
            int objectsMissing = 0;
            BACnetOutPacket opktGetProtocolServices = new BACnetOutPacket(device, device.bacnetDeviceObject.propObjectID, PROPERTY_ID.PROP_PROTOCOL_OBJECT_TYPES_SUPPORTED);
            // Write the packet and send it and wait for a response
            BACnetInPacket rslt;
            // The invoke ID returned by the send lets the wait pick out the reply to this request
            // from other traffic, with a 5000 ms limit.
            byte invokeID = opktGetProtocolServices.EncodeAndSendConfirmedServicePacket();
            rslt = pktQueueToDiagnosticApplication.WaitForPacket(5000, invokeID: invokeID);
            // handle the response
            if (rslt.messageAPDU.pduType != MessageTypeApp.PDU_TYPE.PDU_TYPE_COMPLEX_ACK)
            {
                MarkDiagnosticFailed(" tpde00327 - Expected a Complex ACK response");
                return;
            }
            // A ComplexAck for a different confirmed service is not the answer to this read.
            if (rslt.messageAPDU.confirmedServiceChoice_local != APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_READ_PROPERTY)
            {
                MarkDiagnosticFailed("tpde00326 - Did not receive a response to the read attempt");
                return;
            }
            BACnetPropertyObjectTypesSupported supportedTypes = rslt.messageAPDU.bacnetProperty as BACnetPropertyObjectTypesSupported;
            if (supportedTypes == null)
                throw new ExceptionDiagFail("tpde00490 - Response did not contain expected BACnet Property");
            // go through supported types and make sure the objects are present in the device
            foreach (BACnetEnums.OBJECT_TYPE ot in supportedTypes.objectTypesSupportedList)
            {

                // FirstOrDefault gives null when no listed object has type ot. For example,
                // supported types {analog input, schedule} with only analog inputs present give
                // one skip message and objectsMissing 1.
                BACnetDatatype bojectA = device.propertyObjectList.values.FirstOrDefault(d => (d as BACnetDatatypeObjectIdentifier).objectType == ot);
                if(bojectA == null)
                {
                    MarkDiagnosticSkippingTest("tpde00325 - Device does not contain a BACnet Object of type " + ot.ToString());
                    ++objectsMissing;
                    continue;
                }
            }
            if (objectsMissing == 0)
                MarkDiagnosticSuccess();
        }
    }
}
