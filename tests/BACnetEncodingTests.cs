using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using BACnetLibrary;
using BaseLibrary;
using Xunit;
using static BACnetLibrary.BACnetEnums;
using static BACnetLibrary.MessageTypeApp;

namespace BACnet_Site_Auditor.Tests
{
    public class BACnetEncodingTests
    {
        /// <summary>
        /// The decoder is told every datagram came from here. A forwarded packet must still report
        /// the device that first sent it, which the BBMD case checks.
        /// </summary>
        static readonly myIPEndPoint from = new myIPEndPoint("127.0.0.1:47808");

        /// <summary>
        /// Bytes must be separated by exactly one space. A double or trailing space gives an empty
        /// item, which Convert.ToByte rejects.
        /// </summary>
        static byte[] Hex(string hex)
        {
            return hex.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        /// <summary>
        /// This decodes what was just encoded, so a field on which the encoder and decoder disagree
        /// shows up as a wrong value read back.
        /// </summary>
        static BACnetInPacket RoundTrip(BACnetOutPacket pkt)
        {
            return BACnetInPacket.Decode(pkt.ToBytes(), from);
        }

        [Fact]
        public void HandWorkedDatagramsDecode()
        {
            // I-Am, device 389001, max APDU 1476, no segmentation, vendor 777
            BACnetInPacket pkt = BACnetInPacket.Decode(Hex("81 0a 00 15 01 00 10 00 c4 02 05 ef 89 22 05 c4 91 03 22 03 09"), from);
            Assert.IsType<BVLCinfoOriginalUnicastNPDU>(pkt.bvlcInfo);
            APDUUnconfirmedServiceRequestIAm iam = Assert.IsType<APDUUnconfirmedServiceRequestIAm>(pkt.bacnetMessage);
            Assert.Equal(389001u, iam.deviceInstance);
            Assert.Equal(OBJECT_TYPE.OBJECT_DEVICE, iam.objectID.objectType);
            Assert.Equal(1476, iam.maxAPDU);
            Assert.Equal(BACnetPropertySegmentation.SEGMENTATION.NO_SEGMENTATION, iam.segmentation.segmentation);
            Assert.Equal((VendorID)777, iam.vendorID);

            // the same kind of I-Am forwarded by a BBMD from 127.0.0.2:47808, routed from network 5, MS/TP MAC 7
            pkt = BACnetInPacket.Decode(Hex("81 04 00 1e 7f 00 00 02 ba c0 01 08 00 05 01 07 10 00 c4 02 00 00 07 22 01 e0 91 00 21 05"), from);
            // The originating endpoint comes from the forwarded header, not from `from`, which is
            // 127.0.0.1.
            Assert.Equal(new myIPEndPoint("127.0.0.2:47808"), pkt.originatingIPEP);
            Assert.Equal(5, pkt.npci.sourceAdr.networkNumber);
            Assert.Equal(7, ((BACnetMACAddressMSTP)pkt.npci.sourceAdr.mac).value);
            iam = Assert.IsType<APDUUnconfirmedServiceRequestIAm>(pkt.bacnetMessage);
            Assert.Equal(7u, iam.deviceInstance);
            Assert.Equal(480, iam.maxAPDU);

            // ReadProperty ack: device 389001 model-name "ABC"
            pkt = BACnetInPacket.Decode(Hex("81 0a 00 17 01 00 30 05 0c 0c 02 05 ef 89 19 46 3e 74 00 41 42 43 3f"), from);
            APDUComplexAckReadProperty ack = Assert.IsType<APDUComplexAckReadProperty>(pkt.bacnetMessage);
            Assert.Equal(5, ack.invokeID);
            Assert.Equal(PROPERTY_ID.PROP_MODEL_NAME, ack.propertyID);
            Assert.Equal("ABC", ((BACnetDatatypeCharacterString)ack.property.GetBACnetApplicationData()).value);

            // Error: object / unknown-object
            APDUError error = Assert.IsType<APDUError>(BACnetInPacket.Decode(Hex("81 0a 00 0d 01 00 50 05 0c 91 01 91 1f"), from).bacnetMessage);
            Assert.True(error.Is(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_OBJECT, MessageTypeApp.ERROR_CODE.ERROR_CODE_UNKNOWN_OBJECT));

            // Network-Number-Is 5, configured
            NetworkMessageNetworkNumberIs nni = Assert.IsType<NetworkMessageNetworkNumberIs>(BACnetInPacket.Decode(Hex("81 0b 00 0a 01 80 13 00 05 01"), from).bacnetMessage);
            Assert.Equal(5, nni.networkNumber);
            Assert.True(nni.configured);

            // Read-BDT-Ack with one entry
            BVLCinfoReadBDTAck bdt = Assert.IsType<BVLCinfoReadBDTAck>(BACnetInPacket.Decode(Hex("81 03 00 0e 7f 00 00 01 ba c0 ff ff ff ff"), from).bvlcInfo);
            Assert.Equal(new myIPEndPoint("127.0.0.1:47808"), bdt.bdt.Single().ipEndPoint);
            Assert.Equal(IPAddress.Broadcast, bdt.bdt.Single().broadcastMask);
        }

        [Fact]
        public void RequestsEncodeToTheStandardsBytes()
        {
            // Only the first 12 bytes are compared; whatever ToArray returns after them is not
            // checked.
            Assert.Equal(Hex("81 0b 00 0c 01 20 ff ff 00 ff 10 08"), OutgoingMessages.WhoIs(new BACnetAddress(65535, new BACnetMACAddressBroadcast()), 255, null, null, true).ToArray().Take(12));
            // 4194303 is 2^22 − 1, the largest instance the 22-bit instance field of an object
            // identifier can hold.
            BuildBufferBase rp = OutgoingMessages.ReadProperty(null, 9, new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_DEVICE, 4194303, false), PROPERTY_ID.PROP_OBJECT_IDENTIFIER, null);
            // buildbuf is the whole working buffer, and ptr marks the end of what was written, so
            // only that much is compared.
            Assert.Equal(Hex("81 0a 00 11 01 04 00 05 09 0c 0c 02 3f ff ff 19 4b"), rp.buildbuf.Take(rp.ptr));
        }

