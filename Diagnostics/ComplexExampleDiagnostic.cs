using BACnetLibrary;
using Reporters;
using BaseLibrary;
using GUILibrary;
using Diagnostics;

namespace Diagnostics
{
    /// <summary>
    /// The purpose of this diagnostic is to provide a skelton or template of how a stack of BACnet objects
    /// can be instantiated and used.
    /// </summary>
    public class DiagnosticBIT00000ComplexExample : Diagnostic
    {
        public string helpString = "http://wiki.diagtool.example/index.php?title=BIT00000";
        //*************************************************
        public DiagnosticBIT00000ComplexExample(BACnetLibrary.CommChannelBACnet bnm, GUILibrary.myTreeNode deviceTreeNode)
            : base(bnm, deviceTreeNode)
        {
            // Setup the labels for this Diagnostic.
            base.ConfigureDiagnosticLabels("BITS", "BIT00000", "Template for Shared (Public) Diagnostic", helpString);
        }
        //*************************************************
        protected override void Execute()
        {
            // Make sure the protocol revision of the device being tested is known.
            ConfirmProtocolRevisionRead(true);

            // First we choose what object to work with. Here we use a Multi-State Value.
            if (!ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE, false))
                throw new DiagnosticNotSupported("tpde00378 - Unsupported Object Type");

            BACnetDatatypeObjectIdentifier MultiStateValueObjectSelected = FindFirstDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE);
            if (MultiStateValueObjectSelected == null)
                throw new ExceptionDiagSkip("tpde00312 - Cannot find a suitable objects to test with");

            // Check/create support objects
            BACnetDatatypeObjectIdentifier AnalogOutputObjectSelected = FindSuitableObjectIDtoTest(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT);
            BACnetDatatypeObjectIdentifier AnalogOutputObjectSelected1 = FindFirstDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT);
            BACnetDatatypeObjectIdentifier AnalogOutputObjectSelected2 = FindNextDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT);
            if (AnalogOutputObjectSelected1 == null || AnalogOutputObjectSelected2 == null)
            {
                MarkDiagnosticSkippingTest("tpde00313 - Cannot find a suitable objects to test with");
                return;
            }

            // We can then instantiate the appropriate BACnet Object, here an Analog Output object.
            BACnetLibrary.BO_AnalogOutput ANALOG_OUTPUT1 = new BO_AnalogOutput(device, AnalogOutputObjectSelected1);

            BACnetLibrary.RespType rslt = ANALOG_OUTPUT1.ReadPropertyResp(PROPERTY_ID.PROP_PRESENT_VALUE, -1, true);
            if (rslt is RespTypeError)
            {

            }
            else
            {
                BACnetDatatype PVAsBACnetDatatype = rslt.GetBACnetDatatype();
                if (PVAsBACnetDatatype is BACnetDatatypeReal)
                {
                    BACnetDatatypeReal PVAsReal = PVAsBACnetDatatype as BACnetDatatypeReal;

                }
                else if (PVAsBACnetDatatype is BACnetDatatypeBoolean)
                {
                    BACnetDatatypeBoolean PVASBoolean = PVAsBACnetDatatype as BACnetDatatypeBoolean;
                }
                else // it is an Enumerated type and not currently used.
                {

                }
            }

            // We also instantiate a second object of the same type to test writes to.
            BO_AnalogOutput ANALOG_OUTPUT2 = new BO_AnalogOutput(device, AnalogOutputObjectSelected2);

            // The Out Of Service value is read and written back unchanged.
            RespType resp = ANALOG_OUTPUT2.ReadPropertyResp(PROPERTY_ID.PROP_OUT_OF_SERVICE, -1, false);
            BACnetDatatypeBoolean currentValue = resp.GetBACnetDatatypeBoolean();
            ANALOG_OUTPUT2.WritePropertyMultiple(PROPERTY_ID.PROP_OUT_OF_SERVICE, currentValue);

            //****************************************************
            // For this test we want to illustrate how to make a Multiple Property Write request to a device using a single BACnetOutPacket
            BACnetLibrary.BACnetOutPacket opkt = new BACnetOutPacket(device, APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_WRITE_PROP_MULTIPLE);
            opkt.SetDestinationAddress(device);  // Because the device has a network address

            opkt.SetObjectID(AnalogOutputObjectSelected1);
            opkt.SetPropertyID(PROPERTY_ID.PROP_OUT_OF_SERVICE);
            opkt.SetValueToWrite(new BACnetDatatypeBoolean(false), false);

            opkt.SetPropertyID(PROPERTY_ID.PROP_PRESENT_VALUE);
            opkt.SetValueToWrite(new BACnetDatatypeReal(34.5), false);

            opkt.EncodeAndSendPacket();

            // We then wait for an acknowledge to our request.
            RespType response = WaitForResponse();
            if (!(response is RespTypeSimpleAck))
            {
                MarkDiagnosticFailed("tpde00314 - Incorrect response received " + response.ToString());
                return;
            }

            //****************************************************
            // We want to test a failed write, so a NULL is written to the Priority Array. The device should fail this.
            RespType wrt_rslt = WriteBACnetPropertyResp(AnalogOutputObjectSelected, PROPERTY_ID.PROP_PRIORITY_ARRAY, new BACnetDatatypeNull(), 3);

            // We want to now confirm we got the right error response.
            RespType Response = wrt_rslt;

            // An Error PDU is expected.
            if (!(Response is RespTypeErrorPDU))
                throw new ExceptionDiagFail("tpde00315 - Diagnostic Failed because Error Response was expected");

            // If you need to get the ERROR CLASS and CODE you can access and Test it as follows.
            RespTypeErrorPDU errorPDU = Response as RespTypeErrorPDU;
            if (!errorPDU.Equals(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_WRITE_ACCESS_DENIED))
            {
                throw new ExceptionDiagFail("tpde00316 - wrong type of error PDU returned " + Response.ToString());
            }

            MarkDiagnosticSuccess();
        }
    }
}
