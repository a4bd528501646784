/*
 * Runs BACnet conformance diagnostics against one device: write tests that send deliberately
 * invalid writes, and Who-Has tests. Each class sets its labels in the constructor, then Execute
 * sends a request, reads the reply and reports a single outcome through the base-class Mark*
 * methods, or fails by throwing ExceptionDiagFail. The write tests override isWriteDiagnostic to
 * true and begin with CheckWriteEnabled. The Who-Has tests send Who-Has by object ID or by object
 * name, and pass on an I-Have reply, except the out-of-range test, which needs silence. Classes
 * derived from Diagnostic take an AppManager and a CommChannelBACnet; those derived from
 * DiagnosticOld take only the tree node.
 */
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using static BACnetLibrary.MessageTypeApp;

namespace Diagnostics
{

/// <summary>
/// Picks a multi-state object and reads the length of its State_Text array. It then writes
/// State_Text at index 4566 through the WritePropertyMultiple helper and reads the length again;
/// the test passes only if the length reply is unchanged.
/// </summary>
public class BC_9_23_2_5_A_WritingArrayPropertieswithanArrayIndexthatisOutofRange : Diagnostic
{
    /// <summary>
    /// Passed to ConfigureDiagnosticLabels as the help reference for this test; each class in this
    /// file has its own copy.
    /// </summary>
    public string helpString = "http://wiki.example/index.php?title=BC 9.23.2.5";

    public BC_9_23_2_5_A_WritingArrayPropertieswithanArrayIndexthatisOutofRange(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
        : base(apm, bnm, deviceTreeNode)
    {
        // The arguments are the standard name, the clause number, the display title and the help
        // reference, in that order; the other classes pass them the same way.
        ConfigureDiagnosticLabels("BC 135.1", "9.23.2.5", "Write Property Multiple - Array Properties with an Array Index that is Out of Range", helpString);
    }

    /// <summary>
    /// Flags this diagnostic as one that writes to the device. Execute still calls
    /// CheckWriteEnabled itself before sending anything.
    /// </summary>
    protected override bool isWriteDiagnostic
    {
        get { return true; }
    }

    protected override void Execute()
    {

        // When writing is not enabled, Execute returns here without marking any outcome itself.
        if (!CheckWriteEnabled()) return;
        // Despite its name, this holds the identifier of the multi-state object under test, not
        // the device object.
        BACnetLibrary.BACnetDatatypeObjectIdentifier myDevice;
        // Object types are tried in a fixed order: Multi-State Input, then Multi-State Output,
        // then Multi-State Value. The first supported type wins, even if no instance of it is
        // found later.
        if (ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_INPUT, false))
        {
            myDevice = FindFirstDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_INPUT);
        }
        else if (ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT, false))
        {
            myDevice = FindFirstDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT);
        }
        else if (ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE, false))
        {
            myDevice = FindFirstDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE);
        }
        else
        {
            // A device with none of the three types cannot run this test, so it is marked ignored,
            // not failed.
            MarkDiagnosticIgnore("tpde00230 - This device does not support any objects suitable for this test");
            return;
        }

        // The type is listed as supported but no instance of it was found, so the test is skipped.
        if (myDevice == null)
        {
            MarkDiagnosticSkippingTest("tpde00231 - No object exists for us to test");
            return;
        }

        //get the count
        RespType respT = ReadBACnetProperty(myDevice, PROPERTY_ID.PROP_STATE_TEXT, 0);//State_Text
        // Any reply other than a read result, such as an error, a reject or a timeout, fails the
        // test before anything is written.
        if (!(respT is RespTypeRead))
        {
            MarkDiagnosticFailed("tpde00232 - Bad response " + respT);
            return;
        }

        // Cast so the decoded property value can be reached; respRead.propertyRead is kept for the
        // restore write at the end.
        RespTypeRead respRead = respT as RespTypeRead;
        if (respRead == null)
        {
            MarkDiagnosticFailed("tpde00233 - Bad response " + respT);
            return;
        }

        // Reading index 0 of an array property returns its element count. For an object with three
        // states, intValue is 3. An empty array gives 0 and leaves no index to compare against, so
        // it fails.
        int objectListSize = respRead.propertyRead.intValue;
        if (objectListSize == 0)
        {
            MarkDiagnosticFailed("tpde00234 - Bad response " + respT);
            return;
        }


        //try an incorrect index write  ( using ones based index for existing property)


        //write State_Text
        BACnetLibrary.BACnetDatatype propBACnetCharvalue = new BACnetDatatypeCharacterString(BACnetDatatypeCharacterString.BACnetEncoding.ANSI, "Test34");
        // Index 4566 is used as the out-of-range index and "Test34" as the value. The reply to
        // this write is not examined; the result is judged only by the re-read below.
        WriteBACnetPropertyMultipleResp(myDevice, PROPERTY_ID.PROP_STATE_TEXT, propBACnetCharvalue, 4566);

        //verify there is no change

        RespType respT1 = ReadBACnetProperty(myDevice, PROPERTY_ID.PROP_STATE_TEXT, 0);//State_Text
        // The two reads are compared by their ToString text, so the check depends on
        // RespType.ToString including the returned count. For example, a count of 3 before and
        // after gives matching strings.
        string s1 = respT1.ToString();



        // Different text means the out-of-range write changed the array or made the read behave
        // differently, so the test fails.
        if (!(s1.Equals(respT.ToString())))
        {
            MarkDiagnosticFailed("tpde00235 - strings dont match");
            return;
        }


        //now write back to original
        WriteBACnetPropertyIndexed(myDevice, PROPERTY_ID.PROP_STATE_TEXT, 0, respRead.propertyRead);

        // Success is marked after the index-0 write-back, whose reply is not checked.
        MarkDiagnosticSuccess();
    }

}

