using BACnetLibrary;

namespace Diagnostics
{
    public partial class Diagnostic
    {
        /// <summary>
        /// WaitForPacket under the parameter names the Who-Is diagnostics spell (BITS_0045x, BITS_0046x, BITS_02001): the same
        /// positions as WaitForPacket(timeout, invokeID, badDecodeTolerated, timeoutsTolerated, errorReturnsTolerated,
        /// unconfirmedService, filterDevice), handed on to it. dataFromDevice = badDecodeTolerated; dataFromIUT = timeoutsTolerated
        /// (null on timeout, else TimeoutException); deviceMustStillBeOnline = errorReturnsTolerated; messageType = the unconfirmed
        /// service awaited; speciificDeviceToIgnore = filterDevice. timeout in ms, as a LingerTimer's remainingLingerTime.
        /// </summary>
        public BACnetInPacket WaitForPacket(int timeout, byte? invokeID, bool dataFromDevice, bool dataFromIUT, bool deviceMustStillBeOnline,
            APDUUnconfirmedService.UNCONFIRMED_SERVICE? messageType, BACnetDevice speciificDeviceToIgnore = null)
        {
            return WaitForPacket((uint)System.Math.Max(0, timeout), invokeID, badDecodeTolerated: dataFromDevice, timeoutsTolerated: dataFromIUT, errorReturnsTolerated: deviceMustStillBeOnline,
                unconfirmedService: messageType, filterDevice: speciificDeviceToIgnore);
        }
    }
}
