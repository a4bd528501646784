/*
 * Checks that four SNVT_switch analog input and output objects, looked up by name, each report
 * percent as their units, and fails the diagnostic on the first mismatch.
 */
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
	public class SmartServer_0100_Units_Tests : DiagnosticNew
	{
		//CONSTRUCTOR
		public SmartServer_0100_Units_Tests(myTreeNode deviceTreeNode)
			: base(deviceTreeNode)
		{
			requiresDeviceObject = true;	
			approximateDurationSeconds = 2;			
		}

		void AssertUnits(BACnetObject bacnetObject, BACnetEnums.ENGINEERING_UNITS expectedValue)
		{
			var result = bacnetObject.ReadProperty(PROPERTY_ID.PROP_UNITS, -1, true, 3, "tpde00227", null) as BACnetPropertyUnits;
			// A read whose result is not a units property casts to null, so it fails the check
			// just as a wrong unit would.
			if (result == null || result.Value != expectedValue)
			{
				var message = string.Format("tpde00897 - State is incorrect, Object [{0}], expected [{1}], found [{2}]", bacnetObject, expectedValue, result == null ? (object)"null" : result.value);
				throw new ExceptionDiagFail(message);
			}
		}

		protected override void Execute()
		{
			Diagnostic.Log("Searching for required Object Names", true);

			var intInput = DiscoverObject("SNVT_switch AI value");
			var intInputGeneric = DiscoverObject("SNVT_switch AI generic");
			var intOutput = DiscoverObject("SNVT_switch AO value");
			var intOutputGeneric = DiscoverObject("SNVT_switch AO generic");

			// The checks run in order and the first failure throws, so later objects go unchecked
			// and success is marked only when all four pass.
			AssertUnits(intInput, BACnetEnums.ENGINEERING_UNITS.PERCENT);
			AssertUnits(intInputGeneric, BACnetEnums.ENGINEERING_UNITS.PERCENT); 
			AssertUnits(intOutput, BACnetEnums.ENGINEERING_UNITS.PERCENT);
			AssertUnits(intOutputGeneric, BACnetEnums.ENGINEERING_UNITS.PERCENT);

			MarkDiagnosticSuccess(null);
		}
	}
}