/// <summary>
/// This test verifies that the IUT returns an error response when a WriteProperty
/// service request is received that references an existing property of an existing object
/// no matter if the property to be written is a writable property.
/// </summary>
public class BC_9_23_2_7_A_WritingToNonWritableProperty : DiagnosticOld
{
    /// <summary>
    /// Help reference handed to ConfigureDiagnosticLabels below.
    /// </summary>
    public string helpString = "http://wiki.example/index.php?title=BC 9.23.2.7";

    public BC_9_23_2_7_A_WritingToNonWritableProperty(myTreeNode deviceTreeNode)
        : base(deviceTreeNode)
    {
        ConfigureDiagnosticLabels("BC 135.1", "9.23.2.7", "Write Property Multiple - To a Non-Writable Property", helpString);
    }

    protected override bool isWriteDiagnostic
    {
        get { return true; }
    }

    protected override void Execute()
    {
        // Both checks must pass before anything is sent. Either one returning false ends Execute
        // with no outcome marked here.
        if (!CheckWriteEnabled()) return;
        if (!CheckWritePropertyMultipleSupported()) return;

        //Device ID - Fixed
        //Property ID - Fixed

        //Property Value - Not Available
        //Property Array Index - Not Available

        //1. Create WP Req
        BACnetLibrary.BACnetDatatypeObjectIdentifier destObject = FindFirstDesiredBACnetObject(BACnetLibrary.BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE);
        // A device object must be found. destObject is used only for this presence check; the
        // write below goes through device.bacnetDeviceObject.
        if (destObject == null)
        {
            MarkDiagnosticSkippingTest("tpde00239 - Cannot find a suitable object to test with");
            return;
        }

        // Writes Object_Type with the value the device object already has, so an accepted write
        // would be wrong whatever the value. Only a refusal is an acceptable answer.
        RespType respT = device.bacnetDeviceObject.WriteProperty(PROPERTY_ID.PROP_OBJECT_TYPE, //BACnetProperty Name
                                                                 new BACnetPropertyObjectType(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE), //BACnetProperty Value
                                                                 null, //BACnetProperty ArrayIndex
                                                                 -1, //RequestTimeout
                                                                 true, //ExpectResponse
                                                                 false); //PerformRetry

        //2. Responses have 3 Kinds
        //2.a RespTypeRejectPDU is for SSR on Reject Reason 9.Lim.1.2
        RespTypeErrorPDU respT_Error;
        // A reject is acceptable only as a sign that the device lacks the service; any other
        // reject reason fails.
        if (respT is RespTypeRejectPDU)
        {
            RespTypeRejectPDU respTReject = respT as RespTypeRejectPDU;
            // For Unrecognized Service, Protocol_Services_Supported is read first. A device that
            // lists WritePropertyMultiple but rejects it fails. One that does not list it is
            // ignored.
            if (respTReject._rejectReason == BACnetLibrary.APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE)
            {
                ConfirmProtocolServicesSupportedRead();
                if (device.propertyProtocolServices.GetService(BACnetLibrary.BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_WRITE_PROP_MULTIPLE))
                    throw new ExceptionDiagFail("tpde00301 - Error: " + respTReject);
                else
                {
                    MarkDiagnosticIgnore("tpde00302 - Device does not support Write Property Multiple, ignoring test");
                    return;
                }

            }

            // Thrown rather than marked, so Execute leaves at once for any other reject reason.
            throw new ExceptionDiagFail("tpde00303 - Invalid Error Response (Expecting Reject Reason Unrecognized Service : " + respT);

        }

        //2.b RespTypeError is for correct response PASS VERIFICATION		
        respT_Error = respT as RespTypeErrorPDU;
        // Anything that is not an error PDU, including a simple acknowledgement, fails the test.
        if (respT_Error == null) {
            MarkDiagnosticFailed("tpde00240 - We Expected an error response!");
            return;
        }



        // Both parts must match exactly: error class PROPERTY and error code WRITE_ACCESS_DENIED.
        // Any other class or code pair fails.
        if (!respT_Error.IsErrorPDUthatEquals(ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_WRITE_ACCESS_DENIED))
        {
            MarkDiagnosticFailed("tpde00241 - Wrong Error PDU " + respT_Error);
            return;
        }

        MarkDiagnosticSuccess();
    }
}

