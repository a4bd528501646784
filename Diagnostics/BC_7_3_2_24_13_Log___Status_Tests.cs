/*
 * Exercises Trend Log status records. First it checks that the Object_Types_Supported claim
 * matches the Trend Log objects actually found: none found and none claimed means the test is
 * ignored, and objects found without the claim means failure. On a suitable object it runs a
 * numbered sequence. The sequence disables logging, writes Record_Count to 0 and expects exactly 1
 * record, and reads the log buffer with ReadRange. It then turns Enable on and off and reads the
 * buffer again, by position and by time. The first error response fails the test and returns at
 * once. A finally block restores the object's properties on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GUILibrary;
using DiagnosticSupport;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;
using static System.Math;
using static BACnetLibrary.BACnetMisc;
using Reporters;

namespace Diagnostics
{
    class BC_7_3_2_24_13_Log_ǂ_Status_Tests : DiagnosticNew
    {
        public BC_7_3_2_24_13_Log_ǂ_Status_Tests(GUILibrary.myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            // The sequence writes Enable and Record_Count on the device.
            isWriteDiagnostic = true;
            approximateDurationSeconds = 2;
        }
        protected override void Execute()
        {
            ConfirmProtocolRevisionRead(true);
            var has_required_ojects = ConfirmObjectTypesSupported(OBJECT_TYPE.OBJECT_TREND_LOG, false);

            CandidateBuilder candidates = new CandidateBuilder(device);
            // The object is looked up before the support check, so the branch below can compare
            // the candidate count against the device's claim.
            var obj = candidates.FindFirstSuitableObject(OBJECT_TYPE.OBJECT_TREND_LOG, true, false);

            if (!has_required_ojects)
            {
                // With no candidates and no claimed support the test does not apply. Objects
                // present despite the claim of no support is a contradiction and fails.
                if (candidates.candidateObjectIDlist.Count == 0)
                {
                    MarkDiagnosticIgnore("No Trend Log Object, and Trend Log Objects not supported. Ignoring test.");
                }
                else
                {
                    MarkDiagnosticFailed(string.Format("tpde01328 - Object_Types_SUpported indicated this device does not support Trend Log Object, yet there seems to be {0} such objects. Test fails.", candidates.candidateObjectIDlist.Count));
                }
            }
            else
            {
                if (obj == null)
                {
                    MarkDiagnosticSkippingTest("tpde01330 - Could not find a suitable Trend Log Object to test with. Skipping test.");
                }
                else
                {
                    try
                    {
                        var backups = new List<BACnetProperty>();

                        Diagnostic.Log(string.Format("1. Write {0}", Diagnostic.cm_ObjectPropertyValueWrite(obj, PROPERTY_ID.PROP_ENABLE, false)));
                        // This first Enable write goes through PushPropertyResponse, whereas the
                        // later writes use WritePropertyResp. The finally block calls
                        // RestoreProperties on this same object.
                        BACnetProperty set_enable = new BACnetPropertyEnable(false);
                        var resp = obj.PushPropertyResponse(set_enable);
                        // Only a RespTypeError fails a step; other reply types let the sequence
                        // continue. Each early return still runs the finally block.
                        if (resp is RespTypeError)
                        {
                            MarkDiagnosticFailed(Diagnostic.cm_WriteErrorResponse("tpde01421", "Failed to write", obj, PROPERTY_ID.PROP_ENABLE, false, resp));
                            return;
                        }

                        Diagnostic.Log(string.Format("2. Write {0}", Diagnostic.cm_ObjectPropertyValueWrite(obj, PROPERTY_ID.PROP_RECORD_COUNT, 0)));
                        // Writing 0 clears the buffer. Step 3 then expects exactly one record, so
                        // the device must add one record of its own after the clear.
                        var set_record_count = new BACnetPropertyRecordCount(0);
                        resp = obj.WritePropertyResp(set_record_count);
                        if (resp is RespTypeError)
                        {
                            MarkDiagnosticFailed(Diagnostic.cm_WriteErrorResponse("tpde01472", "Failed to write", obj, set_record_count, resp));
                            return;
                        }

                        Diagnostic.Log("3. VERIFY Record_Count = 1");
                        // Compared against 1, not 0, for the reason given at step 2.
                        var num_records = obj.ReadPropertyUint(PROPERTY_ID.PROP_RECORD_COUNT).Value;
                        if (num_records != 1)
                        {
                            MarkDiagnosticFailed(Diagnostic.cm_ReadbackError("tpde01547", obj, PROPERTY_ID.PROP_RECORD_COUNT, num_records, 1));
                            return;
                        }

                        Diagnostic.Log("4. TRANSMIT ReadRange, record posn1:count1");
                        // Position 1, count 1 reads the single record left after the clear.
                        resp = obj.ReadRangePosition(PROPERTY_ID.PROP_LOG_BUFFER, 1, 1, true);
                        if (resp is RespTypeError)
                        {
                            MarkDiagnosticFailed(Diagnostic.cm_GenErrorResponse("tpde01548", "Could not ReadRange", obj, PROPERTY_ID.PROP_LOG_BUFFER, resp));
                            return;
                        }

                        Reports.MessageTodo("m1914 - check the flags");

                        // The cast gives the null literal the type uint?, which picks the
                        // ReadRange overload taking that type. Only an error reply fails this
                        // read.
                        resp = obj.ReadRange(PROPERTY_ID.PROP_LOG_BUFFER, (uint?)null, true);
                        if (resp is RespTypeError)
                        {
                            MarkDiagnosticFailed(Diagnostic.cm_GenErrorResponse("tpde01559", "Could not ReadRange", obj, PROPERTY_ID.PROP_LOG_BUFFER, resp));
                            return;
                        }

                        Diagnostic.Log(string.Format("6. Write {0}", Diagnostic.cm_ObjectPropertyValueWrite(obj, PROPERTY_ID.PROP_ENABLE, true)));
                        // Turning Enable on and then off creates the status changes that steps 8
                        // to 11 read back.
                        set_enable = new BACnetPropertyEnable(true);
                        resp = obj.WritePropertyResp(set_enable);
                        if (resp is RespTypeError)
                        {
                            MarkDiagnosticFailed(Diagnostic.cm_WriteErrorResponse("tpde01560", "Failed to write", obj, PROPERTY_ID.PROP_ENABLE, false, resp));
                            return;
                        }

                        Diagnostic.Log(string.Format("7. Write {0}", Diagnostic.cm_ObjectPropertyValueWrite(obj, PROPERTY_ID.PROP_ENABLE, false)));
                        set_enable = new BACnetPropertyEnable(false);
                        resp = obj.WritePropertyResp(set_enable);
                        if (resp is RespTypeError)
                        {
                            MarkDiagnosticFailed(Diagnostic.cm_WriteErrorResponse("tpde01561", "Failed to write", obj, PROPERTY_ID.PROP_ENABLE, false, resp));
                            return;
                        }

                        Diagnostic.Log("8. TRANSMIT ReadRange, record posn1:count2");
                        // Count 2 asks for the first two records by position.
                        resp = obj.ReadRangePosition(PROPERTY_ID.PROP_LOG_BUFFER, 1, 2, true);

                        if (resp is RespTypeError)
                        {
                            MarkDiagnosticFailed(Diagnostic.cm_GenErrorResponse("tpde01562", "Could not ReadRange", obj, PROPERTY_ID.PROP_LOG_BUFFER, resp));
                            return;
                        }
                        Reports.MessageTodo("m1915 - 9. check the flags");

                        Diagnostic.Log("10. TRANSMIT ReadRange (2154 - 12 - 31, 23:59:59.99), count -1");
                        // A negative count in a by-time ReadRange asks for records before the
                        // reference time. A reference far past any real timestamp therefore
                        // selects the newest record, which step 11 expects to be the log-disable
                        // record.
                        resp = obj.ReadRange(PROPERTY_ID.PROP_LOG_BUFFER, new BACnetDateTime(new BACnetDate(2154, 12, 31), new BACnetTime(23, 59, 59, 99)), -1, true);
                        if (resp is RespTypeError)
                        {
                            MarkDiagnosticFailed(Diagnostic.cm_GenErrorResponse("tpde01563", "Could not ReadRange", obj, PROPERTY_ID.PROP_LOG_BUFFER, resp));
                            return;
                        }

                        Diagnostic.Log("11. RECEIVE ReadRangeAck 'Result Flags’ = (False, True, False), ‘Item Count’ = 1, ‘Item Data’ = (a log - disable record)");
                        Reports.MessageTodo("m1916 - do we receive this?");

                        // Reached only when every step above got a reply that was not an error.
                        MarkDiagnosticSuccess();
                    }
                    finally
                    {
                        // Runs after success, after every early failure return and after
                        // exceptions alike.
                        obj.RestoreProperties();
                    }
                }
            }
        }
    }

}
