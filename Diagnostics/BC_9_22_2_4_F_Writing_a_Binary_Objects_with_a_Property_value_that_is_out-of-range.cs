/*
 * Runs the out-of-range write test on the Present_Value of binary input, output and value objects
 * and on a Schedule's Priority_For_Writing. Execute calls DiagHelper once per object type and bad
 * value. Each call finds one object of that type and confirms the property accepts its own current
 * value, setting Out_Of_Service first for Present_Value if needed. It then writes the bad value
 * and requires a PROPERTY/VALUE_OUT_OF_RANGE error. DiagHelper returns true for a pass or an
 * ignorable case and false for a failure or skip, and Execute marks success only if every call
 * returned true.
 */
using Reporters;
using System;

using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
	public class BC_9_22_2_4_F_Writing_Binary_Objects_with_a_Property_Value_that_is_Out_of_Range : DiagnosticNew
	{
		public BC_9_22_2_4_F_Writing_Binary_Objects_with_a_Property_Value_that_is_Out_of_Range(myTreeNode deviceTreeNode)
			: base(deviceTreeNode)
		{
			isWriteDiagnostic = true;
		}

		/// <summary>
		/// A null illegalValue makes the helper fall back to its own default bad value; every false
		/// return has already marked the diagnostic failed or skipped.
		/// </summary>
		protected bool DiagHelper(BACnetEnums.OBJECT_TYPE objectType, PROPERTY_ID pid, BACnetDatatype illegalValue = null)
		{
			BACnetObject obj = null;
			string logS = String.Format("Attempting to find object of Type {0}", objectType);
			if (illegalValue != null)
			{
				logS += String.Format(", with value [{0}]", illegalValue);
			}
			Diagnostic.Log(logS);
			using (new LogStep())
			{
				try
				{
					CandidateBuilder cb = new CandidateBuilder(device);
					cb.AddCandidateObjectOfType(objectType);
					obj = cb.FindFirstSuitableObject(objectType, true, false, false);

					// With no usable object, a device that claims the type needs one created, so
					// the case is skipped and returns false. Otherwise the type is ignored and
					// returns true, so Execute can still succeed.
					if (obj == null)
					{
						// Standard says An IUT shall be considered to support an Object type when it contains 
						// at least one instance of that Object type that not only contains a non-zero quantity of Properties, but 
						// also can have all writable Properties written to.
						if (ConfirmObjectTypesSupported(objectType, false))
						{
							MarkDiagnosticSkippingTest(String.Format("tpde01223 - Create a {0} Object to complete this test. Skipping for now.", objectType));
							return false;
						}
						else
						{
							MarkDiagnosticSkippingTest(String.Format("Ignoring object type {0} because this device does not support that type.", objectType));
							return true;
						}
					}

					Diagnostic.Log("Testing with " + obj);

					// The current value is kept as origValue for the write-back. A null result
					// fails the case, using the object's first metacomment as the message when
					// there is one.
					BACnetProperty origValue = obj.ShelveProperty(pid, false, "tpde00179");
					if (origValue == null)
					{
						if (obj != null && obj.metacomments.commentList.Count > 0)
						{
							MarkDiagnosticFailed("tpde00297 - " + obj.metacomments.commentList[0]);
						}
						else
						{
							MarkDiagnosticFailed(Diagnostic.cm_ReadbackError("tpde00599",obj,pid,null));
						}
						return false;
					}
					Diagnostic.Log("Testing if a simple write with the original value is OK");

					RespType resp;
					// Writing the unchanged value first tells a property that is simply not
					// writable apart from one that rejects the bad value.
					resp = obj.WritePropertyResp(origValue, false, true);

					if (CheckErrorPDU(resp, MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.WRITE_ACCESS_DENIED))
					{
						// Present_Value may refuse writes while the object is in service, so
						// Out_Of_Service is pushed to true and the write is retried. If it still
						// errors, the case is ignored and returns true.
						if (pid == PROPERTY_ID.PRESENT_VALUE)
						{
							obj.PushProperty(PROPERTY_ID.OUT_OF_SERVICE, true, false);
							resp = obj.WritePropertyResp(origValue, false, true);
							if (resp is RespTypeError)
							{
								Diagnostic.Log(String.Format("Attempting to write {0}, even after attempting to set Out_of_Service, fails. The rest of the test for this object will be ignored.", Diagnostic.cm_ObjectPropertyValue(obj, origValue)));
								return true;
							}
						}
						else
						{
							Diagnostic.Log(String.Format("Cannot write {0}, resp is [{1}], ignoring.", Diagnostic.cm_ObjectPropertyValue(obj, origValue), resp));
							return true;
							// THIS WILL BE VERY COMMON - THE PROPERTY MAY NOT BE WRITABLE.
						}
					}

					BACnetProperty resaveValue = (BACnetProperty)origValue.Clone();
					resaveValue.MakeMeUnique();

					Diagnostic.Log(String.Format("Writing original value OK, now try writing another (legal) value of [{0}]", resaveValue));
					obj.WritePropertyResp(origValue, false, false);

					BACnetDatatype testValue;
					if (illegalValue == null)
					{
						// BACnet binary Present_Value is an enumeration of inactive (0) and active
						// (1), so 2 lies just past the legal range.
						testValue = new BACnetDatatypeEnumerated(2);
					}
					else
					{
						testValue = illegalValue;
					}

					Diagnostic.Log(String.Format("Now writing illegal value {0}", Diagnostic.cm_ObjectPropertyValue(obj, origValue.propertyID.Value,testValue)));
					
					resp = obj.WritePropertyResp(origValue.propertyID.Value, testValue, false, false);

					// Any other response, including a plain acknowledgement, fails the case.
					if (!CheckErrorPDU(resp, MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.VALUE_OUT_OF_RANGE))
					{
						MarkDiagnosticFailed(String.Format("tpde01224 - Expected a PROPERTY/VALUE_OUT_OF_RANGE error for [{0}], not: [{1}]", Diagnostic.cm_ObjectPropertyValue(obj, origValue.propertyID.Value,testValue), Diagnostic.cm_FormatError(resp)));
						return false;
					}

					{
						Diagnostic.Log(String.Format("Expected Error {0} received when attempting to write out of range {1}",
							Diagnostic.cm_FormatError(resp),
							Diagnostic.cm_ObjectPropertyValue(obj, origValue.propertyID.Value, testValue)));
						return true;
					}
				}
				finally
				{
					// This runs on every return inside the try, including the skip and ignore
					// paths, whenever an object was found.
					if (obj != null)
					{
						obj.RestoreProperties();
					}
				}
			}
			return false; // never returns
		}

		protected override void Execute()
		{
			bool allok = true;
			// Using &= rather than && means every DiagHelper call still runs after an earlier one
			// returns false.
			allok &= DiagHelper(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_INPUT, PROPERTY_ID.PRESENT_VALUE, null);
			allok &= DiagHelper(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_OUTPUT, PROPERTY_ID.PRESENT_VALUE, null);
			allok &= DiagHelper(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE, PROPERTY_ID.PRESENT_VALUE, null);
			// BACnet Priority_For_Writing ranges from 1 to 16, so 0 and 17 probe just below and
			// just above it.
			allok &= DiagHelper(BACnetEnums.OBJECT_TYPE.OBJECT_SCHEDULE, PROPERTY_ID.PRIORITY_FOR_WRITING, new BACnetDatatypeUnsignedInt(0));
			allok &= DiagHelper(BACnetEnums.OBJECT_TYPE.OBJECT_SCHEDULE, PROPERTY_ID.PRIORITY_FOR_WRITING, new BACnetDatatypeUnsignedInt(17));

			// These calls repeat the checks with values far outside the legal range instead of at
			// its edge.
			allok &= DiagHelper(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_INPUT, PROPERTY_ID.PRESENT_VALUE, new BACnetDatatypeEnumerated(1341438));
			allok &= DiagHelper(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_OUTPUT, PROPERTY_ID.PRESENT_VALUE, new BACnetDatatypeEnumerated(1341238));
			allok &= DiagHelper(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE, PROPERTY_ID.PRESENT_VALUE, new BACnetDatatypeEnumerated(134188));
			allok &= DiagHelper(BACnetEnums.OBJECT_TYPE.OBJECT_SCHEDULE, PROPERTY_ID.PRIORITY_FOR_WRITING, new BACnetDatatypeUnsignedInt(170000));

			if(allok)
			{
				MarkDiagnosticSuccess();
			}
		}
	}
}