/// <summary>
/// This test verifies that the IUT returns an error response when a WritePropertyMultiple
/// service request is received that references a non-existent object.
/// </summary>
public class BC_9_23_2_8_A_WritingToNonExistentObjects : DiagnosticOld
{
    /// <summary>
    /// Help reference handed to ConfigureDiagnosticLabels below.
    /// </summary>
    public string helpString = "http://wiki.example/index.php?title=BC 9.23.2.8";

    public BC_9_23_2_8_A_WritingToNonExistentObjects(myTreeNode deviceTreeNode)
        : base(deviceTreeNode)
    {
        ConfigureDiagnosticLabels("BC 135.1", "9.23.2.8", "Write Property Multiple - To Non-Existent Objects", helpString);
    }

    protected override bool isWriteDiagnostic
    {
        get { return true; }
    }

    protected override void Execute()
    {
        // No WritePropertyMultiple support check is made here; support is judged from the reply
        // further down.
        if (!CheckWriteEnabled()) return;
        //Device ID - Fixed
        //Property ID - Fixed

        //Property Value - Not Available
        //Property Array Index - Not Available

        //0. Read Protocol Revision in RP Mode, Passing TSM 
        ConfirmProtocolRevisionRead(true);

        //1. Create WP Req
        BACnetLibrary.BACnetDatatypeObjectIdentifier destObject = new BACnetLibrary.BACnetDatatypeObjectIdentifier(BACnetLibrary.BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, 7798787u, true);
        // destObject is a hard-coded Analog Output identifier that this test relies on not
        // existing on the device. The log line shows the intended write of False to
        // Out_Of_Service, with no array index (-1).
        Diagnostic.Log(string.Format("Writing {0}", Diagnostic.cm_ObjectPropertyValueWrite(destObject, PROPERTY_ID.PROP_OUT_OF_SERVICE, "False", -1)), true);

        // The packet is built and sent directly, so the raw reply is collected with
        // WaitForResponse instead of coming back from a helper call.
        BACnetLibrary.BACnetOutPacket bOutPkt = new BACnetLibrary.BACnetOutPacket(device,
                                                                                   BACnetLibrary.APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_WRITE_PROP_MULTIPLE,
                                                                                   destObject,
                                                                                   PROPERTY_ID.PROP_OUT_OF_SERVICE);
        // The Boolean false matches the "False" shown in the log line above.
        bOutPkt.SetValueToWrite(new BACnetLibrary.BACnetDatatypeBoolean(false), false);
        bOutPkt.EncodeAndSendPacket();

        //3. Responses have 3 Kinds
        //3.a RespTypeTimeout is not acceptable for correct response on time-out
        RespType respT = WaitForResponse(fiveseconds);
        // A timeout fails before support is considered, so even a device without the service must
        // answer.
        if (respT is RespTypeTimeout)
        {
            MarkDiagnosticFailed("tpde00090 - Timeout. Not an acceptable response");
            return;
        }

        //3.b RespTypeRejectPDU is for SSR on Reject Reason 9.Lim.1.2
        if (!ConfirmProtocolServiceSupported(BACnetLibrary.BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_WRITE_PROP_MULTIPLE, false))
        {
            // For a device that does not report WritePropertyMultiple support, a reject is the
            // expected answer and the test is ignored. Any other reply fails below.
            if (respT is RespTypeRejectPDU)
            {
                MarkDiagnosticIgnore("tpde00272 - 'Write Property Multiple' is not supported, ignoring rest of the test");
                return;
            }
            MarkDiagnosticFailed("tpde00112 - This device does not support 'Write Property Multiple' service. It should respond with a 'Reject PDU'. Test fails");
            return;
        }

        RespTypeErrorPDU respT_Error;
        // Reached only when the device reports WritePropertyMultiple support. A reject is then
        // handled as in the other write tests: Unrecognized Service leads to a re-check of the
        // services list, and any other reason fails by throwing.
        if (respT is RespTypeRejectPDU)
        {
            RespTypeRejectPDU respTReject = respT as RespTypeRejectPDU;
            if (respTReject._rejectReason == BACnetLibrary.APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE)
            {
                ConfirmProtocolServicesSupportedRead();
                if (device.propertyProtocolServices.GetService(BACnetLibrary.BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_WRITE_PROP_MULTIPLE))
                    throw new ExceptionDiagFail("tpde00305 - Error: " + respTReject);
                else
                {
                    MarkDiagnosticIgnore("tpde00306 - Device does not support Write Property Multiple, ignoring test");
                    return;
                }
            }

            throw new ExceptionDiagFail("tpde00307 - Invalid Error Response (Expecting Reject Reason Unrecognized Service : " + respT);

        }


        //3.c RespTypeError is for correct response PASS VERIFICATION		

        respT_Error = respT as RespTypeErrorPDU;
        // The whole respT is passed, so a non-error reply is also given to the check. The expected
        // pair is class OBJECT with code UNKNOWN_OBJECT.
        CheckErrorPDUandMarkDiagnosticOnFail(respT, ERROR_CLASS.ERROR_CLASS_OBJECT, ERROR_CODE.ERROR_CODE_UNKNOWN_OBJECT);

        MarkDiagnosticSuccess();
    }
}

