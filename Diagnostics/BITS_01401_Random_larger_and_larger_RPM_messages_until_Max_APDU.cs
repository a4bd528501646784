/*
 * Stresses ReadPropertyMultiple handling with ever larger requests built from randomly chosen
 * objects and required properties. Once the device aborts for size, it starts over from one entry,
 * until the time limit. An acknowledgement lets the request grow by one entry, and an abort for
 * buffer overflow or missing segmentation support resets the list. Any other abort, a timeout or
 * another response fails the diagnostic at once. It passes if time runs out without a failure.
 */
using System;
using System.Collections.Generic;
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using BaseLibrary;
using Reporters;
// 135.1-2013-RPMToServiceUnsupported-A

namespace Diagnostics
{
    public class BITS_01401_Random_larger_and_larger_RPM_messages_until_Max_APDU : DiagnosticNew
    {
        public BITS_01401_Random_larger_and_larger_RPM_messages_until_Max_APDU(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = false;
            isDeveloperOnly = false;
            requiresDeviceObject = true;
            // Marked to run until the duration limit, which both loops below check, rather than
            // for a fixed estimate.
            runsToDurationLimit = true;
        }
        private int QuickRead()
        {
            BACnetOutPacket outPacket = new BACnetOutPacket(device);
            outPacket.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
            outPacket.SetDestinationAddress(device);

            outPacket.SetObjectID(device.bacnetDeviceObject.propObjectID);
            outPacket.SetPropertyID(PROPERTY_ID.PROP_OBJECT_IDENTIFIER);

            return outPacket.EncodeAndSendConfirmedServicePacket();
        }

        protected override void Execute()
        {
            if (TooStressful()) return;
            bool fail = false;

            Diagnostic.Log("This test sends larger and larger randomly constructed RPM messages until Max APDU reached, then repeats.", true);
            // A fixed seed of 0 makes the sequence of object and property choices repeat from run
            // to run on the same runtime.
            Random rand = new Random(0);
            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_READ_PROPERTY_MULTIPLE, true, false))
                return;

            // The object list and protocol revision read here feed the random picks below. Objects
            // come from the list, and the revision selects the required properties.
            ConfirmObjectListRead();
            ConfirmProtocolRevisionRead();

            while (diagnosticRuntime.ElapsedMilliseconds < (Diagnostic.durationLimit - 2) * 1000 &&
                !staticsForBACnetLibrary.shutDownInitiated &&
                !staticsForBaseLib.stopDiagnosticsAndScans)
            {

                // A fresh, empty list in each outer round is what restarts growth from a single
                // entry after a size abort.
                List<Tuple<BACnetDatatypeObjectIdentifier, PROPERTY_ID>> read =
                    new List<Tuple<BACnetDatatypeObjectIdentifier, PROPERTY_ID>>();
                bool keepGoing = true;
                Diagnostic.LogStepIn();
                while (keepGoing &&
                    diagnosticRuntime.ElapsedMilliseconds < (Diagnostic.durationLimit - 2) * 1000 &&
                    !staticsForBACnetLibrary.shutDownInitiated &&
                    !staticsForBaseLib.stopDiagnosticsAndScans
                )
                { 
                    // Get a randomly selected object in the objectlist
                    BACnetPropertyObjectList objectList = device.bacnetDeviceObject.propertyObjectList;
                    // Objects and properties are picked with replacement, so the same pair can
                    // appear more than once in one request.
                    int index = rand.Next(objectList.values.Length);
                    BACnetDatatype selectedObservable = objectList.values[index];

                    // Based on the chosen object, create a new observable
                    BACnetObject newObservable = BACnetObject.Factory(
                        device,
                        selectedObservable as BACnetDatatypeObjectIdentifier);

                    // Get the valid properties of our observable and choose one
                    List<PROPERTY_ID> possibles = new List<PROPERTY_ID>(
                        newObservable.ObjectPropertiesRequired(
                            ((BACnetPropertyWithSingleValue)device.protocolRevision).value.ToUInt())
                    );
                    int index2 = rand.Next(possibles.Count);

                    // Skip property list
                    if (possibles[index2] == PROPERTY_ID.PROP_PROPERTY_LIST)
                    {
                        continue;
                    }
                    else
                    {
                        read.Add(new Tuple<BACnetDatatypeObjectIdentifier, PROPERTY_ID>(
                            selectedObservable as BACnetDatatypeObjectIdentifier,
                            possibles[index2]));
                    }

                    Diagnostic.Log("Building New Packet, length " + read.Count, true);
                    BACnetOutPacket outPacket = new BACnetOutPacket(device);

                    outPacket.SetDestinationAddress(device);
                    outPacket.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY_MULTIPLE);

                    // Every collected pair is written again into a new packet, so the request in
                    // round n carries n entries; e.g. the fifth send holds five object/property
                    // pairs.
                    foreach (Tuple<BACnetDatatypeObjectIdentifier, PROPERTY_ID> t in read)
                    {
                        outPacket.SetObjectID(t.Item1);
                        outPacket.SetPropertyID(t.Item2);
                    }

                    // Now that we have created our packet with all the entries, send it and wait for a reply
                    byte invokeIDSent = outPacket.EncodeAndSendConfirmedServicePacket();

                    RespType resp = WaitForResponse(5000, true, false, false, invokeIDSent, null);
                    // A complex ack means the device handled this size, so the loop goes on and
                    // adds one more entry.
                    if(resp is RespTypeComplexAck)
                    {
                    }
                    else if (resp is RespTypeAbortPDU)
                    {
                        // These two reasons are the accepted ways for the device to refuse a
                        // request that became too large; any other reason fails.
                        List<MessageTypeApp.ABORT_REASON> expectedAbortReasons = new List<MessageTypeApp.ABORT_REASON>() { MessageTypeApp.ABORT_REASON.BUFFER_OVERFLOW, MessageTypeApp.ABORT_REASON.SEGMENTATION_NOT_SUPPORTED };
                        if (!resp.CheckAbortReason(expectedAbortReasons))
                        {
                            MarkDiagnosticFailed("tpde01683 - " + Diagnostic.cm_FormatExpectedAborts(resp, expectedAbortReasons));
                            return;
                        }
                        // Ending the inner loop returns to the outer loop, which steps the log out
                        // and starts a new, empty request list.
                        keepGoing = false;
                        break;
                    }
                    else if (resp is RespTypeTimeout)
                    {
                        MarkDiagnosticFailed("tpde01637 - Unexpected Response: " + resp);
                        return;
                    }
                    else
                    {
                        MarkDiagnosticFailed("tpde01183 - Unexpected Response: " + resp);
                        fail = true;
                        return;
                    }

                    Reports.MessageTodo("m2259 - investigate", ReleaseTarget.BEFORE_BETA);

                    Diagnostic.Sleep(100);
                } // end while

                Diagnostic.LogStepOut();
            }  // End of while time


            if (!fail)
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
