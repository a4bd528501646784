/*
 * Three Read-Property-Multiple checks that use the REQUIRED property selector. Each class only
 * calls the inherited ExecuteHelper with PROPERTY_ID.REQUIRED and two boolean flags. All reading
 * and comparison happens in that base-class helper, so the three classes differ only in which
 * flags they pass. B passes (false, false), C passes (true, false) and D passes (false, true). No
 * class sets both flags.
 */
using BACnetLibrary;
using BaseLibrary;
using Reporters;
using static BACnetLibrary.BACnetPacket;
using GUILibrary;
using static BACnetLibrary.BACnetObject;

namespace Diagnostics
{
	public class BC_9_20_1_9_B_Read_Property_Multiple_REQUIRED_dash_Are_returned_Properties_legal_for_Object_Type : BC_9_20_1_8_B_Read_Property_Multiple_OPTIONAL_dash_Are_returned_Properties_legal_for_Object_Type
	{
		//Required
		/// <summary>
		/// BC_9_20_1_9_B_Read_Property_Multiple_REQUIRED_dash_Are_returned_Properties_legal_for_Object_Type
		/// </summary>
		public BC_9_20_1_9_B_Read_Property_Multiple_REQUIRED_dash_Are_returned_Properties_legal_for_Object_Type(myTreeNode deviceTreeNode)
			: base(deviceTreeNode)
		{ }

		/// <summary>
		/// Execute, called by base class
		/// </summary>
		protected override void Execute()
		{
			// Both flags are clear, so this is the plain check with the REQUIRED selector.
			ExecuteHelper(PROPERTY_ID.REQUIRED, false, false);
		}
	}

	public class BC_9_20_1_9_C_Read_Property_Multiple_REQUIRED_dash_Are_returned_Properties_legal_according_to_Object_aposs_Property_List : BC_9_20_1_8_B_Read_Property_Multiple_OPTIONAL_dash_Are_returned_Properties_legal_for_Object_Type
	{
		//Required
		/// <summary>
		/// BC_9_20_1_9_C_Read_Property_Multiple_REQUIRED_dash_Are_returned_Properties_legal_according_to_Object_aposs_Property_List
		/// </summary>
		public BC_9_20_1_9_C_Read_Property_Multiple_REQUIRED_dash_Are_returned_Properties_legal_according_to_Object_aposs_Property_List(myTreeNode deviceTreeNode)
			: base(deviceTreeNode)
		{ }

		/// <summary>
		/// Execute, called by base class
		/// </summary>
		protected override void Execute()
		{
			// The first flag is set alone. This is the only difference from the B and D classes.
			ExecuteHelper(PROPERTY_ID.REQUIRED, true, false);
		}
	}

	public class BC_9_20_1_9_D_Read_Property_Multiple_REQUIRED_dash_Are_returned_Properties_present_according_to_BACnet_Specification_for_Object_Type : BC_9_20_1_8_B_Read_Property_Multiple_OPTIONAL_dash_Are_returned_Properties_legal_for_Object_Type
	{
		//Required
		/// <summary>
		/// BC_9_20_1_9_D_Read_Property_Multiple_REQUIRED_dash_Are_returned_Properties_present_according_to_BACnet_Specification_for_Object_Type
		/// </summary>
		public BC_9_20_1_9_D_Read_Property_Multiple_REQUIRED_dash_Are_returned_Properties_present_according_to_BACnet_Specification_for_Object_Type(myTreeNode deviceTreeNode)
			: base(deviceTreeNode)
		{ }

		/// <summary>
		/// Execute, called by base class
		/// </summary>
		protected override void Execute()
		{
			// The second flag is set alone. This is the only difference from the B and C classes.
			ExecuteHelper(PROPERTY_ID.REQUIRED, false, true);
		}
	}
}