/// <summary>
/// This test verifies that the IUT returns an error response when a WritePropertyMultiple
/// service request is received that references an existing property of an existing object,
/// when the property is not one of the standard defined properties of the object, and is
/// not a proprietary property of the object.
/// </summary>
public class BC_9_23_2_9_A_WritingtoNonExistentProperties : DiagnosticOld
{
    /// <summary>
    /// Help reference handed to ConfigureDiagnosticLabels below.
    /// </summary>
    public string helpString = "http://wiki.example/index.php?title=BC 9.23.2.9";

    public BC_9_23_2_9_A_WritingtoNonExistentProperties(myTreeNode deviceTreeNode)
        : base(deviceTreeNode)
    {
        ConfigureDiagnosticLabels("BC 135.1", "9.23.2.9", "Write Property Multiple - To Non-Existent Properties", helpString);
    }

    protected override bool isWriteDiagnostic
    {
        get { return true; }
    }

    protected override void Execute()
    {
        // The same two gates as the Object_Type test: writing must be enabled and
        // WritePropertyMultiple support must be confirmed.
        if (!CheckWriteEnabled()) return;
        if (!CheckWritePropertyMultipleSupported()) return;
        //Device ID - Fixed
        //Property ID - Fixed

        //Property Value - Not Available
        //Property Array Index - Not Available

        //0. Read Protocol Revision in RP Mode, Passing TSM
        ConfirmProtocolRevisionRead(true);

        //1. Create WP Req
        BACnetLibrary.BACnetDatatypeObjectIdentifier destObject = FindFirstDesiredBACnetObject(BACnetLibrary.BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE);
        // Unlike the Object_Type test, a missing device object is reported as a program error, not
        // a skipped test.
        if (destObject == null)
        {
            MarkDiagnosticProgramError("tpde00162 - Cannot find a suitable Device Object to test with");
            return;
        }

        // Targets VT_Classes_Supported on the device object. The test expects the device not to
        // have this property, and so to reply with an unknown-property error.
        BACnetLibrary.BACnetOutPacket bOutPkt = new BACnetLibrary.BACnetOutPacket(device,
                                                                                   BACnetLibrary.APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_WRITE_PROP_MULTIPLE,
                                                                                   destObject,
                                                                                   PROPERTY_ID.PROP_VT_CLASSES_SUPPORTED);
        // The value is a Boolean false; the test judges only the error that comes back.
        bOutPkt.SetValueToWrite(new BACnetLibrary.BACnetDatatypeBoolean(false), false);
        bOutPkt.EncodeAndSendPacket();

        //2. Responses have 3 Kinds
        RespType respT = WaitForResponse(fiveseconds);

        //2.b RespTypeRejectPDU is for SSR on Reject Reason 9.Lim.1.2
        RespTypeErrorPDU respT_Error;
        // There is no separate timeout branch here. A timeout or any other non-reject reply goes
        // straight to the error check below.
        if (respT is RespTypeRejectPDU)
        {
            RespTypeRejectPDU respTReject = respT as RespTypeRejectPDU;
            if (respTReject._rejectReason == BACnetLibrary.APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE)
            {
                ConfirmProtocolServicesSupportedRead();
                if (device.propertyProtocolServices.GetService(BACnetLibrary.BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_WRITE_PROP_MULTIPLE))
                    throw new ExceptionDiagFail("tpde00309 - Error: " + respTReject);
                else
                {
                    MarkDiagnosticIgnore("tpde00310 - Device does not support Write Property Multiple, ignoring test");
                    return;
                }

            }

            throw new ExceptionDiagFail("tpde00311 - Invalid Error Response (Expecting Reject Reason Unrecognized Service : " + respT);

        }

        //2.c RespTypeError is for correct response PASS VERIFICATION		
        respT_Error = respT as RespTypeErrorPDU;
        // The expected pair is class PROPERTY with code UNKNOWN_PROPERTY.
        CheckErrorPDUandMarkDiagnosticOnFail(respT, ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_UNKNOWN_PROPERTY);

        MarkDiagnosticSuccess();
    }

}

