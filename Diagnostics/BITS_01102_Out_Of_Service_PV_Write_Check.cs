/*
 * Takes one sample each of the analog, binary and multi-state input, output and value types. It
 * sets Out_of_Service true and confirms that both the property and the out-of-service status flag
 * read back true. It then writes the current Present_Value back and expects the write to be
 * accepted. The finally block closes the object's log level and calls RestoreProperties on every
 * exit path, including continue and return. A failed Out_of_Service or Status_Flags check ends the
 * whole test. A Present_Value error other than valueOutOfRange only clears success, so later
 * objects still run.
 */
using System;
using BaseLibrary;
using BACnetLibrary;
using DiagnosticSupport;

namespace Diagnostics
{
	public class BITS_01102_OutǂOfǂService_PV_Write_Check : DiagnosticNew
	{
		public BITS_01102_OutǂOfǂService_PV_Write_Check(GUILibrary.myTreeNode deviceTreeNode)
			: base(deviceTreeNode)
		{
			this.isWriteDiagnostic = true;
			isDeveloperOnly = false;
			requiresDeviceObject = true;
			approximateDurationSeconds = 8;
		}

		protected override void Execute()
		{
			if (DependencyCheckFails("tpde01414", typeof(BITS_00049_ProtocolServicesRead)))
				return;

			if (DependencyCheckFails("tpde01415", typeof(BITS_00023_ObjectTypesCheck)))
				return;

			bool success = true;

			CandidateBuilder candidateBuilder = new CandidateBuilder(base.device);
			candidateBuilder.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_INPUT);
			candidateBuilder.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT);
			candidateBuilder.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE);
			candidateBuilder.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_INPUT);
			candidateBuilder.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_OUTPUT);
			candidateBuilder.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE);
			candidateBuilder.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_INPUT);
			candidateBuilder.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT);
			candidateBuilder.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE);
			candidateBuilder.AddOneSampleOfEachCandidateType();

			// reading object property value
			foreach (BACnetDatatypeObjectIdentifier objId in candidateBuilder.candidateObjectIDlist)
			{
				BACnetObject newObject = null;
				try
				{
					// The factory call sits inside try, so newObject stays null if it throws, and
					// the finally block then skips RestoreProperties.
					newObject = BACnetObject.Factory(base.device, objId);
					Log(string.Format("Testing {0}", newObject));
					LogStepIn();

					Log(string.Format("Reading initial condition of {0}.Out_of_Service", newObject));
					Log(string.Format("Setting Out_Of_Service of {0} to TRUE", newObject));
					// An object whose Out_of_Service cannot be set is skipped, not failed, and the
					// finally block still restores its properties.
					if (!newObject.PushProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, true, true))
					{
						MarkDiagnosticSkippingTest(string.Format("tpde01412 - Could not write Out_of_Service for [{0}], skipping object.", newObject));
						continue;
					}

					Log(string.Format("Reading {0}.Out_of_Service to ensure it is true", newObject));
					if (!newObject.ReadPropertyBool(PROPERTY_ID.PROP_OUT_OF_SERVICE))
					{
						MarkDiagnosticFailed(string.Format("tpde01319 - We wrote {0}.Out_of_Service=true, but the OOS property remains false. Test fails", newObject));
						return;
					}

					Log("Out_Of_Service is set, now checking the Flags");
					BACnetPropertyStatusFlags oosFlags = newObject.ReadProperty(PROPERTY_ID.PROP_STATUS_FLAGS, -1, true) as BACnetPropertyStatusFlags;
					// A Status_Flags value of another type casts to null and fails the same way as
					// a cleared flag.
					if (oosFlags == null || !oosFlags.Value.outOfService)
					{
						MarkDiagnosticFailed(string.Format("tpde01320 - We wrote {0}.Out_of_Service=true, but the OOS flag of the Status_Flags property remains false. Test fails", newObject));
						return;
					}

					Log("Reading, then writing, current Present Value of " + objId);
					BACnetDatatype readvalue = newObject.ReadPresentValue();
					// Writing back the value just read tests only whether the write is accepted
					// while out of service, not whether the value changes.
					RespType resp = newObject.WritePresentValue(readvalue, null, true, false);
					if (resp is RespTypeError)
					{
						string errorMsgText;
						// valueOutOfRange is kept as a note and leaves success untouched.
						if (resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.bacnetProperty, MessageTypeApp.ERROR_CODE.valueOutOfRange, out errorMsgText))
						{
							LogStepIn();
							MarkDiagnosticNote("For the record, Value_Out_of_Range error has been ignored for object " + newObject);
							LogStepOut();
						}
						else
						{
							MarkDiagnosticFailed(string.Format("tpde01321 - Unable to write Present_Value of {2} back to {0}. Error is: {1}", newObject, resp, readvalue));
							success = false;
						}
					}
				} // try
				finally
				{
					LogStepOut();
					// Restoring here undoes the Out_of_Service change made by PushProperty, even
					// when the object failed or was skipped.
					if (newObject != null)
					{
						newObject.RestoreProperties();
					}
				}

			} // foreach (BACnetDatatypeObjectIdentifier objId in candidateObjIdlist)

			if (success)
			{
				if (candidateBuilder.candidateObjectIDlist.Count == 0)
				{
					MarkDiagnosticSkipOrIgnoreAccordingToDeviceType("tpde01417 - No configured BACnet Object with Out-Of-Service Property Found in the device");
				}
				else
					MarkDiagnosticSuccess();
			}
		}
	}
}
