using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using static BACnetLibrary.MessageTypeApp;

// The Who-Has tests of 135.1 9.32 that DiagSetup lists beside those of Diagnostics.writable.cs
namespace Diagnostics
{

/// <summary>
/// Sends a Who-Has by name with a device range of one instance either side of the device, so the
/// device must answer.
/// </summary>
public class BC_9_32_1_5_A_WhoHasObjectNameWithIUTInsideoftheDeviceRange : Diagnostic
{
    public string helpString = "http://wiki.example/index.php?title=BC 9.32.1.5";

    public BC_9_32_1_5_A_WhoHasObjectNameWithIUTInsideoftheDeviceRange(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
        : base(apm, bnm, deviceTreeNode)
    {
        ConfigureDiagnosticLabels("BC 135.1", "9.32.1.5", "Who-Has Object Name, with IUT Inside of the Device Range", helpString);
    }

    protected override void Execute()
    {
        BACnetDatatypeCharacterString myDevice_name = ConfirmDeviceName();
        uint instance = device.bacnetDeviceObject.propObjectID.objectInstance;
        // Instance 0 would make instance - 1 wrap the unsigned value to 4294967295. The upper
        // bound keeps instance + 1 at 4194301 or below. Example: instance 1200 gives the range
        // 1199..1201.
        if (instance == 0 || instance > 4194300)
        {
            MarkDiagnosticSkippingTest("tpde01808 - Set your Device Instance to between 1 and 4194300 for this test.");
            return;
        }

        BACnetOutPacket bOutPkt = new BACnetOutPacket((BACnetRoute)new BACnetRouteBroadcastGlobal(device));
        bOutPkt.SetApplicationMessageFunction(BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS);
        bOutPkt.SetInstanceRange(instance - 1, instance + 1);
        bOutPkt.SetObjectName(myDevice_name);
        bOutPkt.EncodeAndSendPacket();

        BACnetInPacket inPkt = pktQueueToDiagnosticApplication.WaitForPacket(
                timeMillisec: fiveseconds,
                withCorrectAPDU: BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE);

        // Only the PDU type and the service choice are checked; the object in the I-Have is not
        // compared.
        if (inPkt.messageAPDU.pduType != BACnetLibrary.APDU.PDU_TYPE.UNCONFIRMED_SERVICE_REQUEST)
        {
            MarkDiagnosticFailed("tpde01809 - Unconfirmed Service Request not received");
            return;
        }

        if (inPkt.messageAPDU.unconfirmedServiceChoice != BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE)
        {
            MarkDiagnosticFailed("tpde01810 - Wrong unConfirmedServiceChoice in response: " + inPkt);
            return;
        }

        //PASS 99 9.32.1.5
        MarkDiagnosticSuccess();
    }
}

/// <summary>
/// Sends a Who-Has by name with a range that excludes the device, so the device must stay silent.
/// </summary>
public class BC_9_32_1_6_A_WhoHasObjectNameWithIUTOutsideoftheDeviceRange : Diagnostic
{
    public string helpString = "http://wiki.example/index.php?title=BC 9.32.1.6";

    public BC_9_32_1_6_A_WhoHasObjectNameWithIUTOutsideoftheDeviceRange(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
        : base(apm, bnm, deviceTreeNode)
    {
        ConfigureDiagnosticLabels("BC 135.1", "9.32.1.6", "Who-Has Object Name, with IUT Outside of the Device Range", helpString);
    }

    protected override void Execute()
    {
        BACnetDatatypeCharacterString myDevice_name = ConfirmDeviceName();
        uint instance = device.bacnetDeviceObject.propObjectID.objectInstance;

        BACnetOutPacket bOutPkt = new BACnetOutPacket((BACnetRoute)new BACnetRouteBroadcastGlobal(device));
        bOutPkt.SetApplicationMessageFunction(BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS);
        // Large instances get a range below the device and small ones a range above, so neither
        // end drops under zero. The device is always at least 3 outside the range. Example: 20000
        // gives 19744..19997, and 50 gives 53..306.
        if (instance > 10000)
            bOutPkt.SetInstanceRange(instance - 256, instance - 3);
        else
            bOutPkt.SetInstanceRange(instance + 3, instance + 256);
        bOutPkt.SetObjectName(myDevice_name);
        // Cleared right before sending so that only replies to this request are seen.
        ClearIncomingPacketQueue();
        bOutPkt.EncodeAndSendPacket();

        RespType respT = pktQueueToDiagnosticApplication.WaitForResponse(fiveseconds, true, false,
            withCorrectAPDU: BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE);
        // Only a timeout passes; any I-Have within five seconds fails.
        if (respT is RespTypeTimeout)
        {
            MarkDiagnosticSuccess();
        }
        else
        {
            MarkDiagnosticFailed("tpde01811 - No I-Have expected, but received: " + respT);
        }
    }
}

/// <summary>
/// Sends a Who-Has for the device's own object identifier with a range that starts exactly at the
/// device instance.
/// </summary>
public class BC_9_32_1_8_A_WhoHasObjectIDwithIUTDeviceInstanceEqualtotheLowLimitoftheDeviceRange : Diagnostic
{
    public string helpString = "http://wiki.example/index.php?title=BC 9.32.1.8";