/// <summary>
/// Sends a global broadcast Who-Has naming the device's own object identifier, with no instance
/// range, and passes when an I-Have comes back.
/// </summary>
public class BC_9_32_1_1_A_WhoHasObjectIDwithNoDeviceRange : Diagnostic
{
    public string helpString = "http://wiki.example/index.php?title=BC 9.32.1.1";

    public BC_9_32_1_1_A_WhoHasObjectIDwithNoDeviceRange(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
        : base(apm, bnm, deviceTreeNode)
    {
        ConfigureDiagnosticLabels("BC 135.1", "9.32.1.1", "Who-Has Object ID, with No Device Range", helpString);
    }

    protected override void Execute()
    {
        BACnetDatatypeCharacterString myDevice_name = ConfirmDeviceName();
        //create request for device who-has
        BACnetOutPacket bOutPkt = new BACnetOutPacket((BACnetRoute)new BACnetRouteBroadcastGlobal(device));
        // The service choice is set before the object ID, and both are set before encoding, so the
        // packet is complete when it is sent.
        bOutPkt.SetApplicationMessageFunction(BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS);
        // Asks by the device object's identifier, so the device should answer about itself.
        bOutPkt.SetObjectID(device.bacnetDeviceObject.propObjectID);
        bOutPkt.EncodeAndSendPacket();

        // The wait is filtered on the I-Have service, so other traffic arriving in the meantime is
        // not taken as the reply.
        BACnetInPacket inPkt = pktQueueToDiagnosticApplication.WaitForPacket(
                timeMillisec: fiveseconds,
                withCorrectAPDU: BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE);

        // Two checks in order: first the PDU must be an unconfirmed request, then its service must
        // be I-Have.
        if (inPkt.messageAPDU.pduType != BACnetLibrary.APDU.PDU_TYPE.UNCONFIRMED_SERVICE_REQUEST)
        {
            MarkDiagnosticFailed("tpde00992 - Unconfirmed Service Request not received");
            return;
        }

        if (inPkt.messageAPDU.unconfirmedServiceChoice != BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE)
        {
            MarkDiagnosticFailed("tpde00991 - Wrong unConfirmedServiceChoice in response: " + inPkt);
            return;
        }

        //PASS 99 9.32.1.1  
        MarkDiagnosticSuccess();
    }
}

/// <summary>
/// Broadcasts Who-Has by device name with an instance range whose low limit equals the device's own
/// instance. An I-Have reply passes.
/// </summary>
public class BC_9_32_1_10_A_WhoHasObjectNameWithIUTDeviceInstanceEqualtotheLowLimitoftheDeviceRange : Diagnostic
{
    public string helpString = "http://wiki.example/index.php?title=BC 9.32.1.10";

