/*
 * Checks that an object of a given type carries either the full set of intrinsic alarm properties
 * or none of them. Each Execute builds required and optional property lists through
 * ExecuteHelperAnalog or ExecuteHelperBinary. ExecuteHelper then takes the first suitable object
 * of that type, classifies it by whether the first required property reads, and checks every
 * remaining property against that verdict. Failures are reported inside ExecuteHelper, and a true
 * return makes the caller mark success. AV and AO reuse the AI class; BO and BV reuse the BI
 * class.
 */
using System;
using System.Collections.Generic;
using DiagnosticSupport;
using BACnetLibrary;
using BaseLibrary;
using GUILibrary;
using Reporters;


namespace Diagnostics
{
    /// <summary>
    /// Test: Required_Parameters_for_Intrinsic_Alarms_Consistency_Test – determines that the required properties are present for an object that supports the Intrinsic Reporting option
    /// </summary>
    public class BITS_00600_A_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_AI : DiagnosticNew
    {
        /// <summary>
        /// Marks the diagnostic as non-writing and runnable on a real device, needing the Device
        /// object, with a short expected runtime; the derived classes get these settings through
        /// their base constructor call.
        /// </summary>
        public BITS_00600_A_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_AI(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;                                //is able to run on a real device under test
            requiresDeviceObject = true;
            this.approximateDurationSeconds = 2;
        }              

        /// <summary>
        /// Actual execution steps for the diagnostic
        /// </summary>
        protected override void Execute()
        {
            // Only logs the object types still pending as a to-do message; it has no effect on the
            // verdict.
            Reports.MessageTodo("m1352 - implement for MSV, Trend Log, Event Log, Load Control Trend Log Multiple, Access Point, Axx Zonde, CDI, Char String Value, LAV, Bitstring Value, Int Value, Pos Int Value, G.Group Obj, Channel", ReleaseTarget.SCR);
            // The revision decides below whether Event_Detection_Enable joins the required list.
            uint rev = ConfirmProtocolRevisionRead(false);
            // Success is marked only on a true return; a false return has already been marked
            // failed inside ExecuteHelper.
            if (ExecuteHelperAnalog(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_INPUT, rev, "Intrinsic Alarming")) MarkDiagnosticSuccess();
        }

        /// <summary>
        /// Builds the analog intrinsic alarm property lists for objType and returns ExecuteHelper's
        /// verdict on them.
        /// </summary>
        protected bool ExecuteHelperAnalog(BACnetEnums.OBJECT_TYPE objType, uint revision, string capability)
        {
            List<PROPERTY_ID> requiredPIDs = new List<PROPERTY_ID>();
            List<PROPERTY_ID> optionalPIDs = new List<PROPERTY_ID>();

                // Order matters: this first required entry, Event_Time_Stamps, is the probe that
                // ExecuteHelper uses to decide whether the object supports the capability.
                requiredPIDs.Add(PROPERTY_ID.PROP_EVENT_TIME_STAMPS);
                requiredPIDs.Add(PROPERTY_ID.PROP_TIME_DELAY);
                requiredPIDs.Add(PROPERTY_ID.PROP_NOTIFICATION_CLASS);
                requiredPIDs.Add(PROPERTY_ID.PROP_LIMIT_ENABLE);
                requiredPIDs.Add(PROPERTY_ID.PROP_EVENT_ENABLE);
                requiredPIDs.Add(PROPERTY_ID.PROP_ACKED_TRANSITIONS);
                requiredPIDs.Add(PROPERTY_ID.PROP_NOTIFY_TYPE);
                // Event_Detection_Enable is required only when isPropertyPossible allows it for
                // this type at the given revision, so it is not expected where that check says it
                // cannot exist.
                if (BACnetObject.isPropertyPossible(objType, PROPERTY_ID.PROP_EVENT_DETECTION_ENABLE, revision))
                    requiredPIDs.Add(PROPERTY_ID.PROP_EVENT_DETECTION_ENABLE);
                // High_Limit, Low_Limit and Deadband are the analog-only entries; the binary
                // helper has none of them.
                requiredPIDs.Add(PROPERTY_ID.PROP_HIGH_LIMIT);
                requiredPIDs.Add(PROPERTY_ID.PROP_LOW_LIMIT);
                requiredPIDs.Add(PROPERTY_ID.PROP_DEADBAND);

                // Optional properties are never demanded, but any one of them reading successfully
                // on an object judged non-supporting is a failure.
                optionalPIDs.Add(PROPERTY_ID.PROP_EVENT_MESSAGE_TEXTS);
                optionalPIDs.Add(PROPERTY_ID.PROP_EVENT_MESSAGE_TEXTS_CONFIG);
                optionalPIDs.Add(PROPERTY_ID.PROP_EVENT_ALGORITHM_INHIBIT_REF);
                optionalPIDs.Add(PROPERTY_ID.PROP_EVENT_ALGORITHM_INHIBIT);
                optionalPIDs.Add(PROPERTY_ID.PROP_TIME_DELAY_NORMAL);

                return ExecuteHelper(objType, requiredPIDs, optionalPIDs, capability);
       }


