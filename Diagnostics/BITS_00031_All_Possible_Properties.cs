/*
 * Reads every PROPERTY_ID value, one at a time, from objects in the device object list. A normal
 * value or a PROPERTY/UNKNOWN_PROPERTY error is accepted. Any other error PDU or error response is
 * recorded as a failure. Objects are visited in list order, and a full sweep runs only when an
 * object's type differs from the previous object's. The run returns early on the duration check or
 * on the global stop flag.
 */
namespace Diagnostics
{
    using BACnetLibrary;
    using GUILibrary;
    using Reporters;
    using DiagnosticSupport;
    using System;
    /// <summary>
    /// BITS_00031_All_Possible_Properties.
    /// </summary>
    public class BITS_00031_All_Possible_Properties : DiagnosticNew
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BITS_00031_All_Possible_Properties"/> class.
        /// </summary>
        /// <param name="bnm">bnm.</param>
        public BITS_00031_All_Possible_Properties(myTreeNode device)
            : base(device)
        {
            this.approximateDurationSecondsPerObject = 12;
            this.approximateDurationSecondsPerObjectMSTP = 84;
            Reports.MessageTodo("m1754 - implement proper 7.1.2 when EPICs resolved", ReleaseTarget.Release159);
        }

        /// <summary>
        /// The execute.
        /// </summary>
        protected override void Execute()
        {
            if (!this.ConfirmObjectListRead(true)) return;

            // The duration check is given the full object list count, to go with the per-object
            // duration figures set in the constructor.
            if (CheckDurationPerObject(((BACnetPropertyTypeArray)this.device.propertyObjectList).values.Count)) return;

            BACnetEnums.OBJECT_TYPE prevObj = ((BACnetEnums.OBJECT_TYPE)999);
            // passed is set to true when a failure is recorded. Success is marked at the end only
            // if it stayed false.
            bool passed = false;

            // Grid is starting to eliminate un-focusable items anyway
            Diagnostic.focusObjectType = null;

            foreach (BACnetDatatypeObjectIdentifier objID in ((BACnetPropertyTypeArray)this.device.propertyObjectList).values)
            {
                if (Diagnostic.focusObjectType != null && Diagnostic.focusObjectType != objID.objectType)
                {
                    continue;
                }

                // Only consecutive objects of the same type are collapsed. An object list ordered
                // AI, AI, AO, AI sweeps the first AI, the AO and the last AI.
                if (objID.objectType != prevObj)
                {
                    prevObj = objID.objectType;

                    // j runs from 0 to the count of PROPERTY_ID values minus one and is cast
                    // directly to PROPERTY_ID, so each read uses the integer j as the property
                    // identifier.
                    for (int j = 0; j < Enum.GetValues(typeof(PROPERTY_ID)).Length; j++)
                    {
                        // LOG_BUFFER is skipped with a to-do note instead of being read.
                        if (j == (uint)PROPERTY_ID.LOG_BUFFER)
                        {
                            Reports.MessageTodo("m1755 - Implement a test for LogBuffer, and check that ReadRange implemented", ReleaseTarget.Release159);
                            continue;
                        }

                        Diagnostic.Log(String.Format("Reading Object [{0}], Property [{1}]", objID, BACnetEnums.EnumToDescription((PROPERTY_ID)j)), true);

                        // actually just get its value, and see what we get.
                        RespType response2 = this.ReadPropertyResp(objID, (PROPERTY_ID)j );

                        // we're expecting either an error or a legit value.
                        if (response2 is RespTypeErrorPDU)
                        {
                            // 21-Oct-2016 new mandatory error code
                            string log;
                            // An error PDU fails only when its class and code differ from PROPERTY
                            // and UNKNOWN_PROPERTY. The error-PDU branch is tested first, so other
                            // RespTypeError replies reach the second branch.
                            if (!response2.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY, out log))
                            {
                                this.MarkDiagnosticFailed(Diagnostic.cm_GenErrorResponse("tpde01554", "Reading", objID, (PROPERTY_ID)j, response2, MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY));

                                passed = true;
                            }
                        }
                        else if (response2 is RespTypeError)
                        {
                            // all we expect is an error.
                            this.MarkDiagnosticFailed(Diagnostic.cm_GenErrorResponse("tpde01304", "Expecting [ErrClass=Property/Code=Unknown_Property]", objID, (PROPERTY_ID)j, response2));
                            passed = true;
                        }

                        // The stop flag is checked after every read. A stop ends the run at once,
                        // without marking success or failure.
                        if (BaseLibrary.staticsForBaseLib.stopDiagnosticsAndScans)
                        {
                            return;
                        }

                        // A 10 ms pause separates consecutive reads.
                        System.Threading.Thread.Sleep(10);
                    }
                }
            }

            // OK if everything is fine
            if (!passed)
            {
                this.MarkDiagnosticSuccess();
            }
        }
    }
}
