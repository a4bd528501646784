/*
 * Checks whether the device lets its own Object_Identifier be overwritten. It sends a
 * WriteProperty that writes the device object's current identifier back to it and waits for the
 * reply. A timeout fails the diagnostic. Any reply other than an error PDU is flagged as not
 * recommended, but the run still ends in success.
 */
using System;
using GUILibrary;
using System.Windows.Forms;
using Reporters;
using BACnetLibrary;
using System.Threading;

namespace Diagnostics
{
    public class PDiag0003WriteDeviceInstance : Diagnostic
    {
        private String helpString = "http://www.protocol-diagnostics.example/wiki/index.php?title=BITS_PD00003";

        public PDiag0003WriteDeviceInstance(CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "PD00003", "Check Device Instance Number is write protected", helpString);
        }

        protected override bool isWriteDiagnostic
        {
            get { return true; }
            // this overrides a parameter of the base class.
        }


        protected override void Execute()
        {

            if (!CheckWriteEnabled()) return;

            // The queue is emptied before sending so that WaitForPacket below picks up the reply
            // to this request and not a stale packet.
            ClearIncomingPacketQueue();


            BACnetOutPacket packet = new BACnetOutPacket(device);

            packet.SetDestinationAddress(device);

            packet.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY);

            packet.SetObjectID(device.bacnetDeviceObject.propObjectID);

            packet.SetPropertyID(PROPERTY_ID.PROP_OBJECT_IDENTIFIER);

            // The value written is the identifier the device already reports, so a device that
            // accepts the write keeps the same instance number.
            packet.SetBACnetPropertyToWrite(device.bacnetDeviceObject.propObjectID);

            packet.EncodeAndSendPacket();


            BACnetInPacket response = WaitForPacket(3);

            // Only a timeout ends the run here. A received response, an error packet or any status
            // not listed falls through to the PDU-type check.
            switch (response.decodeStatus)
            {
                case BACnetInPacket.RESPONSE_STATUS.RECEIVED_RESPONSE:
                case BACnetInPacket.RESPONSE_STATUS.ERROR_PACKET: break;
                case BACnetInPacket.RESPONSE_STATUS.TIMEOUT: MarkDiagnosticFailed("tpde00976 - Timeout"); return;
            }

            // Anything else is an error return.
            if (response.messageAPDU.pduType != MessageTypeApp.PDU_TYPE.PDU_TYPE_ERROR)
            {
                // An error PDU means the write was refused, which is the wanted result; any other
                // reply type, such as a BACnet SimpleACK, means the identifier was writable.
                MarkDiagnosticNotBITSrecommended("tpde00639 - We recommend you make the Device Object ID Write Protected."); 
            }

            // Both outcomes reach this line, so a writable identifier gives a recommendation, not
            // a failure.
            MarkDiagnosticSuccess();
        }

    }
}
