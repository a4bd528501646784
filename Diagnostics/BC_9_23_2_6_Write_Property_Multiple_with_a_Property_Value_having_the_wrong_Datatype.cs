/*
 * Runs the base class's wrong-datatype write test through ExecuteHelper, sending the writes as
 * Write Property Multiple requests.
 */
namespace Diagnostics
{
	public class BC_9_23_2_6_WritePropertyMultiple_with_a_Property_Value_having_the_wrong_Datatype : BC_9_22_2_3_A_Write_Property_with_a_Value_Having_the_Wrong_Datatype
	{
		public BC_9_23_2_6_WritePropertyMultiple_with_a_Property_Value_having_the_wrong_Datatype(GUILibrary.myTreeNode deviceTreeNode)
			: base(deviceTreeNode)
		{
		}

		protected override void Execute()
		{
			ExecuteHelper(BACnetLibrary.APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY_MULTIPLE);
		}
	}
}