    public BC_9_32_1_10_A_WhoHasObjectNameWithIUTDeviceInstanceEqualtotheLowLimitoftheDeviceRange(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
        : base(apm, bnm, deviceTreeNode)
    {
        ConfigureDiagnosticLabels("BC 135.1", "9.32.1.10", "Who-Has Object Name, with IUT Device Instance Equal to the Low Limit of the Device Range", helpString);
    }

    protected override void Execute()
    {

        BACnetDatatypeCharacterString myDevice_name = ConfirmDeviceName();
        uint lowLimit = device.bacnetDeviceObject.propObjectID.objectID.objectInstance;
        // Instances above 4194300 are skipped. At exactly 4194300, the range sent below is 4194300
        // to 4194302.
        if (lowLimit > 4194300)        //4,194,300
        {
            MarkDiagnosticSkippingTest("tpde00882 - Cannot set the range above your Device Instance. Make Device Instance less than " + 4194300);
            return;
        }

        BACnetOutPacket bOutPkt = new BACnetOutPacket((BACnetRoute)new BACnetRouteBroadcastGlobal(device));
        bOutPkt.SetApplicationMessageFunction(BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS);
        // Range is instance to instance+2, so the device sits on the low limit; for instance 100
        // it is 100..102.
        bOutPkt.SetInstanceRange(device.bacnetDeviceObject.propObjectID.objectInstance,
            device.bacnetDeviceObject.propObjectID.objectInstance + 2);
        // Asks by the name returned from ConfirmDeviceName, not by object ID.
        bOutPkt.SetObjectName(myDevice_name);
        bOutPkt.EncodeAndSendPacket();

        

        // Waits up to fiveseconds, passing device among the arguments; the checks below then
        // require an I-Have.
        BACnetInPacket inPkt = WaitForPacket(fiveseconds, null, false, false, true,
            null, device);

        if (inPkt.messageAPDU.pduType != BACnetLibrary.APDU.PDU_TYPE.UNCONFIRMED_SERVICE_REQUEST)
        {
            MarkDiagnosticFailed("tpde00994 - Unconfirmed Service Request not received");
            return;
        }

        if (inPkt.messageAPDU.unconfirmedServiceChoice != BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE)
        {
            MarkDiagnosticFailed("tpde00993 - Wrong unConfirmedServiceChoice in response (expecting I_HAVE) : " + inPkt);
            return;
        }

        //PASS 99 9.32.1.10  
        MarkDiagnosticSuccess();
        return;
    }


}

/// <summary>
/// Sends Who-Has by device name to the device's own address instead of broadcasting it, and expects
/// an I-Have.
/// </summary>
public class BC_9_32_1_11_A_WhoHasObjectNameDirectedtoaSpecificMACAddress : Diagnostic
{
    public string helpString = "http://wiki.example/index.php?title=BC 9.32.1.11";

