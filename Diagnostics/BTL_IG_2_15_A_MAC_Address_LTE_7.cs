/*
 * Makes this tool look like a router to an unused network number, then sends the device seven
 * ReadProperty requests for Model_Name. Each request claims a source on that network with a MAC
 * address of 1 to 7 bytes. Every request must get a non-error reply within 5000 ms. If a reply
 * carries a DADR, it must equal the claimed source address. Success is marked only after all seven
 * lengths pass.
 */
using System;
using BACnetLibrary;
using Reporters;
using GUILibrary;
using System.Windows.Forms;


namespace Diagnostics
{
  public class BTL_IG_2_15_A_MAC_Address_LTE_7: Diagnostic
  {
    public string helpString = WIKI_URL + "Todo";

    public BTL_IG_2_15_A_MAC_Address_LTE_7(CommChannelBACnet bnm, myTreeNode deviceTreeNode)
      : base(bnm, deviceTreeNode)
    {
      ConfigureDiagnosticLabels("BTL IG", "2.15-A", "MAC Address lengths from 1 to 7 bytes", helpString);
      requiresDeviceObject = false;
      approximateDurationSeconds = 3 * 3;
    }

    protected override void Execute()
    {
      Log("The BTL Implementation Guide specifies 6, but the specification says 7 (for LonWorks case)", true);

      ushort nn;
      try
      {
        // If FindUnusedNetworkNumber throws, the test is skipped rather than failed.
        nn = FindUnusedNetworkNumber();
      }
      catch (Exception)
      {
        MarkDiagnosticSkippingTest("tpde00791 - Failed to read Routing Table from router, skipping test");
        return;
      }

      // Standalone routers are excluded; the test only targets devices that are not routers.
      if (bacnetNode is BACnetRouter)
      {
        // Cannot do this test, since we are using it as a router ourselves
        MarkDiagnosticIgnore("tpde01260 - This test is not for standalone BACnet Routers");
        return;
      }

      // The Device object's identifier is needed as the target of every ReadProperty below.
      if (device.bacnetDeviceObject == null || device.bacnetDeviceObject.propObjectID == null)
      {
        MarkDiagnosticFailed("tpde00793 - Device " + device + " does not have an Object ID property, yet it is not a router.");
        return;
      }
      // The queue is opened before anything is sent, so that replies are captured for
      // pq.WaitForResponse. It is disposed when the block ends.
      using (PacketQueue pq = new PacketQueue(device.bacnetManager, "BTL IG 2.15-A"))
      {
        Log(string.Format("Sending I-Am-Router-To-Network to make this {0} appear as a router to Network Number " + nn, Application.ProductName), true);
        Reports.MessageTodo("m2218 - This (illegal) global bcast filters through CC router (badly)", 0);
        // I-Am-Router-To-Network is sent as a local broadcast on the device's channel and names
        // only network nn.
        BACnetOutPacket bop = new BACnetOutPacket(device.bacnetManager,
          new BACnetRouteBroadcastLocal(device.bacnetRoute.commChannel),
          MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK);
        bop.networkMessage.AddNetworkNumber(nn);
        bop.EncodeAndSendPacket();

        // Loop thru 1 MAC address to 7 MAC addresses
        for (var numberOfMacBytes = 1; numberOfMacBytes <= 7; numberOfMacBytes++)
        {
          ClearIncomingPacketQueue();

          BACnetOutPacket bop2 = new BACnetOutPacket(device);
          bop2.SetDestinationAddress(device);
          // Only the first numberOfMacBytes bytes are used. For example, with 3, sa is
          // {1,2,3,0,0,0,0} and the MAC address is 01-02-03.
          var sa = new byte[7];                           // max that could have been sent
          for (var j = 0; j < numberOfMacBytes; j++) sa[j] = (byte)(j + 1);
          ADR deviceAdr = new ADR(nn, new BACnetMACAddressByteArray(sa, 0, numberOfMacBytes));
          bop2.SetSourceAddress(deviceAdr);
          bop2.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
          bop2.SetObjectID(device.bacnetDeviceObject.propObjectID);
          bop2.SetPropertyID(PROPERTY_ID.MODEL_NAME);

          Log(string.Format("Sending packet to [{0}] as if it is coming from BACnet Address [{1}]",
            device, deviceAdr), true);
          var iid = bop2.EncodeAndSendConfirmedServicePacket();
          // Waits up to 5000 ms for the reply matching this invoke ID.
          var r1 = pq.WaitForResponse(5000, false, false, false, iid);   

          // Any error reply, not only a timeout, ends the test as failed.
          if (r1 is RespTypeError)
          {
            MarkDiagnosticFailed(string.Format("tpde01056 - Timeout trying to read [{0}], response was [{1}]", bop2, r1));
            return;
          }

          // A reply without a DADR is accepted without an address check.
          if (r1.bacnetInPacket.npci.dadr != null)  
          {
            // This packet came back via the router, and the router has added the Source NPCI (it's supposed to)
            if (r1.bacnetInPacket.npci.dadr.Equals(deviceAdr))
            {
              Log(string.Format("Good response containing DADR [{0}] received", r1.bacnetInPacket.npci.dadr), true);
            }
            else
            {
              MarkDiagnosticFailed(string.Format("Bad response containing DADR [{0}] received", r1.bacnetInPacket.npci.dadr));
              return;
            }
          }
        }
      }
      MarkDiagnosticSuccess();
    }
  }
}
