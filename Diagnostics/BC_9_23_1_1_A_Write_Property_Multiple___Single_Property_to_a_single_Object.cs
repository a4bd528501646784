/*
 * Checks that a device handles Write Property Multiple for one property of one object. It reads
 * Out_Of_Service from the first analog output or analog input found and writes the same value
 * straight back in a single request. The reply is judged against whether the device lists the
 * service as supported. An unsupported service must be answered with a Reject PDU, and an error
 * reply leads to an ignore rather than a failure.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using static BaseLibrary.BaseLib;
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
	public class BC_9_23_1_1_A_WritePropertyMultiple_Single_Property_to_a_single_Object : DiagnosticOld
	{
		/// <summary>
		/// This is passed to ConfigureDiagnosticLabels as the help reference for this test.
		/// </summary>
		public string helpString = "http://www.help.example/wiki/index.php?title=BC 9.23.1.1";

		public BC_9_23_1_1_A_WritePropertyMultiple_Single_Property_to_a_single_Object(myTreeNode deviceTreeNode)
			: base(deviceTreeNode)
		{
			ConfigureDiagnosticLabels("BC 135.1", "9.23.1.1", "Write Property Multiple - Single Property to a Single Object", helpString);
			approximateDurationSeconds = 5;
		}


		/// <summary>
		/// This always returns true, since the test sends a write to the device.
		/// </summary>
		protected override bool isWriteDiagnostic
		{
			get
			{
				return true;
			}
		}


		protected override void Execute()
		{
			if (!CheckWriteEnabled())
			{
				return;
			}

			if (DependencyCheckFails("tpde00502",typeof(BITS_01101_OutǂOfǂService_Write_Check_For_COV),null)) // we don't know yet what object and what WRITABLE property we will write to, here.
			{
				return;
			}

			List<BACnetEnums.OBJECT_TYPE> suitableObjList = new List<BACnetEnums.OBJECT_TYPE>();

			suitableObjList.Add(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT);
			suitableObjList.Add(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_INPUT);

			Diagnostic.Log("Finding an object of suitable type");
			BACnetDatatypeObjectIdentifier suitableObject = FindFirstDesiredBACnetObject(suitableObjList);

			if (suitableObject == null) 
			{
				MarkDiagnosticSkipOrIgnoreAccordingToDeviceType("tpde00200 - Cannot find a suitable object to test with",false);
				return;
			}

			BACnetObject pTestObj = BACnetObject.Factory(device, suitableObject);
			if (pTestObj == null)
			{
				throw new ExceptionDiagSkip("tpde00503 - A suitable object could not be found to complete this test");
			}

			Diagnostic.Log("Reading Out-of-Service flag");
			RespType resp = pTestObj.ReadPropertyResp(PROPERTY_ID.OUT_OF_SERVICE);
			BACnetDatatypeBoolean origValue = resp.GetBACnetDatatypeBoolean();

			// writes with the value it just read in - and if it's writable that actually re-writes the same value that was already there.
			Diagnostic.Log("Writing back Out-of-Service flag");
			resp = pTestObj.WritePropertyMultiple(PROPERTY_ID.OUT_OF_SERVICE, origValue);

			// The write is sent before this check so a device lacking the service can be judged by
			// its answer. A Reject PDU means ignore, and anything else fails.
			if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.WRITE_PROPERTY_MULTIPLE, false))
			{
				if (resp is RespTypeRejectPDU)
				{
					MarkDiagnosticIgnore("tpde00136 - 'Write Property Multiple' is not supported, ignoring rest of the test");
				}
				else
				{
					MarkDiagnosticFailed("tpde00034 - This device does not support 'Write Property Multiple' service. It should respond with a 'Reject PDU'. Test fails");
				}
				return;
			}

			if(resp is RespTypeError)
			{
				// The error reply is handed to CheckResponseUnrecognizedServiceOrWriteAccessDenied
				// before the test is marked ignored instead of failed.
				CheckResponseUnrecognizedServiceOrWriteAccessDenied(resp);
				MarkDiagnosticIgnore("tpde00459 - Device does not support Write Property Multiple. Ignoring test.");
				return;
			}

			MarkDiagnosticSuccess();
			return;
		}
	}
}