        /// <summary>
        /// Returns true when no mismatch is found, including when the device has no object of
        /// objType at all.
        /// </summary>
        protected bool ExecuteHelper(BACnetEnums.OBJECT_TYPE objType, List<PROPERTY_ID> requiredPIDs,
            List<PROPERTY_ID> optionalPIDs, string capability)
        {
            // failed collects every mismatch so the loops keep running and report all of them. The
            // two found flags are set at most once, by the first required property, and never
            // both.
            bool failed = false;
            bool foundObjectThatSupportsCapability = false;
            bool  foundObjectThatDoesNotSupportCapability = false;

            Reports.MessageTodo("m1994 - AND check that the device does not respond to items that are NOT on the property list", ReleaseTarget.SCR);


            CandidateBuilder cb = new CandidateBuilder(device);
            // Only this first suitable object is examined; other objects of the same type are not
            // checked.
            BACnetDatatypeObjectIdentifier boid = cb.FindFirstSuitableObjectID(objType);
            if (boid == null)
            {
                Diagnostic.Log($"Could not find an existing {objType} object to test with. Ignoring test.");
                // Nothing is read in this case, and every shown caller turns this true into a
                // success mark.
                return true;
            }

            BACnetObject bo = BACnetObject.Factory(device, boid);

            Diagnostic.Log($"Testing whether [{bo}] supports {capability} capability by reading first required Property");
            // Paired with the step-out before the final return; the early return above comes
            // before this, so the log depth stays balanced.
            Diagnostic.LogStepIn();

            foreach (PROPERTY_ID pid in requiredPIDs)
            {
                Diagnostic.Log($"Checking if {pid} exists");
                RespType resp = bo.ReadPropertyResp(pid, -1, log:true, sendLogMessage:false);
                // Only an Error PDU counts as the property being absent; any other response counts
                // as present.
                if (resp is RespTypeErrorPDU)
                {
                    // The object was already judged supporting, so a missing required property
                    // fails; continue lets the remaining properties still be checked.
                    if (foundObjectThatSupportsCapability)
                    {
                        MarkDiagnosticFailed($"tpde01173 - Failed to read [{pid}] for [{bo}], test fails");
                        failed = true;
                        continue;
                    }
                    else if (foundObjectThatDoesNotSupportCapability)
                    {
                        Diagnostic.LogStepIn();
                        Diagnostic.Log("It does not - good!");
                        Diagnostic.LogStepOut();
                    }
                    else
                    {
                        // The first required property errored and nothing was decided yet, so the
                        // object is judged non-supporting and every later property must also be
                        // absent.
                        Diagnostic.Log($"Established [{bo}] does NOT support {capability} capability.");
                       foundObjectThatDoesNotSupportCapability = true;
                    }

                    continue;
                }
                // A present property on a supporting object is the expected case.
                if (foundObjectThatSupportsCapability)
                {
                    continue;
                }
                // A present property on a non-supporting object breaks the all-or-none rule.
                // Example: Event_Time_Stamps returns an Error PDU, then Time_Delay reads fine,
                // which gives tpde01174.
                if (foundObjectThatDoesNotSupportCapability)
                {
                    MarkDiagnosticFailed($"tpde01174 - Did not expect to find a [{pid}] propery for [{bo}] that we believe does NOT support {capability} capability. Test fails");
                    failed = true;
                    continue;
                }
                // The first required property read, so the object is judged supporting and every
                // later required property must also read.
                Diagnostic.Log($"Established [{bo}] DOES support {capability} capability.");
                    foundObjectThatSupportsCapability= true;

            }


            // Optional properties only count against a non-supporting object; an Error PDU or a
            // supporting object skips them.
            foreach (PROPERTY_ID pid in optionalPIDs)
            {
                RespType resp = bo.ReadPropertyResp(pid, -1, log: true, sendLogMessage: false);
                if (resp is RespTypeErrorPDU)
                {

                    continue;
                }
                if (foundObjectThatSupportsCapability)
                {
                    continue;
                }
                if (foundObjectThatDoesNotSupportCapability)
                {
                    MarkDiagnosticFailed($"tpde01175 - Did not expect to find a [{pid}] propery for [{bo}] that we believe does NOT support {capability} capability. Test fails");
                    failed = true;
                    continue;
                }
 
            }

            // Nothing extra is logged for a supporting object that passed.
            if (!failed)
            {
                if (foundObjectThatDoesNotSupportCapability)
                {
                    Diagnostic.Log($"This object does not support the {capability} capability, ignoring.");
                }
                else
                {
                    //we know that it DOES contain all the right ones.
                }
            }


            Diagnostic.LogStepOut();

            // A non-supporting object whose properties are all absent also returns true.
            return !failed;
        }
    }

