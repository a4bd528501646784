/*
 * Two malformed-request tests. Each clears the inbound queue, then sends a ReadProperty for the
 * device object's Object_Name with a deliberately wrong tag encoding: the ordinary tag in A and
 * the 8-bit tag in B. Each waits up to 5000 ms for a reply. A test passes only if a Reject PDU
 * arrives with one of four listed reasons. A timeout or an undecodable packet fails at once, and
 * any other PDU type fails too.
 */
using BACnetLibrary;
using GUILibrary;

namespace Diagnostics
{
	public class BC_9_13_4_3_A_InvalidTag : Diagnostic
	{
		public string helpString = "http://www.wiki.example/index.php?title=BACnet_Conformance_9.13.4.3-A";

		public BC_9_13_4_3_A_InvalidTag(CommChannelBACnet bnm,myTreeNode deviceTreeNode)
			: base(bnm,deviceTreeNode)
		{
			ConfigureDiagnosticLabels("BC 135.1","9.13.4.3-A", "Invalid Tag for Property", helpString);
		}

		protected override void Execute()
		{
			// Clearing first means the wait below sees only packets that arrive after this point,
			// so a leftover packet cannot be taken for the reply.
			ClearIncomingPacketQueue();

			BACnetOutPacket outPkt = new BACnetOutPacket(device);
			outPkt.SetDestinationAddress(device);
			outPkt.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
			outPkt.SetObjectID(device.bacnetDeviceObject.propObjectID); // BACnet Device
			outPkt.SetPropertyID(PROPERTY_ID.OBJECT_NAME);
			// The tag is corrupted after the object and property are set and before encoding, so
			// the bad tag goes out in the sent packet.
			outPkt.ForceErrorWrongTagNumber();
			outPkt.EncodeAndSendPacket();

			// Read Back
			BACnetInPacket inPkt = WaitForPacket(5000);

			// There is no default case, so any other decode status falls through to the PDU check.
			switch (inPkt.decodeStatus)
			{
				case BACnetInPacket.RESPONSE_STATUS.SUCCESS:
					break;
				case BACnetInPacket.RESPONSE_STATUS.TIMEOUT:
					MarkDiagnosticFailed("tpde00043-Timeout");
					return;
				case BACnetInPacket.RESPONSE_STATUS.BAD_PACKET:
					MarkDiagnosticFailed("tpde00014-Bad BACnet Packet Returned");
					return;
			}

			switch(inPkt.messageAPDU.pduType)
			{
				case MessageTypeApp.PDU_TYPE.REJECT:
					// Any of these four reasons counts as a correct rejection. Any other reason
					// fails, and the reason is put in the message.
					switch (inPkt.messageAPDU.pduRejectReason)
					{
						case APDURejectPDU.REJECT_REASON.INVALID_PARAMETER_DATA_TYPE:
						case APDURejectPDU.REJECT_REASON.INVALID_TAG:
						case APDURejectPDU.REJECT_REASON.MISSING_REQUIRED_PARAMETER:
						case APDURejectPDU.REJECT_REASON.PARAMETER_OUT_OF_RANGE:
							MarkDiagnosticSuccess();
							break;
						default:
							MarkDiagnosticFailed("tpde00959 - Reject PDU received, but illegal reason given: " + inPkt.messageAPDU.pduRejectReason.ToString());
							break;
					}
					break;
				// An error or acknowledgement reply fails, because only a reject is accepted.
				default:
					MarkDiagnosticFailed("tpde00960 - Incorrect PDU Type in response: " + inPkt.messageAPDU.pduType.ToString());
					break;
			}
		}
	}

	/// <summary>
	/// Same steps as the A test, except for the 8-bit tag corruption and the message codes.
	/// </summary>
	public class BC_9_13_4_3_B_Invalid8BitTag : Diagnostic
	{
		public string helpString = "http://www.wiki.example/index.php?title=BACnet_Conformance_9.13.4.3-B";

		public BC_9_13_4_3_B_Invalid8BitTag(CommChannelBACnet bnm, myTreeNode deviceTreeNode)
			: base(bnm, deviceTreeNode)
		{
			ConfigureDiagnosticLabels("BC 135.1", "9.13.4.3-B", "Invalid (8 bit) Tag for Property", helpString);
		}

		protected override void Execute()
		{
			ClearIncomingPacketQueue();

			BACnetOutPacket outPkt = new BACnetOutPacket(device);
			outPkt.SetDestinationAddress(device);
			outPkt.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
			outPkt.SetObjectID(device.bacnetDeviceObject.propObjectID); // BACnet Device
			outPkt.SetPropertyID(PROPERTY_ID.OBJECT_NAME);
			// This forces the wrong 8-bit tag number in place of the ordinary tag error used by
			// the A test.
			outPkt.ForceErrorWrong8BitTagNumber();
			outPkt.EncodeAndSendPacket();

			// Read Back
			BACnetInPacket inPkt = WaitForPacket(5000);

			switch (inPkt.decodeStatus)
			{
				case BACnetInPacket.RESPONSE_STATUS.SUCCESS:
					break;
				case BACnetInPacket.RESPONSE_STATUS.TIMEOUT:
					MarkDiagnosticFailed("tpde00013-Timeout");
					return;
				case BACnetInPacket.RESPONSE_STATUS.BAD_PACKET:
					MarkDiagnosticFailed("tpde00170-Bad BACnet Packet Returned");
					return;
			}

			switch (inPkt.messageAPDU.pduType)
			{
				case MessageTypeApp.PDU_TYPE.REJECT:
					switch (inPkt.messageAPDU.pduRejectReason)
					{
						case APDURejectPDU.REJECT_REASON.INVALID_PARAMETER_DATA_TYPE:
						case APDURejectPDU.REJECT_REASON.INVALID_TAG:
						case APDURejectPDU.REJECT_REASON.MISSING_REQUIRED_PARAMETER:
						case APDURejectPDU.REJECT_REASON.PARAMETER_OUT_OF_RANGE:
							MarkDiagnosticSuccess();
							break;
						default:
							MarkDiagnosticFailed("tpde00961 - Reject PDU received, but illegal reason given: " + inPkt.messageAPDU.pduRejectReason.ToString());
							break;
					}
					break;
				default:
					MarkDiagnosticFailed("tpde00962 - Incorrect PDU Type in response: " + inPkt.messageAPDU.pduType.ToString());
					break;
			}
		}
	}

}
