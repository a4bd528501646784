/*
 * Runs the parent's ExecuteHelper once for each of eight list properties of the Device object, so
 * adding one element is checked on each in turn. A call ends early as a pass when the property is
 * unsupported or unreadable. It returns false when the add response makes CheckForQuit report a
 * quit or when the new element is missing. An exception thrown inside a call, such as a count
 * mismatch from SanityCheckList, propagates and skips the remaining properties.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using BACnetLibrary;
using Reporters;
using BaseLibrary;
using BDT_Functions;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
    public class BC_9_14_1_1_C_Adding_a_single_element_to_a_list_for_all_Object_Type_Property_combinations : BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID
    {
        #region Initialisation code

        public BC_9_14_1_1_C_Adding_a_single_element_to_a_list_for_all_Object_Type_Property_combinations(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }

        #endregion Initialisation code

        #region Diagnotic User Interface code

        protected override void Execute()
        {
            // Failures accumulate with |= so every property is still tried after one fails, and a
            // single false from any call keeps success from being marked.
            Boolean testFailed = false;

            // Device / 122 / (BACnetDatatype)
            testFailed |= !base.ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, PROPERTY_ID.PROP_VT_CLASSES_SUPPORTED, typeof(BACnetDatatype));

            // Device / 5 / (BACnetDatatype)
            testFailed |= !base.ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, PROPERTY_ID.PROP_ACTIVE_VT_SESSIONS, typeof(BACnetDatatype));

            // Device / 116 / (should return a List<BACnetRecipient>)
            testFailed |= !base.ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, PROPERTY_ID.PROP_TIME_SYNCHRONIZATION_RECIPIENTS, typeof(BACnetRecipient));

            // Device / 170 / (should return List<BACnetAddressBinding>)
            testFailed |= !base.ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, PROPERTY_ID.PROP_MANUAL_SLAVE_ADDRESS_BINDING, typeof(BACnetAddressBinding));

            // Device / 171 / (should return List<BACnetAddressBinding>)
            testFailed |= !base.ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, PROPERTY_ID.PROP_SLAVE_ADDRESS_BINDING, typeof(BACnetAddressBinding));

            // Device / 202 / (should return List<BACnetRecipient>)
            testFailed |= !base.ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, PROPERTY_ID.PROP_RESTART_NOTIFICATION_RECIPIENTS, typeof(BACnetRecipient));

            // Device / 206 / (should return List<BACnetRecipient>)
            testFailed |= !base.ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, PROPERTY_ID.PROP_UTC_TIME_SYNCHRONIZATION_RECIPIENTS, typeof(BACnetRecipient));

            // Device / 30 / (should return List<BACnetAddressBinding>)
            testFailed |= !base.ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, PROPERTY_ID.PROP_DEVICE_ADDRESS_BINDING, typeof(BACnetAddressBinding));

            // Success is marked only when all eight calls returned true, including calls that were
            // skipped as not applicable.
            if (!testFailed)
            {
                MarkDiagnosticSuccess();
            }
            return;
        }

        #endregion Diagnotic User Interface code
    }
}
