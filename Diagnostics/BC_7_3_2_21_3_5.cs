/*
 * Diagnostic tests for a BACnet device's event-notification recipients, and for whether its
 * reported services and object types match what is expected. The recipient tests pick sampled or
 * candidate analog and integer objects. Each object goes to an inherited ExecuteHelper, with a
 * recipient built from the tester's own address or from a broadcast address; the 6.B to 6.E
 * variants reuse the 6.A loop and change only the address and the confirmed flag. The volatility
 * tests back up every Notification Class Recipient_List, write test entries, wait for the user to
 * restart the device, then read the lists back and restore the backups on each return after the
 * backup. The last two tests compare Protocol_Services_Supported with the configured BIBB services
 * and check the Object Types Supported length against a per-revision table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BACnetLibrary;
using GUILibrary;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;
using static BACnetLibrary.BACnetProperty;
using Reporters;
using System.Windows.Forms;
using static BACnetLibrary.APDUUnconfirmedService;

namespace Diagnostics
{
    /// <summary>
    /// Runs the inherited event-enable test once per sampled analog or integer object, each time
    /// naming a test node as a Device Identifier recipient.
    /// </summary>
    public class BC_7_3_2_21_3_5_Recipient___List_Property_Supports_Device_Identifier_Recipients : BC_7_3_1_10_1_A_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_T_F_rbr_
    {
        public BC_7_3_2_21_3_5_Recipient___List_Property_Supports_Device_Identifier_Recipients(myTreeNode deviceTreeNode): base(deviceTreeNode) {}
        protected override void Execute()
        {
            // Sampling is by type, so the object count depends on what the device exposes; several
            // types may add nothing.
            DiagnosticSupport.CandidateBuilder lCB = new DiagnosticSupport.CandidateBuilder(device);     // finds objects
            lCB.AddSampledObjectsOfType(OBJECT_TYPE.ANALOG_INPUT);
            lCB.AddSampledObjectsOfType(OBJECT_TYPE.ANALOG_OUTPUT);
            lCB.AddSampledObjectsOfType(OBJECT_TYPE.ANALOG_VALUE);
            Reports.MessageTodo("m2656 - time to re-implement multistate?");
            lCB.AddSampledObjectsOfType(OBJECT_TYPE.INTEGER_VALUE);
            lCB.AddSampledObjectsOfType(OBJECT_TYPE.LARGE_ANALOG_VALUE);
            lCB.AddSampledObjectsOfType(OBJECT_TYPE.POSITIVE_INTEGER_VALUE);
            // With no sampled object of any listed type there is nothing to drive, so the result
            // is Ignore rather than a failure.
            if (lCB.testObjectCount == 0) { MarkDiagnosticIgnore("tpde01714 - No suitable objects found to test. Ignoring."); return; }

            Boolean lAllGood = true;
            foreach (BACnetObject lBACnetObject in lCB.NextObject_Sampled())
            {
                Diagnostic.LogStepIn();
                // A fresh recipient is built for every object, from whatever node
                // EstablishFirstUniqueTestNode returns at that moment.
                BACnetRecipient lRecipient = new BACnetRecipient(device.bacnetManager.EstablishFirstUniqueTestNode());
                // The &= keeps lAllGood false once any object fails, so one failure is enough to
                // withhold success.
                lAllGood &= ExecuteHelper(lBACnetObject, lRecipient, false, true, false);
                Diagnostic.LogStepOut();
                // CheckStopOnError is told after every object whether any failure has happened so
                // far, not just whether this object failed.
                CheckStopOnError(lAllGood == false);
            }
            // Success is marked only if every sampled object passed; a run with a failure marks
            // nothing here.
            if (lAllGood == true) MarkDiagnosticSuccess();
        }
    }

    /// <summary>
    /// Base for the network-address recipient tests: Execute picks the recipient address, and the
    /// shared ExecuteHelper below walks the candidate objects.
    /// </summary>
    public class BC_7_3_2_21_3_6_A_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_directed_comma_confirmed_rbr_ : BC_7_3_1_10_1_A_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_T_F_rbr_
    {
        /// <summary>
        /// Subclasses 6.B to 6.E call this constructor, so they inherit the 42-second per-type
        /// estimate as well.
        /// </summary>
        public BC_7_3_2_21_3_6_A_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_directed_comma_confirmed_rbr_(myTreeNode deviceTreeNode): base(deviceTreeNode) { approximateDurationSecondsPerType = 42; }
        protected override void Execute()       // executed confirmed directed, actual IP address
        {
            // executed confirmed directed, actual netNumber, IP address
            UInt16 lLocalNetworkNumber = bacnetNode.EstablishLocalNetworkNumber();
            // The cast assumes the route uses BACnet/IP; the recipient gets the tester's own local
            // UDP endpoint, so confirmed notifications come back to this tool.
            myIPEndPoint lLocalIPEP = (device.bacnetRoute.commChannel as CommChannelBACnetIP).udpComms.localIPEP;
            BACnetRecipient lRecipient = new BACnetRecipient(new BACnetAddress(lLocalNetworkNumber, lLocalIPEP));
            ExecuteHelper(lRecipient, true);
        }
        /// <summary>
        /// Shared by all the 6.x variants: the recipient and the confirmed flag come from the
        /// caller and are passed unchanged to the inherited five-argument ExecuteHelper for each
        /// object.
        /// </summary>
        protected void ExecuteHelper(BACnetRecipient recipient, Boolean confirmed)
        {
            // Unlike the 5 test, candidate types are registered first and then sampled once per
            // type.
            DiagnosticSupport.CandidateBuilder lCB = new DiagnosticSupport.CandidateBuilder(device);     // finds candidates, Test requires Event_Enable writable
            lCB.AddCandidateType(OBJECT_TYPE.ANALOG_INPUT);
            lCB.AddCandidateType(OBJECT_TYPE.ANALOG_OUTPUT);
            lCB.AddCandidateType(OBJECT_TYPE.ANALOG_VALUE);
            lCB.AddCandidateType(OBJECT_TYPE.LARGE_ANALOG_VALUE);
            lCB.AddCandidateType(OBJECT_TYPE.POSITIVE_INTEGER_VALUE);
            lCB.AddCandidateType(OBJECT_TYPE.INTEGER_VALUE);
            // At most one object of each registered type is tested, which is why the duration
            // check below is per type.
            lCB.AddOneSampleOfEachCandidateType(true);
            Reports.MessageTodo("m2673 - is this list of object candidates 'with a deadband', who tests MSx, Bx?", new DateTime(2021, 3, 4));

            // CheckDurationPerType receives the number of candidate types, not objects; if it
            // returns true the test is skipped with no failure.
            if (CheckDurationPerType(lCB.candidateTypeList.Count)) { MarkDiagnosticSkippingTest("tpde00829 - No testable objects found. Skipping test."); return; }   // did user tell us to skip this

            Boolean lFail = false;
            foreach (BACnetObject lBACnetObject in lCB.NextObject_Sampled())
            {
                CheckShutdownRequested();
                // lFail only moves from false to true, so a later passing object cannot clear an
                // earlier failure.
                if (ExecuteHelper(lBACnetObject, recipient, confirmed, true, false) == false) lFail = true;
                CheckStopOnError(lFail);
            }
            // Success needs every sampled object to have passed; on failure the verdict is left to
            // whatever the inherited helper marked.
            if (lFail == false) MarkDiagnosticSuccess();
        }
    }

    // 6.B - Directed, Unconfirmed
    public class BC_7_3_2_21_3_6_B_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_directed_comma_unconfirmed_rbr_ : BC_7_3_2_21_3_6_A_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_directed_comma_confirmed_rbr_
    {
        /// <summary>
        /// Same candidate loop as 6.A, with unconfirmed notifications.
        /// </summary>
        public BC_7_3_2_21_3_6_B_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_directed_comma_unconfirmed_rbr_(myTreeNode deviceTreeNode): base(deviceTreeNode) {}

        protected override void Execute()       // executed unconfirmed directed, actual IP address
        {
            // executed unconfirmed directed, actual IP address
            UInt16 lLocalNetworkNumber = bacnetNode.bacnetRoute.commChannel.EstablishLocalNetworkNumber2();
            myIPEndPoint lLocalIPEP = (device.bacnetRoute.commChannel as CommChannelBACnetIP).udpComms.localIPEP;
            BACnetRecipient lReceipient = new BACnetRecipient(new BACnetAddress(lLocalNetworkNumber, lLocalIPEP));
            ExecuteHelper(lReceipient, false);
        }
    }

    // 6.C - Broadcast, Unconfirmed
    public class BC_7_3_2_21_3_6_C_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_local_broadcast_comma_unconfirmed_rbr_ : BC_7_3_2_21_3_6_A_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_directed_comma_confirmed_rbr_
    {
        /// <summary>
        /// Same candidate loop as 6.A, with a local broadcast recipient and unconfirmed
        /// notifications.
        /// </summary>
        public BC_7_3_2_21_3_6_C_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_local_broadcast_comma_unconfirmed_rbr_(myTreeNode deviceTreeNode): base(deviceTreeNode) {}

        protected override void Execute()       // executed unconfirmed broadcast, local IP address
        {
            // executed unconfirmed broadcast, local IP address
            if (device.bacnetRoute.isOnLocalBACnetNetwork == false) { MarkDiagnosticIgnore(String.Format("{0}, route {1} is not on local network, unable to test. Ignoring.", device, device.bacnetRoute)); return; }

            UInt16 lLocalNetworkNumber = bacnetNode.bacnetRoute.commChannel.EstablishLocalNetworkNumber2();
            myIPEndPoint lLocalIPEP = (device.bacnetRoute.commChannel as CommChannelBACnetIP).udpComms.localIPEP;
            // The address pairs a zero network number with a broadcast MAC; neither the local
            // network number nor the local endpoint fetched above goes into it.
            BACnetRecipient lReceipient = new BACnetRecipient(new BACnetAddress(0, new BACnetMACAddressBroadcast()));
            ExecuteHelper(lReceipient, false);
        }
    }

    // 6.D - Broadcast, Unconfirmed
    public class BC_7_3_2_21_3_6_D_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_global_broadcast_comma_unconfirmed_rbr_ : BC_7_3_2_21_3_6_A_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_directed_comma_confirmed_rbr_
    {
        /// <summary>
        /// Same candidate loop as 6.A, with a global broadcast recipient and unconfirmed
        /// notifications.
        /// </summary>
        public BC_7_3_2_21_3_6_D_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_global_broadcast_comma_unconfirmed_rbr_(myTreeNode deviceTreeNode): base(deviceTreeNode) {}

        protected override void Execute()       // executed unconfirmed global broadcast, local IP address
        {
            // executed unconfirmed global broadcast, local IP address
            UInt16 lLocalNetworkNumber = bacnetNode.bacnetRoute.commChannel.EstablishLocalNetworkNumber2();
            myIPEndPoint lLocalIPEP = (device.bacnetRoute.commChannel as CommChannelBACnetIP).udpComms.localIPEP;
            // The global broadcast network number with a broadcast MAC sends notifications to
            // every network, not only the tester's.
            BACnetRecipient lReceipient = new BACnetRecipient(new BACnetAddress(BACnetAddress.GlobalBroadcastNetwork, new BACnetMACAddressBroadcast()));
            ExecuteHelper(lReceipient, false);
        }
    }

    // 6.E - Broadcast, Unconfirmed
    public class BC_7_3_2_21_3_6_E_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_remote_broadcast_comma_unconfirmed_rbr_ : BC_7_3_2_21_3_6_A_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_directed_comma_confirmed_rbr_
    {
        /// <summary>
        /// Same candidate loop as 6.A, with a broadcast on the tester's own numbered network.
        /// </summary>
        public BC_7_3_2_21_3_6_E_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_remote_broadcast_comma_unconfirmed_rbr_(myTreeNode deviceTreeNode): base(deviceTreeNode) {}

        protected override void Execute()       // unconfirmed remote broadcast, local IP address
        {
            // unconfirmed remote broadcast, local IP address
            UInt16 lLocalNetworkNumber = bacnetNode.bacnetRoute.commChannel.EstablishLocalNetworkNumber2();
            myIPEndPoint lLocalIPEP = (device.bacnetRoute.commChannel as CommChannelBACnetIP).udpComms.localIPEP;
            // Keeps the real local network number but swaps the MAC for a broadcast one, unlike
            // 6.B, which names the tester's endpoint.
            BACnetRecipient lReceipient = new BACnetRecipient(new BACnetAddress(lLocalNetworkNumber, new BACnetMACAddressBroadcast()));
            ExecuteHelper(lReceipient, false);
        }
    }

    /// <summary>
    /// Checks that Notification Class Recipient_List values survive a device restart; it needs a
    /// person to restart the device and writes to it.
    /// </summary>
    public class BC_7_3_2_21_3_X7_A_endRef_Recipient_List_non_dashnospace_volatility_test_comma_using_Write___Property : DiagnosticSupport.DiagnosticNew
    {
        /// <summary>
        /// Picks how the test entries are written: Addlist empties the list and appends each entry,
        /// while WriteProperty replaces the whole list at once.
        /// </summary>
        protected enum WriteOp { Addlist, WriteProperty };

        public BC_7_3_2_21_3_X7_A_endRef_Recipient_List_non_dashnospace_volatility_test_comma_using_Write___Property(myTreeNode deviceTreeNode): base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            isManualDiagnostic = true;
            requiresDeviceObject = true;
            // 120 seconds matches the 120000 ms the restart dialog below waits.
            approximateDurationSeconds = 120;
        }

        protected override void Execute() { ExecuteHelper(WriteOp.WriteProperty); }

        protected void ExecuteHelper(WriteOp opMethod)
        {
            // Returns with no mark of its own when Notification Class objects are not confirmed as
            // supported.
            if (ConfirmObjectTypesSupported(OBJECT_TYPE.NOTIFICATION_CLASS) == false) return;
            UInt16 lLocalNetworkNumber = bacnetNode.bacnetRoute.commChannel.EstablishLocalNetworkNumber2();
            Diagnostic.Log("Retrieve all NC Objects");
            DiagnosticSupport.CandidateBuilder lCB = new DiagnosticSupport.CandidateBuilder(device);     // finds
            lCB.AddAllObjectsOfType(OBJECT_TYPE.NOTIFICATION_CLASS);
            // Nothing has been written yet at this point, so there is nothing to restore on this
            // skip path.
            if (lCB.candidateObjectIDlist.Count == 0) { MarkDiagnosticSkippingTest("tpde01252 - No NC objects available, cannot perform this test. Create NC objects."); return; }

            List<BACnetProperty> lOriginalBACnetProperty = new List<BACnetProperty>();
            Diagnostic.Log("Backing up current Recipient Lists");
            // The backups are taken before any write, so every later return can put back each list
            // as it was.
            foreach (BACnetObject lBACnetObject in lCB.bacnetObjectList) { SaveOriginalPropertyValue(lOriginalBACnetProperty, lBACnetObject, PROPERTY_ID.RECIPIENT_LIST); }

            Diagnostic.Log("Now writing a test Recipient Address into each NC");
            List<BACnetPropertyRecipientList> lWriteToRecipientSet = new List<BACnetPropertyRecipientList>();
            foreach (BACnetObject lBACnetObject in lCB.bacnetObjectList)
            {
                BACnetPropertyRecipientList lRecipientList_Valid = new BACnetPropertyRecipientList();
                // Both iterations add the same destination: the tester's local endpoint on the
                // local network number, with 88 and false passed as the other constructor
                // arguments.
                for (int ii = 0; ii < 2; ii++) { myIPEndPoint lTargetIPEndPoint = (device.bacnetRoute.commChannel as CommChannelBACnetIP).udpComms.localIPEP; lRecipientList_Valid.values.Add(new BACnetDestination(new BACnetRecipient(new BACnetAddress(lLocalNetworkNumber, lTargetIPEndPoint)), 88, false)); }

                if (opMethod == WriteOp.WriteProperty) lBACnetObject.WriteProperty(lRecipientList_Valid);
                else {
                    // Writing an empty list first means the appended elements make up the whole
                    // list, so the read-back can compare it with lRecipientList_Valid exactly.
                    BACnetPropertyRecipientList lRecipientList_zero = new BACnetPropertyRecipientList(); lBACnetObject.WriteProperty(lRecipientList_zero); foreach (BACnetDestination lDestination in lRecipientList_Valid.Values) lBACnetObject.AddListElement(PROPERTY_ID.RECIPIENT_LIST, lDestination);
                }
                // Built in the same order as bacnetObjectList, so the read-back loop can pair them
                // by index.
                lWriteToRecipientSet.Add(lRecipientList_Valid);
            }
            Diagnostic.Log("Wait for user to restart IUT");
            Wrapper<ExchangeType> packetNotificationWrapper = new Wrapper<ExchangeType>(null);
            // Waits up to 120000 ms and is given the ReqTypeIAm type along with the packet queue.
            FormDialogWait waitDialog = new FormDialogWait(this.pktQueueToDiagnosticApplication, "Restart the IUT", 120000, packetNotificationWrapper, null, null, typeof(ReqTypeIAm));
            DialogResult r = waitDialog.ShowDialog();
            if (r != DialogResult.OK) {                         // user reports that the IUT is ready
                // Cancel counts as a skip; any other non-OK result is treated as a timeout
                // failure.
                if (r == DialogResult.Cancel) MarkDiagnosticSkippingTest("User canceled test"); else MarkDiagnosticFailed("tpde00719 - Timeout - Test fails");
                Diagnostic.Log("Restoring original NC Recipient_Lists");
                // The backups are restored even though the test did not finish, because test
                // entries were already written.
                RestoreOriginalValues(lOriginalBACnetProperty);     // try to restore
                return;
            }

            int lnn = 0;
            foreach (BACnetObject lBACnetObject in lCB.bacnetObjectList) {        // now after IUT restart, do they still have the same value
                // Reads the whole list back from the restarted device.
                BACnetProperty lReadProperty = lBACnetObject.ReadProperty(PROPERTY_ID.RECIPIENT_LIST, -1);
                // lnn advances in step with bacnetObjectList, so each object is compared with the
                // list written to that same object.
                BACnetProperty lOriginalProperty = lWriteToRecipientSet[lnn++];
                // The first mismatch fails the test and restores every backup, so later objects
                // are not checked.
                if (lReadProperty.Equals(lOriginalProperty) == false) { MarkDiagnosticFailed(string.Format("tpde01253 - {0} does not match written {1}", Diagnostic.cm_ObjectPropertyValue(lBACnetObject, PROPERTY_ID.RECIPIENT_LIST, lReadProperty), lOriginalProperty)); RestoreOriginalValues(lOriginalBACnetProperty); return; }
            }
            Diagnostic.Log("All good, restoring values");
            RestoreOriginalValues(lOriginalBACnetProperty);
            MarkDiagnosticSuccess();
        }
    }   // -class 7X7endRef

    /// <summary>
    /// Same volatility test as the WriteProperty version, except that entries are written by
    /// emptying the list and adding each element.
    /// </summary>
    public class BC_7_3_2_21_3_X7_B_endRef_Recipient_List_non_dashnospace_volatility_test_comma_using_AddlistElement : BC_7_3_2_21_3_X7_A_endRef_Recipient_List_non_dashnospace_volatility_test_comma_using_Write___Property
    {
        public BC_7_3_2_21_3_X7_B_endRef_Recipient_List_non_dashnospace_volatility_test_comma_using_AddlistElement(myTreeNode deviceTreeNode): base(deviceTreeNode) {}

        protected override void Execute() { ExecuteHelper(WriteOp.Addlist); }
    }

    /// <summary>
    /// Compares the services the device reports as executed with those the configured BIBB profile
    /// expects.
    /// </summary>
    public class BITS_01504_Do_Services_Match_Device_Settings : DiagnosticSupport.DiagnosticNew
    {
        public BITS_01504_Do_Services_Match_Device_Settings(myTreeNode deviceTreeNode): base(deviceTreeNode) {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            requiresIUTbeRouter = false;
            requiresDeviceObject = true;
            approximateDurationSeconds = 2;
            requiresDeviceSettings = true;
        }

        protected override void Execute()
        {
            // lAllGood is set to true when a mismatch is found, so it flags a problem, not a pass.
            Boolean lAllGood = false;

            Diagnostic.Log("Reading Protocol_Services_Supported");
            // Read and logged only; the per-service checks below go through
            // device.propertyProtocolServices.
            BACnetProperty lPSbitstring = device.bacnetDeviceObject.ReadProperty(PROPERTY_ID.PROTOCOL_SERVICES_SUPPORTED, -1, false);
            Diagnostic.Log("Protocol_services_Supported shows: " + lPSbitstring);

            UInt32 lServiceSupportRev = base.ConfirmProtocolRevisionRead(false);
            // The configured list is built for the revision from the first
            // ConfirmProtocolRevisionRead call.
            List<BIBBservice> lConfiguredServices = bacnetNode.bacnetNodeParameters.MakeServicesConfiguredList(lServiceSupportRev);

            UInt32 lProtocolRevision = base.ConfirmProtocolRevisionRead(true);         // read actual PRR
                                                                                       // 1. for every service - compare reported and configured

            foreach (BACnetEnums.SERVICES_SUPPORTED lService in Enum.GetValues(typeof(SERVICES_SUPPORTED)))
            {
                // Services missing from the configured list fall through to the not-expected
                // branch, the same as ones configured without execute.
                BIBBservice lConfiguredBIBService = lConfiguredServices.FirstOrDefault(f => f.service == lService);
                if (lConfiguredBIBService != null && lConfiguredBIBService.execute == true) { // should be supported
                    if (device.propertyProtocolServices.GetService(lService) == false) { 
                        MarkDiagnosticFailed("tpde01466 - We are expecting Service " + lService.ToString() + " to be reported 'Execute', and it is not");
                        // Adds a second failure line carrying the configured comment, if there is
                        // one.
                        if (lConfiguredBIBService.comment != null) MarkDiagnosticFailed(string.Format("   Additional Comment: {0}", lConfiguredBIBService.comment));
                        lAllGood = true;
                    }
                } else {
                    // ReadProperty and ReadPropertyMultiple are handled as a pair: a mismatch is
                    // flagged only when the device reports neither, and that flag adds no failure
                    // message.
                    if (lService == SERVICES_SUPPORTED.READ_PROPERTY_MULTIPLE || lService == SERVICES_SUPPORTED.READ_PROPERTY) {
                        if (device.propertyProtocolServices.GetService(SERVICES_SUPPORTED.READ_PROPERTY_MULTIPLE) == false && device.propertyProtocolServices.GetService(SERVICES_SUPPORTED.READ_PROPERTY) == false) lAllGood = true;
                    } else {
                        if (device.propertyProtocolServices.GetService(lService)) { 
                            // Any other service the device reports but the profile does not expect
                            // to execute counts as a mismatch.
                            MarkDiagnosticFailed("tpde01467 - Based on the IUT BIBB Profile settings, we do not expect " + lService.ToString() + " to be reported as 'Execute'."); 
                            lAllGood = true; 
                        }
                    }
                }
            }

            // With any mismatch flagged, the result is RightClick rather than success, even after
            // failure messages were marked.
            if (lAllGood == false) MarkDiagnosticSuccess();
            else MarkDiagnosticRightClick();
        }
    }   // -01504Serv

    /// <summary>
    /// Checks that the Protocol_Object_Types_Supported list length matches the length this table
    /// expects for the device's protocol revision.
    /// </summary>
    public class BITS_00023_ObjectTypesCheck : DiagnosticSupport.DiagnosticOld
    {
        public BITS_00023_ObjectTypesCheck(myTreeNode device) : base(device) { ConfigureDiagnosticLabels("BITS", "BIT00023", "Object Types Supported list check"); }
        protected override void Execute()
        {
            // Runs only if the dependency check on the two listed diagnostics passes; otherwise it
            // returns with no mark of its own.
            if (DependencyCheckFails("tpde01478", typeof(BITS_00004_BTL_minimum_recommended_version), typeof(diagNotificationNotBTLrecommended))) return;
            BACnetOutPacket lPacket = new BACnetOutPacket(device, device.bacnetDeviceObject.propObjectID, PROPERTY_ID.PROTOCOL_OBJECT_TYPES_SUPPORTED);
            // The invoke ID returned here is what WaitForPacket matches the reply against.
            Byte lInvokeID = lPacket.EncodeAndSendConfirmedServicePacket();

            // Waits up to 5000 ms for the reply with that invoke ID.
            BACnetInPacket lBACnetInPacket = WaitForPacket(5000, lInvokeID);

            BACnetPropertyObjectTypesSupported lBPOTS = lBACnetInPacket.GetPropertyFromPacket() as BACnetPropertyObjectTypesSupported;
            // A reply without this property type ends the test by throwing ExceptionDiagFail,
            // before the PDU type is checked.
            if (lBPOTS == null) throw new ExceptionDiagFail("tpde00444 - Response did not contain expected property");

            if (lBACnetInPacket.messageAPDU.pduType == MessageTypeApp.PDU_TYPE.COMPLEX_ACK) {    // BACnet-Complex-ACK-PDU
                if (lBACnetInPacket.messageAPDU.confirmedServiceChoice_local == APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY) {      // response to ReadProperty
                    // The keys are protocol revisions and the values are the list lengths expected
                    // for them. For example, revision 14 expects 55, so a device reporting 54
                    // entries fails with tpde00936.
                    Dictionary<int, int> dataMap = new Dictionary<int, int> {
                                                               {0,18},{1,21},{2,23},{3,23},{4,25},{5,30},{6,31},{7,31},{8,31},{9,38},{10,51},{11,51},{12,51},{13,53},{14,55},{15,55},{16,56},{17,57},{18,60},{19,60} };
                    // get the proposed length, if it exists
                    Int32 lProposedLength;
                    // A revision missing from the table, such as 20, is reported as a program
                    // error and not as a device failure.
                    if (dataMap.TryGetValue(device.protocolRevision.value.ToInt(), out lProposedLength)) {
                        if (lProposedLength != lBPOTS.Value.values.Count) {
                            MarkDiagnosticFailed(string.Format("tpde00936 - Object Type List length is {1} but the correct length for the protocol revision {2} is {0}", lProposedLength, lBPOTS.Value.values.Count, device.protocolRevision));
                            return;
                        }
                    } else {
                        String lMessage = String.Format("m0291 - Protocol Rev {0} and length {1} unknown", device.protocolRevision.ToString(), lBPOTS.Value.values.Count.ToString());
                        Reports.MessagePanic(lMessage); MarkDiagnosticProgramError(lMessage); return;
                    }
                } else { MarkDiagnosticFailed("tpde00937 - Did not receive a response to the confirmed read property"); return; }
            } else { MarkDiagnosticFailed("tpde00938 - Expected a Complex ACK response"); return; }
            // The read value is stored only if nothing is cached yet; an existing value is kept.
            if (device.propertyObjectTypesSupported == null) device.propertyObjectTypesSupported = lBPOTS;      // other elements need it
            MarkDiagnosticSuccess();
        }
    }   // -BITS_00023_ObjectTypesCheck
}   // -ns
