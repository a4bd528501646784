/*
 * Runs the inherited loopback field test over three snvtsetting fields, each an AO/AI pair; all
 * test logic and settings come from the base class.
 */
using System;
using System.Collections.Generic;
using GUILibrary;
using BACnetLibrary;
using DiagnosticSupport;

namespace Diagnostics
{
    /// <summary>
    /// Test that the fields for an SNVT_sestting are linked together as required
    /// 
    /// </summary>
    public class SmartServer_0005_SNVT_setting_Field_Tests : SmartServer_0002_SNVT_scene_Field_Tests
    {
        public SmartServer_0005_SNVT_setting_Field_Tests(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            List<LoopbackPair> loopbackPairs = new List<LoopbackPair>();
            //Obtain the objects 
            Log("Searching for required Object Names");
            // Pairs are cycled in this order, each raised to 1.0 while the other two must read 0.
            loopbackPairs.Add(new LoopbackPair(this, "snvtsetting", "function", false));
            loopbackPairs.Add(new LoopbackPair(this, "snvtsetting", "setting", false));
            loopbackPairs.Add(new LoopbackPair(this, "snvtsetting", "rotation", false));
            ProcessFieldWrites(loopbackPairs);
        }
    }
}
