/*
 * Reads every property each object reports, walking all device objects in sampled order, and
 * writes each value straight back. It expects a SimpleAck or an accepted error. Properties outside
 * the builder's focus are skipped, and Log_Buffer and Object_List are never written. A read
 * failure or an unacceptable write response marks a failure and calls CheckStopOnError. The flag
 * success is true once any failure has happened, which leads to the final failed verdict.
 */
using System;
using System.Collections.Generic;
using BaseLibrary;
using BACnetLibrary;
using DiagnosticSupport;

namespace Diagnostics
{
	public class BITS_00220_Read_then_write_all_of_each_Object_aposs_Property_List_aposs_Properties : DiagnosticNew
	{
		public BITS_00220_Read_then_write_all_of_each_Object_aposs_Property_List_aposs_Properties(GUILibrary.myTreeNode device)
			: base(device)
		{
			this.isWriteDiagnostic = true;
			approximateDurationSeconds = 130;
			approximateDurationSecondsPerObject = 1;
		}

		protected override void Execute()
		{
			bool success = false;

			CandidateBuilder candidateBuilder = new CandidateBuilder(base.device);
			candidateBuilder.AddAllObjects();

			if (CheckDurationPerObject(candidateBuilder.candidateObjectIDlist.Count))
				return;

			// NextObject_Sampled yields BACnetObject instances, while the duration check above
			// uses the size of the whole identifier list.
			foreach (BACnetObject instance in candidateBuilder.NextObject_Sampled())
			{
				string plistDescription;
				List<PROPERTY_ID> pList = instance.EstablishListOfProperties(out plistDescription);
				Log("List of Properties determined " + plistDescription, true);

				foreach (PROPERTY_ID item in pList)
				{
					if (!candidateBuilder.isFocusProperty(item))
						continue;

					if (item == PROPERTY_ID.PROP_LOG_BUFFER)
					{
						Reporters.Reports.MessageTodo("m2634 - Implement a test for LogBuffer, and check that ReadRange implemented", Reporters.ReleaseTarget.BTL);
						continue;
					}

					if (item == PROPERTY_ID.PROP_OBJECT_LIST)
						continue;

					//try read acquisition - preprocessed properties value
					BACnetProperty oldcopyValue = instance.ReadProperty(item, -1, true);
					// A null copy means the value could not be read, so there is nothing to write
					// back and the property is failed.
					if (oldcopyValue == null)
					{
						MarkDiagnosticFailed(string.Format("tpde01729 - Could not read property [{0}] for [{1}]", BACnetEnums.EnumToDescription(item), instance));
						success = true;
						CheckStopOnError(success);
						continue;
					}

					Log(string.Format("Read [{0}] OK.", cm_ObjectPropertyValue(oldcopyValue)));

					Log(string.Format("Attempting {0} to {1}.{2} <- {3}", "WriteProperty", instance, item, oldcopyValue));

					// isWritable is cleared before the write and set true only at the end of the
					// loop body, after a SimpleAck for a property not held read-only below.
					oldcopyValue.isWritable = false;
					RespType resp = instance.WritePropertyResp(oldcopyValue);

					//recognize bug in earlier release and pardon - hard cut at 2017-08-18
					if ((resp is RespTypeRejectPDU)
					    && (resp.CheckRejectReason(APDURejectPDU.REJECT_REASON.INVALID_TAG))
					    && (DateTime.Now < new DateTime(2017, 8, 18)))
					{
						// An INVALID_TAG reject is passed over only while the current time is
						// before a fixed cutoff. After it, the reject falls to the non-SimpleAck
						// failure below.
						continue;
					}

					if (resp is RespTypeError)
					{
						string errorMessageText;
						// writeAccessDenied and valueOutOfRange mean the device refused a
						// read-only or range-limited value, which this test accepts.
						if ((resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.bacnetProperty, MessageTypeApp.ERROR_CODE.writeAccessDenied, out errorMessageText))
						    || (resp.IsErrorPDUthatEquals(MessageTypeApp.ERROR_CLASS.bacnetProperty, MessageTypeApp.ERROR_CODE.valueOutOfRange)))
						{
							Log(string.Format("Write to [{0}] returns [{1}] which is acceptable", cm_ObjectPropertyPair(oldcopyValue), resp), true);
							continue;
						}

						// Trigger may also answer notConfiguredForTriggeredLogging without
						// failing.
						if ((item == PROPERTY_ID.PROP_TRIGGER)
							&& (resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.bacnetProperty, MessageTypeApp.ERROR_CODE.notConfiguredForTriggeredLogging)))
						{
							Log(string.Format("Write to [{0}] returns [{1}] which is acceptable", cm_ObjectPropertyPair(oldcopyValue), resp), true);
							continue;
						}

						MarkDiagnosticFailed(string.Format("tpde01232 - Could not write property {0}, WRITE_ACCESS_DENIED, PARAMETER_OUT_OF_RANGE would have been OK, but received [{1}]", cm_ObjectPropertyValueWrite(instance, oldcopyValue), resp));
						success = true;
						CheckStopOnError(success);
						continue;
					}

					// A reject, an abort or any other response that is neither an error nor a
					// SimpleAck fails here.
					if (!(resp is RespTypeSimpleAck))
					{
						MarkDiagnosticFailed(string.Format("Could not write property {0}, received [{1}]", cm_ObjectPropertyValueWrite(instance, oldcopyValue), resp));
						success = true;
						CheckStopOnError(success);
						continue;
					}

					//expected to be read-only properties
					if (((oldcopyValue.propertyID == PROPERTY_ID.PROP_OBJECT_IDENTIFIER)
					     && (oldcopyValue.parentBACnetObject.propObjectID.objectID.objectType != 
							BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE))
					    || (oldcopyValue.propertyID == PROPERTY_ID.PROP_OBJECT_TYPE))
					{
						// Object_Identifier of any object other than the Device object, and
						// Object_Type of every object, skip the writable marking below whatever
						// the ack said.
						if (oldcopyValue.isWritable.Value)
						{
							MarkDiagnosticNotBITSrecommended(string.Format("tpde01298 - We never expect {0} to be writable. Please double check.", cm_ObjectPropertyPair(oldcopyValue)));
						}
						continue;
					}

					//the write was accepted, so record the property as writable
					oldcopyValue.isWritable = true;
				}
			}

			if (!success)
				MarkDiagnosticSuccess();
			else
				MarkDiagnosticFailed("Failed at least one operation.");
		}
	}
}
