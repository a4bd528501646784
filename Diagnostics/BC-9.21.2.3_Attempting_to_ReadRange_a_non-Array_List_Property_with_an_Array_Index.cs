/*
 * Checks how a device answers a ReadRange with an array index on list properties that are not
 * arrays, and runs only when the device reports protocol revision 10 or higher. For each
 * object-type and property pair in the inherited list
 * objectPropertyList_ListProperties_Non_Array_of_Lists, it takes the first suitable object from
 * all of the device's objects. It reads the property plainly to see whether it exists, then sends
 * a ReadRange with index 1 and judges the reply. The diagnostic is marked successful at the end
 * only if no pair was marked failed.
 */
using System;
using BACnetLibrary;
using GUILibrary;
using DiagnosticSupport;
using Reporters;
using static GUILibrary.Support;

namespace Diagnostics
{
    /// <summary>
    ///     Attempts to ReadRange list properties that are not arrays, using an array index,
    ///     and checks that the device answers with an acceptable reject or error.
    /// </summary>
    public class BC_9_21_2_3_Attempting_to_ReadRange_a_nonǂArray_List_Property_with_an_Array_Index : BC_9_21_1_1_ReadRange_All_Items_in_the_List
    {
        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="deviceTreeNode"></param>
        public BC_9_21_2_3_Attempting_to_ReadRange_a_nonǂArray_List_Property_with_an_Array_Index(myTreeNode deviceTreeNode )
            : base(deviceTreeNode)
        {
            // The test only reads from the device and needs the device object, so these flags keep
            // it among the non-write diagnostics.
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            requiresDeviceObject = true;
            approximateDurationSeconds = 2;
        }

        /// <summary>
        /// Once you have established the scope and targets, the testing and results requirement are common
        /// This section is common to all the tests
        /// </summary>
        protected override void Execute()
        {
            bool failed = false;

            uint protocolRevision = ConfirmProtocolRevisionRead(true);
            // Devices below revision 10 are marked as ignored rather than failed, and no request
            // is sent.
            if (protocolRevision < 10)
            {
                MarkDiagnosticIgnore("This test if for Protocol Revision 10 and above");
                return;
            }

            ConfirmProtocolServicesSupportedRead();

            // The candidate pool holds every object of the device, so FindFirstSuitableObject can
            // choose from all of them for each object type in the list.
            DiagnosticSupport.CandidateBuilder candidates = new CandidateBuilder(device);
            candidates.AddAllObjects();

            foreach (Tuple<BACnetEnums.OBJECT_TYPE, PROPERTY_ID> objectProperty in objectPropertyList_ListProperties_Non_Array_of_Lists)
            {
                BACnetObject testObject = candidates.FindFirstSuitableObject(objectProperty.Item1);
                // When the device has no object of this type, the pair is skipped without failing
                // the test.
                if (testObject == null)
                    continue;

                try
                {
                    bool needToRunTest = true;

                    Log($"Attempting to Read Property {testObject}.{objectProperty.Item2} to see if it exists.");

                    RespType exists = testObject.ReadPropertyResp(objectProperty.Item2, -1,
                        alsoLogResult: true);
                    if (exists is RespTypeErrorPDU)
                    {
                        // For the log buffer of trend log and event log objects, an error on the
                        // plain read is accepted, because that property is a list that does take
                        // an index.
                        if ((objectProperty.Item1 == BACnetEnums.OBJECT_TYPE.OBJECT_TRENDLOG ||
                             objectProperty.Item1 == BACnetEnums.OBJECT_TYPE.OBJECT_EVENT_LOG) &&
                            objectProperty.Item2 == PROPERTY_ID.PROP_LOG_BUFFER)
                        {
                            // this is allowed (tho somewhat ambiguous)  It is a list of something, so it does take an index
                            needToRunTest = true;
                        }
                        else
                        {
                            // An unknown-property error is logged once per step. The ReadRange
                            // below is still sent, and the same error is accepted there.
                            if (exists.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY,
                                out string explaination))
                            {
                                LogStepInOnce(
                                    $"{cm_ObjectPropertyPair(testObject, objectProperty.Item2)} does not exist, continuing test.");

                                needToRunTest = false;
                            }
                        }

                    }

                    Log($"Now attempting to ReadRange {testObject}.{objectProperty.Item2}[1] (with an index).");

                    RespType resp = testObject.ReadRange(objectProperty.Item2, 1, alsoLogResult: true);
                    // A reject is accepted only when its reason is unrecognized service, which
                    // covers devices that do not implement ReadRange. Any other reject reason
                    // fails the test.
                    if (resp is RespTypeRejectPDU)
                    {
                         if (resp.CheckRejectReason(APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE))
                        {
                            LogStepInOnce($"Acceptable response: {resp}");
                        }
                        else
                        {
                            MarkDiagnosticFailed(
                                $"tpde00461 - Unacceptable response: {cm_FormatError(resp)}");
                            failed = true;
                        }
                    }
                    else if (!resp.IsErrorPDUthatEquals(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.PROPERTY_IS_NOT_AN_ARRAY) &&
                        !resp.IsErrorPDUthatEquals(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.READ_ACCESS_DENIED) &&
                        !resp.IsErrorPDUthatEquals(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY)
                        )
                    {
                        MarkDiagnosticFailed(
                            $"tpde01299 - For ReadRange {testObject}.{objectProperty.Item2}, expected error Property.Property_Is_Not_an_Array, but got: [{resp}]");
                        failed = true;
                    }
                    else
                    {
                        LogStepIn();
                        Log($"Received acceptable response: {resp}");
                        LogStepOut();
                    }
                }
                catch (Exception ex)
                {
                    // An exception is reported and the loop moves on to the next pair, but it does
                    // not set failed, so on its own it does not stop success from being marked.
                    Reports.MessagePanic("m1753", ex);
                }
            }

            if (!failed)
            {
                MarkDiagnosticSuccess();
            }

        }
    }
}
