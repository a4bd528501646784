using BACnetLibrary;
using static BACnetLibrary.BACnetPacket;
using BaseLibrary;
using GUILibrary;
using Reporters;

namespace Diagnostics
{
	/// <summary>
	/// R: Information Required
	/// </summary>
	public class BC_9_20_1_9_A_Read_Property_Multiple_REQUIRED : BC_9_20_1_7_A_Read_Property_Multiple_ALL
	{
		//Required
		/// <summary>
		/// BC_9_20_1_9_A_Read_Property_Multiple_REQUIRED
		/// </summary>
		public BC_9_20_1_9_A_Read_Property_Multiple_REQUIRED(myTreeNode deviceTreeNode)
			: base(deviceTreeNode)
		{ }

		private string helpString = "http://www.wiki.example/index.php?title=9.20.1.9";

		/// <summary>
		/// Execute, called by base class
		/// </summary>
		protected override void Execute()
		{
			Reports.MessageTodo("m1057 - Need to ensure if a new ASHRAE property gets added, we get flagged here");
			// The same run as the ALL test it derives from, but asking for REQUIRED properties
			// only.
			ReadPropMultWithOptions(this, PROPERTY_ID.REQUIRED);
		}
	}
}
