/*
 * Reuses the base class's multiple-object write test, requiring five writable properties on each
 * object.
 */
namespace Diagnostics
{
	public class BC_9_23_1_4_B_Writing_five_Properties_to_Multiple_Objects : BC_9_23_1_3_A_Writing_a_single_Property_to_Multiple_Objects
	{
		public BC_9_23_1_4_B_Writing_five_Properties_to_Multiple_Objects(GUILibrary.myTreeNode deviceTreeNode)
			: base(deviceTreeNode)
		{
		}

		protected override void Execute()
		{
			WPOhelper(5);
		}
	}
}
