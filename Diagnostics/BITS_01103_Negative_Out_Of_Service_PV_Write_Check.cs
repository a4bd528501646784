/*
 * Checks that Present_Value of non-commandable input and value objects cannot be written while
 * Out_of_Service is false. One sample each of analog, binary and multi-state input and of analog
 * and binary value is tested. Out_of_Service is pushed to false, Present_Value is read, and a deep
 * clone of it is written back. writeAccessDenied or valueOutOfRange passes. A SimpleAck passes
 * with a recommendation only if the value is unchanged, and anything else fails. The finally block
 * restores each object's properties.
 */
using System;
using BaseLibrary;
using BACnetLibrary;
using DiagnosticSupport;

namespace Diagnostics
{
	public class BITS_01103_Negative_OutǂOfǂService_PV_Write_Check : DiagnosticNew
	{
		public BITS_01103_Negative_OutǂOfǂService_PV_Write_Check(GUILibrary.myTreeNode deviceTreeNode)
			: base(deviceTreeNode)
		{
			this.isWriteDiagnostic = true;
			isDeveloperOnly = false;
			requiresDeviceObject = true;
			approximateDurationSeconds = 8;
		}

		protected override void Execute()
		{
			if (DependencyCheckFails("tpde01049", typeof(BITS_00049_ProtocolServicesRead)))
				return;

			if (DependencyCheckFails("tpde01050", typeof(BITS_00023_ObjectTypesCheck)))
				return;

			bool success = true;
			// warning is set when an ack leaves the value unchanged. It stops the final success
			// mark, so only the recommendation is recorded.
			bool warning = false;

			CandidateBuilder candidateBuilder = new CandidateBuilder(base.device);
			candidateBuilder.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_INPUT);
			candidateBuilder.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_INPUT);
			candidateBuilder.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE);
			candidateBuilder.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE);
			candidateBuilder.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_INPUT);
			candidateBuilder.AddOneSampleOfEachCandidateType();

			foreach (BACnetDatatypeObjectIdentifier objId in candidateBuilder.candidateObjectIDlist)
			{
				BACnetObject newObject = null;
				try
				{
					newObject = BACnetObject.Factory(base.device, objId);
					Log(string.Format("Testing {0}", newObject));
					LogStepIn();

					// Input types skip this probe and go straight to the write.
					if ((objId.objectType == BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE)
						|| (objId.objectType == BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE))
					{
						Log(string.Format("Checking if {0} is Commandable by attempting to read Relinquish_Default", objId));
						// Any readable Relinquish_Default counts as commandable, and such an
						// object is passed over. The finally block still runs for it.
						if (newObject.ReadProperty(PROPERTY_ID.PROP_RELINQUISH_DEFAULT, -1, true) != null)
						{

							Log(string.Format("The test object {0} is commandable, so ignoring this test for it", newObject));
							continue;
						}
						else
						{
							Log(string.Format("The test object {0} is NOT Commandable, continuing test.", newObject));
						}
					}

					Log(string.Format("Setting Out_Of_Service of {0} to FALSE (Note!)", newObject));
					// Here a failure to set Out_of_Service is only logged, not marked as a skip,
					// before the object is passed over.
					if (!newObject.PushProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, false, false))
					{
						Log(string.Format("tpde01416 - Could not write Out_of_Service for [{0}], skipping object.", newObject));
						continue;
					}

					Log("Reading, then writing, current Present Value of " + objId);
					BACnetProperty oldCopyValueIsIgnored = newObject.ReadPropertyPresentValue(true);
					// A unique clone is written, so the first read copy stays as it was for the
					// comparison after an ack.
					BACnetProperty deepClone = oldCopyValueIsIgnored.CloneUnique();
					RespType resp = newObject.WritePropertyResp(deepClone, false);

					if (resp is RespTypeError)
					{
						//either value_out_of_range,  or if its an input even property_is_not_writable

						string errorMsgText;
						// This fails only when the error is neither writeAccessDenied nor
						// valueOutOfRange. Either of those is logged as acceptable.
						if (!resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.bacnetProperty, MessageTypeApp.ERROR_CODE.writeAccessDenied, out errorMsgText)
						    && (!resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.bacnetProperty, MessageTypeApp.ERROR_CODE.valueOutOfRange, out errorMsgText)))
						{
							MarkDiagnosticFailed(string.Format("tpde01322 - Object {0} - Unexpected error message: {1} ", newObject, resp));
							success = false;
						}
						else
						{
							Log(string.Format("Acceptable response received: {0}", resp));
						}
						continue;
					} // if...

					if (resp is RespTypeSimpleAck)
					{
						Log("Re-reading the PV to make sure it did not change.");
						BACnetProperty postTestReadValue = newObject.ReadPropertyPresentValue(true);
						// For example, a value read as 20.0 that still reads 20.0 after the ack
						// earns a recommendation, while a reread of 21.5 fails the test.
						if (!postTestReadValue.Equals(oldCopyValueIsIgnored))
						{

							MarkDiagnosticFailed(string.Format("tpde01323 - The Present Value changed from [{0}] to {1}, but it is not Out_of_Service, and is not Commandable, and therefore should be read-only. Test Fails", oldCopyValueIsIgnored, cm_ObjectPropertyValue(postTestReadValue)));
							success = false;
						}
						else
						{
							MarkDiagnosticNotBITSrecommended(string.Format("tpde01324 - {0}: When not Out_of_Service, we recommend that a read-only object returns WRITE_ACCESS_DENIED error code, rather than responding with an ACK, even if the value does remain unchanged", newObject));
							warning = true;
						}
					} // if...
					else
					{
						// A reject, an abort or any response that is neither an error nor a
						// SimpleAck fails the object.
						LogStepIn();
						MarkDiagnosticFailed(string.Format("tpde01325 - We expected an error message here for object {0}, not {1}", newObject, resp));
						LogStepOut();
						success = false;
						continue;
					}
				}
				finally
				{
					LogStepOut();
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
					MarkDiagnosticSkipOrIgnoreAccordingToDeviceType("tpde01051 - No configured BACnet Object with Out-Of-Service Property Found in the device. This makes sense only if the device is a Router. Configure some Objects and redo this test.");
				}
				else
				{
					// After a warning no success is marked, and the recommendation note stays as
					// the only result.
					if (!warning)
						MarkDiagnosticSuccess();
				}
			}
		}
	}
}