    public BC_9_32_1_8_A_WhoHasObjectIDwithIUTDeviceInstanceEqualtotheLowLimitoftheDeviceRange(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
        : base(apm, bnm, deviceTreeNode)
    {
        ConfigureDiagnosticLabels("BC 135.1", "9.32.1.8", "Who-Has Object ID, with IUT Device Instance Equal to the Low Limit of the Device Range", helpString);
    }

    protected override void Execute()
    {
        uint instance = device.bacnetDeviceObject.propObjectID.objectInstance;
        // Keeps instance + 2 at 4194302 or below. Example: 4194300 gives the range
        // 4194300..4194302.
        if (instance > 4194300)
        {
            MarkDiagnosticSkippingTest("tpde01812 - Cannot set the range above your Device Instance. Make Device Instance less than " + 4194300);
            return;
        }

        BACnetOutPacket bOutPkt = new BACnetOutPacket((BACnetRoute)new BACnetRouteBroadcastGlobal(device));
        bOutPkt.SetApplicationMessageFunction(BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS);
        bOutPkt.SetObjectID(device.bacnetDeviceObject.propObjectID);
        bOutPkt.SetInstanceRange(instance, instance + 2);
        bOutPkt.EncodeAndSendPacket();

        BACnetInPacket inPkt = pktQueueToDiagnosticApplication.WaitForPacket(
                timeMillisec: fiveseconds,
                withCorrectAPDU: BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE);

        if (inPkt.messageAPDU.pduType != BACnetLibrary.APDU.PDU_TYPE.UNCONFIRMED_SERVICE_REQUEST)
        {
            MarkDiagnosticFailed("tpde01813 - Unconfirmed Service Request not received");
            return;
        }

        if (inPkt.messageAPDU.unconfirmedServiceChoice != BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE)
        {
            MarkDiagnosticFailed("tpde01814 - Wrong unConfirmedServiceChoice in response: " + inPkt);
            return;
        }

        //PASS 99 9.32.1.8
        MarkDiagnosticSuccess();
    }
}

/// <summary>
/// Sends a Who-Has by name with a range that ends exactly at the device instance.
/// </summary>
public class BC_9_32_1_9_A_WhoHasObjectNameWithIUTDeviceInstanceEqualtotheHighLimitoftheDeviceRange : Diagnostic
{
    public string helpString = "http://wiki.example/index.php?title=BC 9.32.1.9";

    public BC_9_32_1_9_A_WhoHasObjectNameWithIUTDeviceInstanceEqualtotheHighLimitoftheDeviceRange(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
        : base(apm, bnm, deviceTreeNode)
    {
        ConfigureDiagnosticLabels("BC 135.1", "9.32.1.9", "Who-Has Object Name, with IUT Device Instance Equal to the High Limit of the Device Range", helpString);
    }

    protected override void Execute()
    {
        BACnetDatatypeCharacterString myDevice_name = ConfirmDeviceName();
        uint instance = device.bacnetDeviceObject.propObjectID.objectInstance;
        // Instances 0 and 1 would make instance - 2 wrap the unsigned value. Example: 1 - 2 gives
        // 4294967295.
        if (instance < 2)
        {
            MarkDiagnosticSkippingTest("tpde01815 - Cannot set the range below your Device Instance. Make Device Instance more than 1");
            return;
        }

        BACnetOutPacket bOutPkt = new BACnetOutPacket((BACnetRoute)new BACnetRouteBroadcastGlobal(device));
        bOutPkt.SetApplicationMessageFunction(BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS);
        bOutPkt.SetInstanceRange(instance - 2, instance);
        bOutPkt.SetObjectName(myDevice_name);
        bOutPkt.EncodeAndSendPacket();

        BACnetInPacket inPkt = pktQueueToDiagnosticApplication.WaitForPacket(
                timeMillisec: fiveseconds,
                withCorrectAPDU: BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE);

        if (inPkt.messageAPDU.pduType != BACnetLibrary.APDU.PDU_TYPE.UNCONFIRMED_SERVICE_REQUEST)
        {
            MarkDiagnosticFailed("tpde01816 - Unconfirmed Service Request not received");
            return;
        }

        if (inPkt.messageAPDU.unconfirmedServiceChoice != BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE)
        {
            MarkDiagnosticFailed("tpde01817 - Wrong unConfirmedServiceChoice in response: " + inPkt);
            return;
        }

        //PASS 99 9.32.1.9
        MarkDiagnosticSuccess();
    }
}

/// <summary>
/// Sends a Who-Has, with no range, for the object identifier of a Device object at a neighbouring
/// instance. The device must not answer.
/// </summary>
public class BC_9_32_2_1_A_WhoHasObjectIDwithNoDeviceRange : Diagnostic
{
    public string helpString = "http://wiki.example/index.php?title=BC 9.32.2.1";

