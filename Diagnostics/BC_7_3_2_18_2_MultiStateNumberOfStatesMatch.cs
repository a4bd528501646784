/*
 * Checks that a Multi-state Input's Number_Of_States matches the length of its State_Text array
 * and that every State_Text element can be read. Execute ignores the test when the device has no
 * Multi-state Inputs and otherwise takes the first suitable one. It then reads Number_Of_States,
 * then State_Text at index 0 for the array size, then each element in turn. Any error or mismatch
 * marks a failure and stops the run; reaching the end marks success.
 */
using System;
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using Reporters;
using BaseLibrary;

using static BACnetLibrary.BACnetEnums;
using static Reporters.Constants;
using static DiagnosticSupport.CommunicationsLibrary;

namespace Diagnostics
{
    public class BC_7_3_2_18_2_MultiStateNumberOfStatesMatch : Diagnostic
    {
        // See wiki.
        private string helpString = "http://www.vendor.example/wiki/index.php?title=BC 7.3.2.18.2";

        public BC_7_3_2_18_2_MultiStateNumberOfStatesMatch(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "7.3.2.18.2", "MultiState - Number of States match", helpString);
            approximateDurationSeconds = 2;
        }


        protected override void Execute()
        {
            Diagnostic.Log("Checking if Multi-State Inputs are supported", true);
            if (ConfirmObjectTypesSupported(OBJECT_TYPE.MULTISTATE_INPUT) == false) {
                MarkDiagnosticIgnore("tpde00509 - Multi State Inputs not supported.");
                return;
            }

            Diagnostic.Log("They are, continuing");
            CandidateBuilder c = new CandidateBuilder(device);
            // don't need isDefaultPresentvalue because we only target this object and read its NumberOfStates

            BACnetDatatypeObjectIdentifier objidentifier = c.FindFirstSuitableObjectID(OBJECT_TYPE.MULTISTATE_INPUT, logError: true);
            // Null means no usable Multi-state Input was found, so the test is skipped rather than
            // failed.
            if (objidentifier == null) {
                MarkDiagnosticSkippingTest("tpde00510 - Could not find a suitable Multi-state input to test");
                return;
            }
            // An index of -1 asks for the property without an array index, and the value is taken
            // as a plain integer.
            RespType resp = ReadPropertyResp(objidentifier, PROPERTY_ID.PROP_NUMBER_OF_STATES, -1);
            if (resp is RespTypeError) {
                MarkDiagnosticFailed("tpde00511 - Could not read number of states");
                return;
            }
            int nOfStates = resp.ToInt();
            Diagnostic.Log("Attempting to read the State Text Array length", true);
            // Index 0 of a BACnet array returns its element count rather than an element.
            resp = ReadPropertyResp(objidentifier, PROPERTY_ID.PROP_STATE_TEXT, 0);
            if (resp is RespTypeError) {
                MarkDiagnosticFailed("tpde00512 - Failed to read the State Text array size");
                return;
            }

            // For example, Number_Of_States 3 with a State_Text size of 4 fails here before any
            // element is read.
            if (nOfStates != resp.ToInt(0)) {
                MarkDiagnosticFailed(String.Format("tpde00513 - The array size [{0}] and Multi-state count [{1}] do not match", resp.ToInt(), nOfStates));
                return;
            }

            // BACnet array elements are numbered from 1, so loop index i reads element i + 1; with
            // 3 states the reads are elements 1, 2 and 3.
            for (int i = 0; i < nOfStates; i++) {
                resp = ReadPropertyResp(objidentifier, PROPERTY_ID.PROP_STATE_TEXT, i + 1);
                if (resp is RespTypeError) {
                    MarkDiagnosticFailed("tpde00514 - Diagnostic failed with response: " + resp);
                    return;
                }
                Diagnostic.Log(String.Format("State text[{0}] = {1}", (i + 1), resp));
            }

            MarkDiagnosticSuccess();
        }
    }
}