    /// <summary>
    /// Test: Required_Parameters_for_Intrinsic_Alarms_Consistency_Test – determines that the required properties are present for an object that supports the Intrinsic Reporting option
    /// </summary>
    public class BITS_00600_C_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_AV : BITS_00600_A_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_AI
    {
        /// <summary>
        /// Reuses the analog check from the AI class on Analog Value objects.
        /// </summary>
        public BITS_00600_C_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_AV(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
        }

        /// <summary>
        /// Actual execution steps for the diagnostic
        /// </summary>
        protected override void Execute()
        {
            uint rev = ConfirmProtocolRevisionRead(false);
            if (ExecuteHelperAnalog(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE, rev, "Intrinsic Alarming")) MarkDiagnosticSuccess();
        }

    }

    /// <summary>
    /// Test: Required_Parameters_for_Intrinsic_Alarms_Consistency_Test – determines that the required properties are present for an object that supports the Intrinsic Reporting option
    /// </summary>
    public class BITS_00600_B_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_AO : BITS_00600_A_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_AI
    {
        /// <summary>
        /// Same analog check, applied to Analog Output objects.
        /// </summary>
        public BITS_00600_B_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_AO(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
        }

        /// <summary>
        /// Actual execution steps for the diagnostic
        /// </summary>
        protected override void Execute()
        {
            uint rev = ConfirmProtocolRevisionRead(false);
            if (ExecuteHelperAnalog(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, rev, "Intrinsic Alarming")) MarkDiagnosticSuccess();
        }
    }  