    public BC_9_32_2_1_A_WhoHasObjectIDwithNoDeviceRange(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
        : base(apm, bnm, deviceTreeNode)
    {
        ConfigureDiagnosticLabels("BC 135.1", "9.32.2.1", "Who-Has Object ID, with No Device Range, for an Object the IUT does not have", helpString);
    }

    protected override void Execute()
    {
        // an object identifier the device does not have: the instance after its own Device object's
        uint instance = device.bacnetDeviceObject.propObjectID.objectInstance;
        // Steps up normally and down at the top, so the value stays under 4194303. Example: 500
        // gives 501, and 4194302 gives 4194301. A device holds only its own Device object, so the
        // neighbour instance is absent.
        uint unknown = instance < 4194302 ? instance + 1 : instance - 1;

        BACnetOutPacket bOutPkt = new BACnetOutPacket((BACnetRoute)new BACnetRouteBroadcastGlobal(device));
        bOutPkt.SetApplicationMessageFunction(BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS);
        bOutPkt.SetObjectID(new BACnetDatatypeObjectIdentifier(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, unknown, false));
        // Cleared just before sending so that an I-Have from earlier traffic does not count.
        ClearIncomingPacketQueue();
        bOutPkt.EncodeAndSendPacket();

        RespType respT = pktQueueToDiagnosticApplication.WaitForResponse(fiveseconds, true, false,
            withCorrectAPDU: BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE);
        if (respT is RespTypeTimeout)
        {
            MarkDiagnosticSuccess();
        }
        else
        {
            MarkDiagnosticFailed("tpde01818 - No I-Have expected, but received: " + respT);
        }
    }
}

public class BC_9_32_2_2_A_WhoHasObjectIDwithNoDeviceRangeRemoteBroadcast : Diagnostic
{
    public string helpString = "http://wiki.example/index.php?title=BC 9.32.2.2";

    public BC_9_32_2_2_A_WhoHasObjectIDwithNoDeviceRangeRemoteBroadcast(myTreeNode deviceTreeNode)
        : base(deviceTreeNode)
    {
        ConfigureDiagnosticLabels("BC 135.1", "9.32.2.2", "Who-Has Object ID, with No Device Range, Remote Broadcast, for an Object the IUT does not have", helpString);
    }

    protected override void Execute()
    {
        // sent to the device's network as a remote broadcast (on its own network: a local broadcast)
        uint instance = device.bacnetDeviceObject.propObjectID.objectInstance;
        uint unknown = instance < 4194302 ? instance + 1 : instance - 1;

        BACnetOutPacket bOutPkt = new BACnetOutPacket((BACnetRoute)new BACnetRouteBroadcastGlobal(device));
        BACnetAddress remote = device.bacnetRoute.destinationAddressForNPCI;
        // A null NPCI destination leaves the packet as a local broadcast. Otherwise the broadcast
        // MAC on the device's network number is used.
        bOutPkt.npci.destinationAdr = remote == null ? null : new BACnetAddress(remote.networkNumber, new BACnetMACAddressBroadcast());
        // A hop count is set only when there is a routed destination, and 255 is the largest value
        // it can take.
        bOutPkt.npci.hopCount = remote == null ? null : (byte?)255;
        bOutPkt.SetApplicationMessageFunction(BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS);
        bOutPkt.SetObjectID(new BACnetDatatypeObjectIdentifier(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, unknown, false));
        ClearIncomingPacketQueue();
        bOutPkt.EncodeAndSendPacket();

        RespType respT = pktQueueToDiagnosticApplication.WaitForResponse(fiveseconds, true, false,
            withCorrectAPDU: BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE);
        if (respT is RespTypeTimeout)
        {
            MarkDiagnosticSuccess();
        }
        else
        {
            MarkDiagnosticFailed("tpde01819 - No I-Have expected, but received: " + respT);
        }
    }
}
}
