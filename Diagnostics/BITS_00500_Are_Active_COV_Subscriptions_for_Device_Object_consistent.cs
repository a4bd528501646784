/*
 * Checks that the device object's Active_COV_Subscriptions property is present exactly when
 * SubscribeCOV or SubscribeCOVProperty is listed as supported. Support for either service is ORed
 * into one flag, and then a single read of the property is judged against that flag. With support,
 * only a ComplexAck passes. Without support, only an Error PDU of class PROPERTY and code
 * UnknownProperty passes; any other error, or a successful read, fails.
 */
using System;
using BACnetLibrary;
using DiagnosticPrivate;
using BaseLibrary;
using Diagnostics;
using System.Windows.Forms;
using Reporters;
using GUILibrary;
using DiagnosticSupport;

namespace Diagnostics
{
    public class BITS_00500_Are_Active_COV_Subscriptions_for_Device_Object_consistent : DiagnosticNew
    {
        public BITS_00500_Are_Active_COV_Subscriptions_for_Device_Object_consistent(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {

        }

        protected override void Execute()
        {
            bool supportsProtocol = false;

            // Either service is enough on its own; for example, SubscribeCOVProperty alone sets
            // the flag.
            supportsProtocol |= ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.subscribeCOV, false);
            supportsProtocol |= ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.subscribeCOVProperty, false);
            if (supportsProtocol)
            {
                Log("COV_SUBSCRIBE or COV_SUBSCRIBE_PROPERTY is supported, so we expect the Device Object to have a Active_COV_Subscriptions property");
            }
            else
            {
                Log("COV_SUBSCRIBE or COV_SUBSCRIBE_PROPERTY are not supported, so there should be no Active_COV_Subscriptions property");
            }


            // The property is read in both cases. The flag only decides how the response is
            // judged.
            RespType resp = device.ReadPropertyResp(PROPERTY_ID.PROP_ACTIVE_COV_SUBSCRIPTIONS, -1, augmentErrorDetails: false);

            if (supportsProtocol)
            {
                if (resp is RespTypeComplexAck)
                {
                    Log("Received Active COV Subscription list OK");
                    MarkDiagnosticSuccess();
                    return;
                }
                // Any response other than a ComplexAck fails here, including an Error PDU.
                MarkDiagnosticFailed("Active_COV_Subscriptions property expected because COV is supported, unexpected response: " + resp.ToString());
                return;
            }
            if (resp is RespTypeErrorPDU)
            {
                string errorDetails;
                // An error with a different class or code fails the test and reports the whole
                // response.
                if (resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UnknownProperty, out errorDetails))
                {
                    Log(string.Format("Error PDU [{0}] received, as expected", resp));
                    MarkDiagnosticSuccess();
                }
                else MarkDiagnosticFailed("tpde00619 - Unexpected response: " + resp.ToString());
            }
            else
            {
                // Reached for any response that is not an Error PDU, such as a ComplexAck.
                MarkDiagnosticFailed("tpde00851 - We do not expect a successful response because Protocol_Services_Supported shows COV is not supported on this device!");
            }
        }
    }
}