    /// <summary>
    /// Test: Required_Parameters_for_Intrinsic_Alarms_Consistency_Test – determines that the required properties are present for an object that supports the Intrinsic Reporting option
    /// </summary>
    public class BITS_00600_D_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_BI : BITS_00600_A_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_AI
    {
        /// <summary>
        /// Adds the binary list builder; the BO and BV classes derive from this class to reuse it.
        /// </summary>
        public BITS_00600_D_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_BI(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
        }
        /// <summary>
        /// Builds the binary lists without the limit and deadband properties. It adds Alarm_Value
        /// for input and value objects or Feedback_Value for output objects, then returns
        /// ExecuteHelper's verdict.
        /// </summary>
        protected bool ExecuteHelperBinary(BACnetEnums.OBJECT_TYPE objType, string capability)
        {
            List<PROPERTY_ID> requiredPIDs = new List<PROPERTY_ID>();
            List<PROPERTY_ID> optionalPIDs = new List<PROPERTY_ID>();

            // Event_Time_Stamps again comes first, so it serves as the probe property.
            requiredPIDs.Add(PROPERTY_ID.PROP_EVENT_TIME_STAMPS);
            requiredPIDs.Add(PROPERTY_ID.PROP_TIME_DELAY);
            requiredPIDs.Add(PROPERTY_ID.PROP_NOTIFICATION_CLASS);
            requiredPIDs.Add(PROPERTY_ID.PROP_EVENT_ENABLE);
            requiredPIDs.Add(PROPERTY_ID.PROP_ACKED_TRANSITIONS);
            requiredPIDs.Add(PROPERTY_ID.PROP_NOTIFY_TYPE);
            // Unlike the analog helper, this method reads the revision itself instead of taking it
            // as a parameter.
            uint revision = ConfirmProtocolRevisionRead(false);
            if (BACnetObject.isPropertyPossible(objType, PROPERTY_ID.PROP_EVENT_DETECTION_ENABLE, revision))
                requiredPIDs.Add(PROPERTY_ID.PROP_EVENT_DETECTION_ENABLE);
   
            // For any other object type neither Alarm_Value nor Feedback_Value is added, and only
            // the common properties are required.
            if (objType==BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_INPUT ||objType==BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE)
                requiredPIDs.Add(PROPERTY_ID.PROP_ALARM_VALUE);

            if ( objType == BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_OUTPUT )
                requiredPIDs.Add(PROPERTY_ID.PROP_FEEDBACK_VALUE);


            optionalPIDs.Add(PROPERTY_ID.PROP_EVENT_MESSAGE_TEXTS);
            optionalPIDs.Add(PROPERTY_ID.PROP_EVENT_MESSAGE_TEXTS_CONFIG);
            optionalPIDs.Add(PROPERTY_ID.PROP_EVENT_ALGORITHM_INHIBIT_REF);
            optionalPIDs.Add(PROPERTY_ID.PROP_EVENT_ALGORITHM_INHIBIT);
            optionalPIDs.Add(PROPERTY_ID.PROP_TIME_DELAY_NORMAL);

            return ExecuteHelper(objType, requiredPIDs, optionalPIDs, capability);
        }
        /// <summary>
        /// Actual execution steps for the diagnostic
        /// </summary>
        protected override void Execute()
        {
            // Success is marked only on a true return from the shared check.
            if (ExecuteHelperBinary(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_INPUT, "Intrinsic Alarming")) MarkDiagnosticSuccess();
        }
    }
    /// <summary>
    /// Test: Required_Parameters_for_Intrinsic_Alarms_Consistency_Test – determines that the required properties are present for an object that supports the Intrinsic Reporting option
    /// </summary>
    public class BITS_00600_E_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_BO : BITS_00600_D_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_BI
    {
        /// <summary>
        /// Inherits ExecuteHelperBinary from the BI class; for this type Feedback_Value takes
        /// Alarm_Value's place in the required list.
        /// </summary>
        public BITS_00600_E_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_BO(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
        }

        /// <summary>
        /// Actual execution steps for the diagnostic
        /// </summary>
        protected override void Execute()
        {
            if (ExecuteHelperBinary(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_OUTPUT, "Intrinsic Alarming")) MarkDiagnosticSuccess();
        }
    }

    /// <summary>
    /// Test: Required_Parameters_for_Intrinsic_Alarms_Consistency_Test – determines that the required properties are present for an object that supports the Intrinsic Reporting option
    /// </summary>
    public class BITS_00600_F_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_BV : BITS_00600_D_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_BI
    {
        /// <summary>
        /// Binary Value objects get Alarm_Value in the required list, the same as Binary Input.
        /// </summary>
        public BITS_00600_F_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_BV(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
        }

        /// <summary>
        /// Actual execution steps for the diagnostic
        /// </summary>
        protected override void Execute()
        {
            if (ExecuteHelperBinary(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE, "Intrinsic Alarming")) MarkDiagnosticSuccess();
        }
    }
}