        [Fact]
        public void EachMessageKindRoundTrips()
        {
            // A remote destination on network 5 makes the NPCI carry a destination address and hop
            // count, which the Who-Has case reads back as 7.
            BACnetAddress remote = new BACnetAddress(5, BACnetMACaddress.Factory("127.0.0.3:47809"));

            APDUUnconfirmedServiceRequestWhoIs whoIs = (APDUUnconfirmedServiceRequestWhoIs)RoundTrip(new BACnetOutPacket(new APDUUnconfirmedServiceRequestWhoIs(10, 20), remote, false, 7)).bacnetMessage;
            // 15 lies inside the requested range 10 to 20, and 21 lies above it.
            Assert.True(whoIs.Matches(15));
            Assert.False(whoIs.Matches(21));

            BACnetInPacket pkt = RoundTrip(new BACnetOutPacket(new APDUUnconfirmedServiceRequestWhoHas(null, null, null, "Zone Temp"), remote, false, 7));
            Assert.Equal((byte?)7, pkt.npci.hopCount);
            Assert.Equal(remote, pkt.npci.destinationAdr);
            Assert.Equal("Zone Temp", ((APDUUnconfirmedServiceRequestWhoHas)pkt.bacnetMessage).objectName);

            BACnetDatatypeObjectIdentifier av1 = new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_ANALOG_VALUE, 1, true);
            APDUUnconfirmedServiceRequestIHave iHave = (APDUUnconfirmedServiceRequestIHave)RoundTrip(new BACnetOutPacket(
                new APDUUnconfirmedServiceRequestIHave(new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_DEVICE, 12, true), av1, "Zone Temp"), null, true)).bacnetMessage;
            Assert.Equal(av1, iHave.objectID);

            APDUConfirmedServiceRequestReadProperty rp = (APDUConfirmedServiceRequestReadProperty)RoundTrip(new BACnetOutPacket(
                new APDUConfirmedServiceRequestReadProperty(200, av1, PROPERTY_ID.PROP_PRIORITY_ARRAY, 16), remote, false)).bacnetMessage;
            Assert.Equal(16u, rp.arrayIndex);
            Assert.Equal(200, rp.invokeID);

            APDUComplexAckReadProperty ack = (APDUComplexAckReadProperty)RoundTrip(new BACnetOutPacket(new APDUComplexAckReadProperty(3, av1,
                new BACnetProperty(PROPERTY_ID.PROP_PRESENT_VALUE, new BACnetDatatype[] { new BACnetDatatypeReal(21.5f) })), null, false)).bacnetMessage;
            Assert.Equal(21.5f, ((BACnetDatatypeReal)ack.property.GetBACnetApplicationData()).value);

