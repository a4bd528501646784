// STAND-IN: the BACnet Test Transponder (BTT) is a device this build does not have; see the class summary.
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;

namespace DiagnosticPrivate
{
    /// <summary>
    /// A BTT transponder (a helper device placed on the far side of a router under test) as the router diagnostics use it.
    /// We have no transponder and no back-channel to one: Factory answers only for a device that reads back as a
    /// "BTT Transponder" model, so the callers end in their own "requires a BTT transponder" handling.
    /// </summary>
    public class BTTforDiagnostics
    {
        /// <summary>
        /// Factory matches with Contains, so any model name that has this text anywhere in it
        /// qualifies, not only an exact match.
        /// </summary>
        public const string transponderModelName = "BTT Transponder";

        public BACnetDevice device;

        /// <summary>
        /// Private, so every instance comes from Factory and has passed the model-name check.
        /// </summary>
        BTTforDiagnostics(BACnetDevice device)
        {
            this.device = device;
        }

        /// <summary>
        /// The transponder behind device, or null if the device does not answer or is not a BTT transponder
        /// </summary>
        public static BTTforDiagnostics Factory(BACnetDevice device)
        {
            if (device == null) return null;
            RespType rt = device.ReadPropertyResp(PROPERTY_ID.PROP_MODEL_NAME, -1, true);
            // A response without a property value gives null here and is treated the same as a
            // device that is not a transponder.
            string model = rt.GetBACnetProperty()?.ToString();
            if (model == null || !model.Contains(transponderModelName)) return null;
            return new BTTforDiagnostics(device);
        }

        public BO_DeviceObject bacnetDeviceObject
        {
            // Follows the public device field, so reassigning device changes what this returns.
            get { return device.bacnetDeviceObject; }
        }

        public BACnetRoute bacnetRoute
        {
            get { return device.bacnetRoute; }
        }

        /// <summary>
        /// Whether the transponder saw the message described (service, network message type and network, time window...).
        /// We have no back-channel to ask a transponder, so nothing can be confirmed: false.
        /// </summary>
        public bool ConfirmBTTsaw(params object[] what)
        {
            // Every call returns false, so any check that needs a transponder confirmation never
            // passes.
            return false;
        }

        /// <summary>
        /// Whether the transponder saw the network message for each network of list (Router-Busy-To-Network to several DNETs): false, as above
        /// </summary>
        public bool ConfirmBTTsaw(MessageTypeNet.NETWORK_MESSAGE_TYPE messageType, int networkNumber, System.Collections.Generic.List<ushort> list)
        {
            return false;
        }

        /// <summary>
        /// Would make the transponder send a network message; we have no back-channel to a transponder
        /// </summary>
        public bool BTTtoSendNetworkMessage(MessageTypeNet.NETWORK_MESSAGE_TYPE messageType, int networkNumber)
        {
            // Throws instead of returning false, so callers must handle NotSupportedException; no
            // value is ever returned.
            throw new System.NotSupportedException("m3103 - No back-channel to the BTT transponder: cannot make it send " + messageType);
        }

        /// <summary>
        /// Would make the transponder act as a router to networkNumber (and say whether it did); we have no back-channel to a transponder
        /// </summary>
        public bool BTTtoActAsRouterToNetwork(int networkNumber)
        {
            throw new System.NotSupportedException("m3104 - No back-channel to the BTT transponder: cannot make it route to " + networkNumber);
        }
    }
}
