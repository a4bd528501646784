/*
 * Tries to write Null into the Priority_Array of one sample object of each supported commandable
 * type, and expects the device to refuse. It runs only when writes are enabled and the
 * object-types diagnostic has passed. Each write goes through TestAtPriority, which marks the
 * diagnostic failed itself on a bad response and returns false. Execute only tracks whether any
 * failure was seen, and marks success when there was none.
 */
using System;

using Diagnostics;
using DiagnosticSupport;
using GUILibrary;
using BaseLibrary;
using BACnetLibrary;
using BACnetLibrary.Packets;
using static BACnetLibrary.BACnetEnums;
using static BACnetLibrary.MessageTypeApp;

namespace Diagnostics
{
    public class BITS_00034_CheckPrioArraysReadOnly : DiagnosticOld
    {
        string helpString = @"http://help.example/wiki/index.php?title=BIT00034";

        public BITS_00034_CheckPrioArraysReadOnly(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {

            ConfigureDiagnosticLabels("BITS", "BIT00034", "Are Priority Arrays Read Only?", helpString);
        }

        /// <summary>
        /// Declares this as a diagnostic that writes to the device, which is what CheckWriteEnabled
        /// is checked against at the start of Execute.
        /// </summary>
        protected override bool isWriteDiagnostic { get { return true; } }

        protected override void Execute()
        {
            if (! CheckWriteEnabled())
                return;

            if (DependencyCheckFails("tpde00757", typeof(BITS_00023_ObjectTypesCheck)))
                return;

            CandidateBuilder cb = new CandidateBuilder(device);

            cb.AddSupportedCommandableTypes();
            // One object per candidate type keeps the number of writes to the number of
            // commandable types supported.
            cb.AddOneSampleOfEachCandidateType(true);
            bool pfe = false;
            Diagnostic.LogStepIn();
            Diagnostic.Log("Response should be a Write Access Denied or Unknown Property to pass", true);
            foreach (BACnetLibrary.BACnetDatatypeObjectIdentifier cboid in cb.candidateObjectIDlist)
            {
                RespType resp = null;
                Diagnostic.Log("Attempting to write to Priority Array for BACnet Object: " + cboid.ToString(), true);

                // With a duration limit under 1000, only priority 3 is tried. Otherwise priorities
                // 1 through 16 are tried in turn, stopping at the first that fails; for example, a
                // failure at priority 5 leaves 6 to 16 untested for that object.
                if (Diagnostic.durationLimit < 1000)
                { // no need to test each priority.  Just 1. 
                    if (!TestAtPriority(cboid, 3, out resp))
                        pfe = true;
                }
                else
                { // test 1-16, but skip if a failure is seen 

                    for (int priority = 1; priority <= 16; priority++)
                    {
                        if (!TestAtPriority(cboid, priority, out resp))
                        {
                            pfe = true;
                            break;
                        }
                    }
                }
                // pfe is not reset between objects, so once any object has failed, the log line
                // for every later object reads as failed.
                if (!pfe)
                {
                    Diagnostic.Log("Good, response is " + resp?.ToString(),true);
                }
                else
                {
                    Diagnostic.Log("Failed, response is " + resp?.ToString(),true);
                }
            }
            // When a failure was seen, nothing more is marked here, because TestAtPriority has
            // already recorded the failure.
            if (!pfe)
            {
                MarkDiagnosticSuccess();
            }
        }


        /// <summary>
        /// Writes Null to Priority_Array at the given priority and returns true when the device
        /// answers with property/Write-Access-Denied, or with property/Unknown-Property for types
        /// other than Analog Output and Binary Output. A timeout fails with its own message. The
        /// response is always handed back through epdu so the caller can log it.
        /// </summary>
        private bool TestAtPriority(BACnetLibrary.BACnetDatatypeObjectIdentifier boi, int priority, out RespType epdu)
        {
            RespType resp = WriteBACnetPropertyResp(boi, PROPERTY_ID.PROP_PRIORITY_ARRAY, new BACnetDatatypeNull(), priority);

            epdu = resp;
            if (resp is RespTypeTimeout) {
                MarkDiagnosticFailed("tpde00934 - Timeout");
                return false;
            }

            if (!CheckErrorPDU(resp, ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_WRITE_ACCESS_DENIED)) {

                // Analog and Binary Outputs must have a Priority_Array, so for them
                // Unknown-Property gets its own failure message, and any other response gets the
                // generic one.
                if( boi.objectType == OBJECT_TYPE.OBJECT_ANALOG_OUTPUT || boi.objectType == OBJECT_TYPE.OBJECT_BINARY_OUTPUT)
                {
                    if (CheckErrorPDU(resp, ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_UNKNOWN_PROPERTY))
                    {
                        MarkDiagnosticFailed(string.Format("tpde01643 - {0} Objects are required to have Priority_Arrays. Test fails due to [{1}] response.", boi.objectType, Diagnostic.cm_FormatError(resp)));
                        return false;
                    }
                    else
                    {
                        MarkDiagnosticFailed(string.Format("tpde00524 - Expected a 'Write Access Denied' Error PDU when attempting to write to Priority Array of {0}, not [{1}]", boi, resp));
                        return false;
                    }
                }
                else
                {
                    // Object types outside those two may lack the array, so Unknown-Property is
                    // also accepted for them.
                    if (!CheckErrorPDU(resp, ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_UNKNOWN_PROPERTY))
                    {
                        MarkDiagnosticFailed(string.Format("tpde00524 - Expected a 'Write Access Denied' Error PDU when attempting to write to Priority Array of {0}, not [{1}]", boi, resp));
                        return false;
                    }
                }
            }

            return true;
        }
    }

}