    public BC_9_32_1_11_A_WhoHasObjectNameDirectedtoaSpecificMACAddress(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
        : base(apm, bnm, deviceTreeNode)
    {
        ConfigureDiagnosticLabels("BC 135.1", "9.32.1.11", "Who-Has Object Name, Directed to a Specific MAC Address", helpString);
    }

    protected override void Execute()
    {
        BACnetDatatypeCharacterString myDevice_name = ConfirmDeviceName();
        // SetDestinationAddress(device) makes this a directed request; no instance range is set.
        BACnetOutPacket bOutPkt = new BACnetOutPacket(device);
        bOutPkt.SetDestinationAddress(device);
        bOutPkt.SetApplicationMessageFunction(BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS);
        bOutPkt.SetObjectName(myDevice_name);
        bOutPkt.EncodeAndSendPacket();

        

        BACnetInPacket inPkt = WaitForPacket(fiveseconds, null, false, false, true,
            null, device);

        if (inPkt.messageAPDU.pduType != BACnetLibrary.APDU.PDU_TYPE.UNCONFIRMED_SERVICE_REQUEST)
        {
            MarkDiagnosticFailed("tpde00996 - Unconfirmed Service Request not received");
            return;
        }

        if (inPkt.messageAPDU.unconfirmedServiceChoice != BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE)
        {
            MarkDiagnosticFailed("tpde00995 - Wrong unConfirmedServiceChoice in response");
            return;
        }

        //PASS 99 9.32.1.11  
        MarkDiagnosticSuccess();
        return;
    }




}

/// <summary>
/// Broadcasts Who-Has by object ID with a range that contains the device's instance, and expects an
/// I-Have.
/// </summary>
public class BC_9_32_1_3_A_WhoHasObjectIDwithIUTInsideoftheDeviceRange : Diagnostic
{
    public string helpString = "http://wiki.example/index.php?title=BC 9.32.1.3";

