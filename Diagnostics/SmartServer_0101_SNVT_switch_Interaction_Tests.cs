/*
 * Checks how the BACnet points of one SNVT_switch follow each other. It finds four output and four
 * input objects by name and relinquishes the BO state and AO value priority arrays. It then writes
 * the state and generic outputs and asserts the expected readings on all eight points after each
 * write. AssertState and AssertFloat throw ExceptionDiagFail on a mismatch, which skips
 * MarkDiagnosticSuccess; subclasses reuse both helpers.
 */
using System;
using GUILibrary;
using BACnetLibrary;
using DiagnosticSupport;

namespace Diagnostics
{
    /// <summary>
    /// Test that the interaction between the BACnet points for an SNVT_switch are as required.
    /// </summary>
    public class SmartServer_0101_SNVT_switch_Interaction_Tests : DiagnosticNew
    {
        public SmartServer_0101_SNVT_switch_Interaction_Tests(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            isDeveloperOnly = true;
            requiresDeviceObject = true;
            approximateDurationSeconds = 8;
        }

        protected void AssertState(BACnetObject bacnetObject, bool state)
        {
            // On a mismatch the present value is read a second time for the message, so the value
            // reported comes from a separate read.
            if (bacnetObject.ReadPresentValue().ToBool() != state) throw new ExceptionDiagFail("tpde00895 - State is incorrect, Object [" + bacnetObject + "], expected [" + state + "], found [" + bacnetObject.ReadPresentValue().ToBool() + "]");
        }

        protected void AssertFloat(BACnetObject bacnetObject, float value)
        {
            // The tolerance is 0.0001, so a reading of 59.99995 passes for an expected 60 and
            // 59.999 fails; the failure message reads the value again.
            if (Math.Abs(bacnetObject.ReadPresentValue().ToReal() - value) > 0.0001) throw new ExceptionDiagFail("tpde00896 - State is incorrect, Object [" + bacnetObject + "], expected [" + value + "], found [" + bacnetObject.ReadPresentValue().ToReal() + "]");
        }

        protected override void Execute()
        {
            //Obtain the objects 
            Log("Searching for required Object Names");
            BACnetObject BI_state = DiscoverObject("SNVT_switch BI state");
            BACnetObject AI_value = DiscoverObject("SNVT_switch AI value");
            BACnetObject BI_generic = DiscoverObject("SNVT_switch BI generic");
            BACnetObject AI_generic = DiscoverObject("SNVT_switch AI generic");

            BACnetObject BO_state = DiscoverObject("SNVT_switch BO state");
            BACnetObject AO_value = DiscoverObject("SNVT_switch AO value");
            BACnetObject BO_generic = DiscoverObject("SNVT_switch BO generic");
            BACnetObject AO_generic = DiscoverObject("SNVT_switch AO generic");

            // Clear the priority arrays
            Log("Clear the output priority arrays");
            // Writes NULL at priorities 1 to 16 on both outputs, except priority 6. In BACnet,
            // priority 6 is set aside for minimum on/off time.
            for (uint i = 1; i <= 16; i++)
            {
                if (i == 6) continue;

                BO_state.WriteProperty(PROPERTY_ID.PROP_PRESENT_VALUE, new BACnetDatatypeNull(), (int)i);
                AO_value.WriteProperty(PROPERTY_ID.PROP_PRESENT_VALUE, new BACnetDatatypeNull(), (int)i);

            }

            Log("Start by setting all to 0");
            // BO state is commanded at priority 1, while AO value is written without an explicit
            // priority.
            BO_state.WritePresentValue(false, 1);
            AO_value.WritePresentValue(0);

            Log("Read them back to ensure that they are indeed 0");

            AssertState(BO_state, false);
            AssertState(BI_state, false);
            AssertState(BI_generic, false);
            AssertState(BO_generic, false);

            AssertFloat(AO_value, 0f);
            AssertFloat(AO_generic, 0f);
            AssertFloat(AI_value, 0f);
            AssertFloat(AI_generic, 0f);

            Log("Set just the state to true, and check the other fields for consistency");
            // After this write only the BO and BI state points should turn true; the value and
            // generic points must stay at false and 0.
            BO_state.WritePresentValue(true, 1);

            AssertState(BO_state, true);
            AssertState(BI_state, true);
            AssertState(BI_generic, false);
            AssertState(BO_generic, false);

            AssertFloat(AO_value, 0f);
            AssertFloat(AO_generic, 0f);
            AssertFloat(AI_value, 0f);
            AssertFloat(AI_generic, 0f);

            Log("Reset all to 0");
            BO_state.WritePresentValue(false, 1);
            AO_value.WritePresentValue(0);

            Log("Read them back to ensure that they are indeed 0");

            AssertState(BO_state, false);
            AssertState(BI_state, false);
            AssertState(BI_generic, false);
            AssertState(BO_generic, false);

            AssertFloat(AO_value, 0f);
            AssertFloat(AO_generic, 0f);
            AssertFloat(AI_value, 0f);
            AssertFloat(AI_generic, 0f);

            Log("Write the generic point to 60% and ensure all is well");
            // Writing 60 to the generic output should set all four analog points to 60 and all
            // four binary points to true.
            AO_generic.WritePresentValue(60f);

            AssertState(BO_state, true);
            AssertState(BI_state, true);
            AssertState(BI_generic, true);
            AssertState(BO_generic, true);

            AssertFloat(AO_value, 60f);
            AssertFloat(AO_generic, 60f);
            AssertFloat(AI_value, 60f);
            AssertFloat(AI_generic, 60f);

            Log("Write the generic point to 0% and ensure all is well");
            // Writing 0 should bring all eight points back to false or 0.
            AO_generic.WritePresentValue(0f);

            AssertState(BO_state, false);
            AssertState(BI_state, false);
            AssertState(BI_generic, false);
            AssertState(BO_generic, false);

            AssertFloat(AO_value, 0f);
            AssertFloat(AO_generic, 0f);
            AssertFloat(AI_value, 0f);
            AssertFloat(AI_generic, 0f);

            // Reached only if no assertion threw.
            MarkDiagnosticSuccess();
        }


    }
}
