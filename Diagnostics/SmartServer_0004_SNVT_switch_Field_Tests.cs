/*
 * Runs the inherited loopback field test over the snvtswitch state and value fields, keeping the
 * base constructor's settings.
 */
using System;
using System.Collections.Generic;
using GUILibrary;
using BACnetLibrary;
using DiagnosticSupport;

namespace Diagnostics
{
    /// <summary>
    /// Test that the fields for an SNVT_switch are linked together as required
    /// 
    /// </summary>
    public class SmartServer_0004_SNVT_switch_Field_Tests : SmartServer_0002_SNVT_scene_Field_Tests
    {
        public SmartServer_0004_SNVT_switch_Field_Tests(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            List<LoopbackPair> loopbackPairs = new List<LoopbackPair>();
            //Obtain the objects 
            Log("Searching for required Object Names");
            // Setting binary to true makes this pair look up "BO snvtswitch.state" and "BI
            // snvtswitch.state"; the value field uses the AO and AI names.
            loopbackPairs.Add(new LoopbackPair(this, "snvtswitch", "state", true));
            loopbackPairs.Add(new LoopbackPair(this, "snvtswitch", "value", false));
            ProcessFieldWrites(loopbackPairs);
        }
    }
}
