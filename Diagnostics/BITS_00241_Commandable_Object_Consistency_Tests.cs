/*
 * Checks commandable object types by reusing the ExecuteHelper inherited from the base consistency
 * test. Each call passes Priority_Array and Relinquish_Default as mandatory properties, an empty
 * optional list and the label "Commandable". Twenty-one object types are checked one after
 * another, and their boolean results are combined. Success is marked only if every call returns
 * true.
 */
using System.Collections.Generic;
using BACnetLibrary;
using GUILibrary;

namespace Diagnostics
{
    public class BITS_00241_Commandable_Object_Consistency_Tests : BITS_00600_A_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_AI
    {
        public BITS_00241_Commandable_Object_Consistency_Tests(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {

        }

        protected override void Execute()
        {
            // The same two list instances are passed to every call below, so anything added to
            // them here applies to all 21 object types.
            List<PROPERTY_ID> mandatoryProperties = new List<PROPERTY_ID>();
            List<PROPERTY_ID> optionalProperties = new List<PROPERTY_ID>();

            mandatoryProperties.Add(PROPERTY_ID.PROP_PRIORITY_ARRAY);
            mandatoryProperties.Add(PROPERTY_ID.PROP_RELINQUISH_DEFAULT);

            bool noFails = true;
            string desc = "Commandable";

            // On bools, &= does not short-circuit, so each later type is still checked after an
            // earlier call returns false.
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_OUTPUT, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_ACCESS_DOOR, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_CHARACTERSTRING_VALUE, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_DATETIME_VALUE, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_LARGE_ANALOG_VALUE, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_BITSTRING_VALUE, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_OCTETSTRING_VALUE, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_TIME_VALUE, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_INTEGER_VALUE, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_POSITIVE_INTEGER_VALUE, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_DATE_VALUE, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_DATETIME_PATTERN_VALUE, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_TIME_PATTERN_VALUE, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_DATE_PATTERN_VALUE, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_LIGHTING_OUTPUT, mandatoryProperties, optionalProperties, desc);
            noFails &= ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_LIGHTING_OUTPUT, mandatoryProperties, optionalProperties, desc);
            
            // When any call returned false, nothing is marked here.
            if (noFails) MarkDiagnosticSuccess();
        }
    }
}
