// OutgoingMessages: one-call builders for the datagrams the program sends. Each returns a BuildBufferBase whose ptr is the
// datagram length, ready for OurSocket.OurSendTo / PhysChannelUDP.Broadcast. destination is the NPCI DNET/DADR
// (null = the local network); broadcast picks Original-Broadcast-NPDU over Original-Unicast-NPDU.
using System;
using System.Collections.Generic;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;

namespace BACnetLibrary
{
    public static class OutgoingMessages
    {
        public static BuildBufferBase Build(MessageType message, BACnetAddress destination, bool broadcast, int hopCount = 255)
        {
            return new BACnetOutPacket(message, destination, broadcast, (byte)Math.Max(0, Math.Min(255, hopCount))).Encode();
        }

        /// <summary>
        /// Who-Is, for all devices (low/high null) or the instance range low..high
        /// </summary>
        public static BuildBufferBase WhoIs(BACnetAddress destination, int hopCount, uint? low, uint? high, bool broadcast)
        {
            return Build(new APDUUnconfirmedServiceRequestWhoIs(low, high), destination, broadcast, hopCount);
        }

        public static BuildBufferBase IAm(BACnetDatatypeObjectIdentifier deviceID, int maxAPDU, BACnetPropertySegmentation.SEGMENTATION segmentation, VendorID vendorID,
            BACnetAddress destination, bool broadcast)
        {
            return Build(new APDUUnconfirmedServiceRequestIAm(new BACnetPropertyObjectIdentifier(deviceID), maxAPDU, new BACnetPropertySegmentation(segmentation), vendorID),
                destination, broadcast);
        }

        public static BuildBufferBase WhoHas(uint? low, uint? high, BACnetDatatypeObjectIdentifier objectID, string objectName, BACnetAddress destination, bool broadcast)
        {
            return Build(new APDUUnconfirmedServiceRequestWhoHas(low, high, objectID, objectName), destination, broadcast);
        }

        /// <summary>
        /// ReadProperty request (confirmed, expecting reply), max APDU 1476, no segmentation accepted
        /// </summary>
        public static BuildBufferBase ReadProperty(BACnetAddress destination, byte invokeID, BACnetDatatypeObjectIdentifier objectID, PROPERTY_ID propertyID, uint? arrayIndex)
        {
            return Build(new APDUConfirmedServiceRequestReadProperty(invokeID, objectID, propertyID, arrayIndex), destination, false);
        }

        public static BuildBufferBase WhoIsRouterToNetwork(ushort? network, bool broadcast)
        {
            return Build(new NetworkMessageWhoIsRouterToNetwork(network), null, broadcast);
        }

        public static BuildBufferBase WhatIsNetworkNumber(bool broadcast)
        {
            return Build(new NetworkMessageWhatIsNetworkNumber(), null, broadcast);
        }

        /// <summary>
        /// Initialize-Routing-Table with no ports: asks the router (through destination, if remote) for its routing table
        /// </summary>
        public static BuildBufferBase InitializeRoutingTableQuery(BACnetAddress destination)
        {
            return Build(new NetworkMessageInitializeRoutingTable(), destination, false);
        }

        public static BuildBufferBase ReadBDT()
        {
            return new BACnetOutPacket(new BVLCinfoReadBDT()).Encode();
        }

        public static BuildBufferBase ReadFDT()
        {
            return new BACnetOutPacket(new BVLCinfoReadFDT()).Encode();
        }

        public static BuildBufferBase RegisterForeignDevice(ushort timeToLive)
        {
            return new BACnetOutPacket(new BVLCinfoRegisterForeignDevice(timeToLive)).Encode();
        }
    }

    /// <summary>
    /// Sends without waiting, for diagnostics that take the answer from their own PacketQueue
    /// </summary>
    public static class BACnetUtil
    {
        /// <summary>
        /// Initialize-Routing-Table with no ports (a query for the routing table) to the router at route
        /// </summary>
        public static void SendInitRoutingTable(this BACnetRoute route)
        {
            BACnetManager mgr = route?.commChannel?.bacnetManager;
            if (mgr == null) return;
            mgr.Send(route, OutgoingMessages.InitializeRoutingTableQuery(route.destinationAddressForNPCI));
        }

        /// <summary>
        /// ReadProperty to the device without waiting (index -1: the whole value); the answer goes to the PacketQueues.
        /// Returns the invoke id.
        /// </summary>
        public static byte SendReadProperty(BACnetDevice device, BACnetDatatypeObjectIdentifier objectID, PROPERTY_ID propertyID, int index = -1)
        {
            return new BACnetOutPacket(device, objectID, propertyID, index).EncodeAndSendConfirmedServicePacket();
        }

        /// <summary>
        /// ReadPropertyMultiple of one property to the device without waiting; the answer goes to the PacketQueues. Returns the invoke id.
        /// </summary>
        public static byte SendReadPropertyMultiple(BACnetDevice device, BACnetPropertyObjectIdentifier objectID, PROPERTY_ID propertyID, int index = -1)
        {
            BACnetOutPacket pkt = new BACnetOutPacket(device, objectID, propertyID, index);
            pkt.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROP_MULTIPLE);
            return pkt.EncodeAndSendConfirmedServicePacket();
        }
    }
}
