/*
 * Pairs an output object with the input object that should mirror it, both found by name, and runs
 * a field test over a list of such pairs. ProcessFieldWrites first zeroes every output and checks
 * that all pairs read zero. Then, one pair at a time, it writes 1.0, checks that this pair's
 * output and input read 1.0 while every other pair stays at 0, and writes 0 back. Execute here
 * builds two snvtscene pairs; derived classes supply their own lists and reuse ProcessFieldWrites.
 * A failed AssertFloat throws and ends the run.
 */
using System;
using System.Collections.Generic;
using GUILibrary;
using BACnetLibrary;
using DiagnosticSupport;

namespace Diagnostics
{
    class LoopbackPair
    {
        internal BACnetObject outputObject;
        internal BACnetObject inputObject;

        /// <summary>
        /// Names are built as prefix + root + "." + field, for example "AO snvtscene.function" and
        /// "AI snvtscene.function"; passing binary as true selects the BO and BI prefixes instead.
        /// </summary>
        internal LoopbackPair(DiagnosticOld diag, string rootname, string fieldname, bool binary = false)
        {
            if (binary)
            {
                outputObject = diag.DiscoverObject("BO " + rootname + "." + fieldname);
                inputObject = diag.DiscoverObject("BI " + rootname + "." + fieldname);
            }
            else
            {
                outputObject = diag.DiscoverObject("AO " + rootname + "." + fieldname);
                inputObject = diag.DiscoverObject("AI " + rootname + "." + fieldname);
            }
        }
    }



    /// <summary>
    /// Test that the fields for an SNVT_scene are linked together as required
    /// 
    /// </summary>
    public class SmartServer_0002_SNVT_scene_Field_Tests : SmartServer_0101_SNVT_switch_Interaction_Tests
    {
        public SmartServer_0002_SNVT_scene_Field_Tests(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            isDeveloperOnly = true;
            requiresDeviceObject = true;
            approximateDurationSeconds = 8;
        }

        internal void ProcessFieldWrites(List<LoopbackPair> loopbackPairs)
        {
            // Write all the output fields to zero
            Log("Write zeros");
            foreach (LoopbackPair loopbackPair in loopbackPairs)
            {
                loopbackPair.outputObject.WritePresentValue(0.0f);
            }

            // Assert that all the input fields are zero
            Log("Make sure they are all zero");
            foreach (LoopbackPair loopbackPair in loopbackPairs)
            {
                // Both sides are read, so a pair whose input does not follow its output fails
                // here.
                AssertFloat(loopbackPair.outputObject, 0.0f);
                AssertFloat(loopbackPair.inputObject, 0.0f);
            }

            Log("Cycle values one at a time and check other fields are consistent");

            foreach (LoopbackPair loopbackPair in loopbackPairs)
            {
                Log("Writing 1.0 to " + loopbackPair.outputObject);
                // With pairs A and B, writing 1.0 to A's output means A's output and input must
                // read 1 while both of B's points stay at 0.
                loopbackPair.outputObject.WritePresentValue(1f);

                Log(string.Format("Asserting AO field of [{0}] changed OK", loopbackPair.outputObject));
                AssertFloat(loopbackPair.outputObject, 1f);

                Log(string.Format("Asserting matching AI field of [{0}] changed OK", loopbackPair.inputObject));
                AssertFloat(loopbackPair.inputObject, 1f);

                Log("Asserting no other fields changed");
                foreach (LoopbackPair fieldX in loopbackPairs)
                {
                    // The pair just written is skipped here because it was already checked at 1
                    // above.
                    if (fieldX == loopbackPair) continue;
                    AssertFloat(fieldX.inputObject, 0f);
                    AssertFloat(fieldX.outputObject, 0f);
                }

                Log("Writing 0.0 to " + loopbackPair.outputObject);
                // Returning the field to 0 before moving on keeps the check that all other pairs
                // are 0 valid for the later pairs.
                loopbackPair.outputObject.WritePresentValue(0f);

                Log("Asserting all fields of all test Objects back to 0");
                foreach (LoopbackPair loopbackPairX in loopbackPairs)
                {
                    AssertFloat(loopbackPairX.inputObject, 0.0f);
                    AssertFloat(loopbackPairX.outputObject, 0.0f);
                }
            }
            // Reached only if no assertion threw.
            MarkDiagnosticSuccess();
        }

        /// <summary>
        /// Pairs are cycled by ProcessFieldWrites in the order they are added here.
        /// </summary>
        protected override void Execute()
        {
            List<LoopbackPair> loopbackPairs = new List<LoopbackPair>();
            //Obtain the objects 
            Log("Searching for required Object Names");

            // AO Fields
            loopbackPairs.Add(new LoopbackPair(this, "snvtscene", "function", false));
            loopbackPairs.Add(new LoopbackPair(this, "snvtscene", "scene_number", false));

            ProcessFieldWrites(loopbackPairs);
        }
    }
}