    public BC_9_32_1_3_A_WhoHasObjectIDwithIUTInsideoftheDeviceRange(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
        : base(apm, bnm, deviceTreeNode)
    {
        ConfigureDiagnosticLabels("BC 135.1", "9.32.1.3", "Who-Has Object ID, with IUT Inside of the Device Range", helpString);
    }

    protected override void Execute()
    {

        BACnetDatatypeCharacterString myDevice_name = ConfirmDeviceName();
        uint lowLimit = device.bacnetDeviceObject.propObjectID.objectID.objectInstance;

        // Instance 0 is skipped because lowLimit - 1 is unsigned and would wrap from 0 to
        // 4294967295.
        if (lowLimit == 0)
        {
            MarkDiagnosticSkippingTest("tpde00883 - Set your Device Instance to more than 3 for this test.");
            return;
        }

        BACnetOutPacket bOutPkt = new BACnetOutPacket((BACnetRoute)new BACnetRouteBroadcastGlobal(device));
        bOutPkt.SetApplicationMessageFunction(BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS);
        bOutPkt.SetObjectID(device.bacnetDeviceObject.propObjectID);
        // For instance 50 the range is 49..306, placing the device strictly inside it.
        bOutPkt.SetInstanceRange(lowLimit - 1, lowLimit + 256);
        bOutPkt.EncodeAndSendPacket();

        

        // No service filter is given here, so the first packet received is checked, and it must be
        // an I-Have.
        BACnetInPacket inPkt = WaitForPacket(fiveseconds);

        if (inPkt.messageAPDU.pduType != BACnetLibrary.APDU.PDU_TYPE.UNCONFIRMED_SERVICE_REQUEST)
        {
            MarkDiagnosticFailed("tpde00998 - Unconfirmed Service Request not received");
            return;
        }

        if (inPkt.messageAPDU.unconfirmedServiceChoice != BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE)
        {
            MarkDiagnosticFailed("tpde00997 - Wrong unConfirmedServiceChoice in response");
            return;
        }

        //PASS 99 9.32.1.3  
        MarkDiagnosticSuccess();
        return;
    }
}

/// <summary>
/// Sends a Who-Has whose instance range leaves out the device and passes only if no I-Have arrives
/// within the wait.
/// </summary>
public class BC_9_32_1_4_A_WhoHasObjectIDwithIUTOutsideoftheDeviceRange : Diagnostic
{
    public string helpString = "http://wiki.example/index.php?title=BC 9.32.1.4";

    public BC_9_32_1_4_A_WhoHasObjectIDwithIUTOutsideoftheDeviceRange(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
        : base(apm, bnm, deviceTreeNode)
    {
        ConfigureDiagnosticLabels("BC 135.1", "9.32.1.4", "Who-Has Object ID, with IUT Outside of the Device Range", helpString);
        // Matches one second of sleep plus the five-second wait in Execute.
        approximateDurationSeconds = 6;

    }

    protected override void Execute()
    {
        // Checks first that the device is still online, since a silent device would otherwise pass
        // this test.
        if (!CheckStillOnline()) return;

        uint lowLimit = device.bacnetDeviceObject.propObjectID.objectID.objectInstance;

        BACnetOutPacket bOutPkt = new BACnetOutPacket((BACnetRoute)new BACnetRouteBroadcastGlobal(device));

        //don't judge me, this is an intentional attempt to hit the wrong device

        Sleep(1000);

        // Clearing after the pause drops packets that arrived earlier, so a stale I-Have cannot
        // fail the test.
        ClearIncomingPacketQueue();

        bOutPkt.SetApplicationMessageFunction(BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS);
        bOutPkt.SetObjectID(device.bacnetDeviceObject.propObjectID);

        // Instances above 10000 get a range below themselves (20000 gives 19744..19997); others
        // get a range above (100 gives 103..356). Either way the instance is at least 3 away from
        // the range.
        if (lowLimit > 10000)
            bOutPkt.SetInstanceRange(lowLimit - 256, lowLimit - 3);
        else
            bOutPkt.SetInstanceRange(lowLimit + 3, lowLimit + 256);

        bOutPkt.EncodeAndSendPacket();

        

        // Only an I-Have ends the wait early; any other traffic is not counted as a reply.
        RespType respT = pktQueueToDiagnosticApplication.WaitForResponse(fiveseconds, true, false,
            withCorrectAPDU: BACnetLibrary.APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE);
        // Here a timeout is the pass condition: silence means the device respected the range. Any
        // I-Have fails.
        if (respT is RespTypeTimeout)
        {
            MarkDiagnosticSuccess();
        }
        else
        {
            MarkDiagnosticFailed("tpde00246 - Timeout expected");
        }
        return;
    }


}
}
