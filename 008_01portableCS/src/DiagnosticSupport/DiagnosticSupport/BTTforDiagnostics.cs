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
        public const string transponderModelName = "BTT Transponder";

        public BACnetDevice device;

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
            string model = rt.GetBACnetProperty()?.ToString();
            if (model == null || !model.Contains(transponderModelName)) return null;
            return new BTTforDiagnostics(device);
        }
    }
}