            // Each ack, reject and abort is checked only on the one field that tells them apart.
            Assert.Equal(APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY, ((APDUSimpleAck)RoundTrip(new BACnetOutPacket(new APDUSimpleAck(4, APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY), null, false)).bacnetMessage).serviceChoice);
            Assert.Equal(APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE, ((APDURejectPDU)RoundTrip(new BACnetOutPacket(new APDURejectPDU(4, APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE), null, false)).bacnetMessage).rejectReason);
            Assert.Equal(MessageTypeApp.ABORT_REASON.SEGMENTATION_NOT_SUPPORTED, ((APDUAbort)RoundTrip(new BACnetOutPacket(new APDUAbort(4, MessageTypeApp.ABORT_REASON.SEGMENTATION_NOT_SUPPORTED, true), null, false)).bacnetMessage).abortReason);

            Assert.Equal(new ushort[] { 5, 6 }, ((NetworkMessageIAmRouterToNetwork)RoundTrip(new BACnetOutPacket(new NetworkMessageIAmRouterToNetwork(new List<ushort> { 5, 6 }), null, true)).bacnetMessage).networks);
            Assert.Equal(new ushort[] { 9 }, ((NetworkMessageRouterBusyToNetwork)RoundTrip(new BACnetOutPacket(new NetworkMessageRouterBusyToNetwork(new List<ushort> { 9 }), null, true)).bacnetMessage).networks);
            NetworkMessageRejectMessageToNetwork reject = (NetworkMessageRejectMessageToNetwork)RoundTrip(new BACnetOutPacket(new NetworkMessageRejectMessageToNetwork(NETWORK_REJECT_REASON.NOT_DIRECTLY_CONNECTED, 9), null, false)).bacnetMessage;
            Assert.Equal(9, reject.network);
            NetworkMessageInitializeRoutingTableAck rt = (NetworkMessageInitializeRoutingTableAck)RoundTrip(new BACnetOutPacket(new NetworkMessageInitializeRoutingTableAck(
                new List<RoutingTableEntry> { new RoutingTableEntry(5, 1, new byte[0]), new RoutingTableEntry(6, 2, new byte[] { 0xaa }) }), null, false)).bacnetMessage;
            // The entries must come back in order, and an empty port info must stay apart from a
            // one-byte one.
            Assert.Equal(new ushort[] { 5, 6 }, rt.routingTable.Select(e => e.networkNumber));
            Assert.Equal(new byte[] { 0xaa }, rt.routingTable[1].portInfo);

            List<FDTentry> fdt = ((BVLCinfoReadFDTAck)RoundTrip(new BACnetOutPacket(new BVLCinfoReadFDTAck(new List<FDTentry> { new FDTentry(new myIPEndPoint("127.0.0.9:47808"), 60, 30) }))).bvlcInfo).foreignDeviceTable;
            Assert.Equal(60, fdt.Single().time_to_live);
            Assert.Equal(BACNET_BVLC_RESULT.READ_FOREIGN_DEVICE_TABLE_NAK, ((BVLCinfoResult)RoundTrip(new BACnetOutPacket(new BVLCinfoResult(BACNET_BVLC_RESULT.READ_FOREIGN_DEVICE_TABLE_NAK))).bvlcInfo).resultCode);
        }

        /// <summary>
        /// Assert.Throws demands exactly ProtocolException, so a short or inconsistent datagram
        /// must not surface as an index error or any other type, derived types included.
        /// </summary>
        [Theory]
        [InlineData("81")]                                                     // shorter than a BVLC header
        [InlineData("82 0a 00 06 01 00")]                                      // not BACnet/IP
        [InlineData("81 0a 00 20 01 00 10 08")]                                // BVLC length is not the datagram's
        [InlineData("81 0a 00 08 02 00 10 08")]                                // NPDU version 2
        [InlineData("81 0a 00 0f 01 00 10 00 c4 02 05 ef 89 22 05")]           // I-Am cut short
        [InlineData("81 0a 00 0b 01 00 30 05 0c 0c 02")]                       // tag longer than the datagram
        public void MalformedDatagramsAreRejected(string hex)
        {
            Assert.Throws<ProtocolException>(() => BACnetInPacket.Decode(Hex(hex), from));
        }
    }
}
