/*
 * Runs the inherited loopback field test over nine snvtenvironment fields, each an AO/AI pair
 * looked up by name. It only supplies its own pair list and duration estimate; ProcessFieldWrites
 * and AssertFloat come from the base classes.
 */
using System;
using System.Collections.Generic;
using GUILibrary;
using BACnetLibrary;
using DiagnosticSupport;

namespace Diagnostics
{
    /// <summary>
    /// Test that the fields for an SNVT_environment are linked together as required
    /// 
    /// </summary>
    public class SmartServer_0003_SNVT_environment_Field_Tests : SmartServer_0002_SNVT_scene_Field_Tests
    {
        /// <summary>
        /// Repeats the flags set by the base constructors and lowers the duration estimate to 4.
        /// </summary>
        public SmartServer_0003_SNVT_environment_Field_Tests(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            isDeveloperOnly = true;
            requiresDeviceObject = true;
            approximateDurationSeconds = 4;
        }

        protected override void Execute()
        {
            List<LoopbackPair> loopbackPairs = new List<LoopbackPair>();
            //Obtain the objects 
            Log("Searching for required Object Names");
            // Each entry expects objects named like "AO snvtenvironment.lampCurrent" and "AI
            // snvtenvironment.lampCurrent".
            loopbackPairs.Add(new LoopbackPair(this, "snvtenvironment", "lampCurrent", false));
            loopbackPairs.Add(new LoopbackPair(this, "snvtenvironment", "lampVoltage", false));
            loopbackPairs.Add(new LoopbackPair(this, "snvtenvironment", "supplyVoltage", false));
            loopbackPairs.Add(new LoopbackPair(this, "snvtenvironment", "supplyCurrent", false));
            loopbackPairs.Add(new LoopbackPair(this, "snvtenvironment", "ballastTemp", false));
            loopbackPairs.Add(new LoopbackPair(this, "snvtenvironment", "power", false));
            loopbackPairs.Add(new LoopbackPair(this, "snvtenvironment", "powerFactor", false));
            loopbackPairs.Add(new LoopbackPair(this, "snvtenvironment", "runHours", false));
            loopbackPairs.Add(new LoopbackPair(this, "snvtenvironment", "energy", false));
            // With nine pairs, each time one field is raised to 1.0 the other eight pairs must all
            // read 0.
            ProcessFieldWrites(loopbackPairs);
        }

    }
}
