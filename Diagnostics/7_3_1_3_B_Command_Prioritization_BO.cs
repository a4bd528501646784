/*
 * Tests command prioritization on the first Binary Output object a device offers: values are
 * written into its Priority_Array at three priorities, and Present_Value must follow the slot with
 * the lowest priority number. A shared static helper does all the work, and the two classes only
 * choose the object type, three sample values and the lowest priority covered (5 or 16). The
 * helper takes the object out of service and relinquishes priorities 1 to lowestPriority, skipping
 * 6, then confirms they read NULL. It then writes samples[0] at lowestPriority, samples[1] at 3
 * and samples[2] at 1, and after each write checks the slot, Present_Value and every other slot.
 * Finally it writes priority-array values back, and its finally block calls RestoreProperties
 * whether the run succeeds, returns early or throws.
 */
using System;
using Reporters;
using BACnetLibrary;
using BaseLibrary;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
	public class BC_7_3_1_3_B_Command_Prioritization_BO : DiagnosticNew
	{
		public BC_7_3_1_3_B_Command_Prioritization_BO(myTreeNode device)
			: base(device)
		{
			this.ConfigureDiagnosticLabels("BC 135.1", "7.3.1.3-B", "Command Prioritization (Binary Output) - Lowest priority 5");
			approximateDurationSeconds = 5;
			// Marks this as a diagnostic that changes device state, because the helper writes
			// Out_Of_Service and Present_Value.
			isWriteDiagnostic = true;
		}

		/// <summary>
		/// Reports its result only through the Mark calls on thisdiag, and returns at the first
		/// failed check. Expects at least three samples (indexes 0 to 2) and a lowestPriority above
		/// 3, so the writes go in the order lowestPriority, 3, 1 and each one outranks the one
		/// before.
		/// </summary>
		internal static void BC_7_3_1_3_helper(Diagnostic thisdiag, BACnetEnums.OBJECT_TYPE objectType, BACnetDatatype[] samples, int lowestPriority)
		{
			if (!thisdiag.ConfirmObjectTypeSupportedWithMessage(objectType))
				return;

			Diagnostic.LogStepIn();

			// Only the first object of the type is tested, even if the device has several.
			BACnetDatatypeObjectIdentifier objectIdentifier = thisdiag.FindFirstDesiredBACnetObject(objectType);

			if (objectIdentifier == null)
			{
				thisdiag.MarkDiagnosticSkippingTest(string.Format("tpde00058 - No {0} Object found in Device {1} to test with. Test exiting", objectType.ToString(), thisdiag.device.ToString()));
				return;
			}

			BACnetObject objectUnderTest = null;

			try
			{
				// A null from the factory throws, and the catch block below turns that into the
				// generic failure.
				objectUnderTest = BACnetObject.Factory(thisdiag.device, objectIdentifier);

				if (objectUnderTest == null)
					throw new ProgrammingException("m2287");
				// If it's in service, put it OOS.
				Diagnostic.Log(string.Format("Using BACnet Object [{0}] for this test.", objectUnderTest.propObjectID.ToString()));
				Diagnostic.Log("Ensure Out_of_Service is TRUE");
				// The cast uses as, so a response of another type gives null and ends in the catch
				// block when ToBool is called.
				BACnetPropertyOutOfService oosRead = objectUnderTest.ReadProperty(PROPERTY_ID.OUT_OF_SERVICE, -1, false) as BACnetPropertyOutOfService;
				// No Comm Error Check since it's ASHRAE Required

				if (!oosRead.ToBool())
				{
					// Shelving happens only on the path that writes, so an object that is already
					// out of service has nothing shelved here.
					objectUnderTest.ShelveProperty(oosRead);
					Diagnostic.Log(string.Format("Setting {0}", Diagnostic.cm_ObjectPropertyValueWrite(objectUnderTest, PROPERTY_ID.OUT_OF_SERVICE, true)));
					objectUnderTest.WriteProperty(PROPERTY_ID.OUT_OF_SERVICE, true, false, false);
				}

				// Read all NULLs in entire array for restoring later. We need this priority for experimenting with RELINQUISH_DEFAULT
				Diagnostic.Log("Reading all entries in priority array - so we can restore them later.");

				// This first pass only reads. It probes each slot so that a missing or non-array
				// Priority_Array ends the test as ignored or failed before any value is written.
				for (int i = 1; i <= lowestPriority; i++)
				{
					RespType pri_array_read = objectUnderTest.ReadPropertyResp(PROPERTY_ID.PRIORITY_ARRAY, i, true);

					// UNKNOWN_PROPERTY means the object has no Priority_Array at all, so the test
					// is ignored rather than failed.
					if (pri_array_read.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY))
					{
						thisdiag.MarkDiagnosticIgnore(string.Format("Seems like there is no Priority Array for {0}, so ignoring this test", objectUnderTest));
						return;
					}

					// Any other error fails a commandable object. For a non-commandable object
					// only PROPERTY_IS_NOT_AN_ARRAY is accepted as ignorable, and every other
					// error fails.
					if (pri_array_read is RespTypeError)
					{
						if (objectUnderTest.isCommandable())
						{
							thisdiag.MarkDiagnosticFailed(Diagnostic.cm_ReadbackError("tpde01692", objectUnderTest, PROPERTY_ID.PRIORITY_ARRAY, pri_array_read));
						}
						else
						{
							if (pri_array_read.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.PROPERTY_IS_NOT_AN_ARRAY))
							{
								thisdiag.MarkDiagnosticIgnore(string.Format("{0} is not commandable, {1} is acceptable. Ignoring.", objectUnderTest, pri_array_read));
							}
							else
							{
								thisdiag.MarkDiagnosticFailed(string.Format("{0} is commandable, {1} is not an acceptable error.",
									objectUnderTest, pri_array_read));
							}
						}
						return;
					}
				}

				// Relinquish all the necssary priorities so we don't interfere with this test
				Diagnostic.Log("Relinquishing all priorities 1 to " + lowestPriority.ToString() + ". (Skipping priority 6 of course)");
				// Writing NULL relinquishes a slot. With lowestPriority 16 this makes 15 writes
				// (1–5 and 7–16). With 5 the skip of 6 never triggers and it makes 5 writes.
				for (int i = 1; i <= lowestPriority; i++)
				{
					if (i == 6)
						continue; // Not allowed to WRITE_PROPERTY to priority 6 - yuck!

					BACnetDatatypeNull BACnetNull = new BACnetDatatypeNull();
					RespType resp = objectUnderTest.WritePresentValue(BACnetNull, i);

					if (resp is RespTypeError)
					{
						thisdiag.MarkDiagnosticFailed(Diagnostic.cm_WriteErrorResponse("tpde01704", "Failed to write", objectUnderTest, PROPERTY_ID.PRESENT_VALUE, BACnetNull, resp));
						return;
					}
				}

				// Confirm Mid range all relinquished. If they're not there is no need to continue
				Diagnostic.Log("Confirming all priorities are relinquished OK");
				for (int i = 1; i <= lowestPriority; i++)
				{
					if (i == 6)
						continue; // Not allowed to WRITE_PROPERTY to priority 6 - yuck!

					// Each slot is read alone by index, so the returned array holds just that slot
					// in values[0].
					BACnetInPacket inpacket = thisdiag.ReadProperty(objectUnderTest.propObjectID, PROPERTY_ID.PRIORITY_ARRAY, i, false);

					// Any reply other than a complex ack, such as an error, reject or abort, stops
					// the test.
					if (inpacket.messageAPDU.pduType != MessageTypeApp.PDU_TYPE.COMPLEX_ACK)
					{
						thisdiag.MarkDiagnosticFailed("tpde00071 - Could not read priority array back");
						return;
					}
					BACnetPropertyPriorityArray priArray = inpacket.bacnetProperty as BACnetPropertyPriorityArray;
					if (priArray == null)
					{
						thisdiag.MarkDiagnosticFailed("tpde00061 - Could not confirm that NULL has been written to all priorities");
						return;
					}

					if (!(priArray.values[0] is BACnetDatatypeNull))
					{
						thisdiag.MarkDiagnosticFailed(string.Format("tpde00710 - Priority {0} is not NULL", i));
						return;
					}
				}

				// Read entire Priority Array for debugging
				Diagnostic.Log("All items in Priority_Array are relinquished, reading the Priority_Array one more time for reference.");
				// A whole-array read (index -1), used only for the log. A null result means the
				// read did not succeed.
				BACnetProperty priorityArrayRead = objectUnderTest.ReadProperty(PROPERTY_ID.PRIORITY_ARRAY, -1, true);

				if (priorityArrayRead == null)
				{
					thisdiag.MarkDiagnosticFailed(Diagnostic.cm_GenError("tpde01451", "Failed to read", objectUnderTest, PROPERTY_ID.PRIORITY_ARRAY));
					return;
				}
				Diagnostic.Log(Diagnostic.cm_ReadValue("Read", objectUnderTest, priorityArrayRead));

				// Fixed slots for tests C and B. They sit above any lowestPriority this file
				// passes, so each later write outranks the earlier ones.
				int priority1 = 1;
				int priority3 = 3;

				// Test A. Writing a value to the lowest priority, should result in value in present value
				Diagnostic.Log(string.Format("Writing [{0}] to priority [{1}]", samples[0], lowestPriority));
				// Only an ERROR PDU stops the test here. Other reply types carry on to the
				// read-back, which then decides.
				BACnetInPacket inpkt = thisdiag.WritePresentValue(objectUnderTest.propObjectID, samples[0], lowestPriority);

				if (inpkt.messageAPDU.pduType == MessageTypeApp.PDU_TYPE.ERROR)
				{
					thisdiag.MarkDiagnosticFailed("tpde00077 - Could not write value. Error Returned: " + inpkt.messageAPDU.ToString());
					return;
				}

				inpkt = thisdiag.ReadProperty(objectUnderTest.propObjectID, PROPERTY_ID.PRIORITY_ARRAY, lowestPriority, false);
				// Turns the packet into a RespType so an error reply can be tested with a type
				// check.
				RespType resp1 = inpkt.ResponseAllocator();

				if (resp1 is RespTypeError)
				{
					thisdiag.MarkDiagnosticFailed("tpde00711 - Response failed, unusual at his point of the test");
					return;
				}

				Diagnostic.Log(Diagnostic.cm_ReadValue("Read", objectUnderTest, inpkt.GetPropertyFromPacket()));

				BACnetPropertyPriorityArray pri1a = resp1.GetBACnetProperty() as BACnetPropertyPriorityArray;

				// The single-slot read puts the written slot in values[0], and it must equal the
				// sample written.
				if (!pri1a.values[0].Equals(samples[0]))
				{
					thisdiag.MarkDiagnosticFailed(string.Format("tpde00046 - Test returned {0} (index {1}) instead of the expected [{2}]", Diagnostic.cm_ObjectPropertyValue(objectUnderTest, PROPERTY_ID.PRIORITY_ARRAY, pri1a), lowestPriority, ((BACnetDatatype)samples[0]).ToString()));

					Diagnostic.Log(Diagnostic.cm_ReadValue("Readback Pri_Array for diagnosis", objectUnderTest,
						objectUnderTest.ReadProperty(PROPERTY_ID.PRIORITY_ARRAY, -1, true)));
					return;
				}

				BACnetProperty pv_rb = objectUnderTest.ReadProperty(PROPERTY_ID.PRIORITY_ARRAY, -1, true);

				if (pv_rb == null)
				{
					thisdiag.MarkDiagnosticFailed(Diagnostic.cm_GenError("tpde01452", "Failed to read", objectUnderTest, PROPERTY_ID.PRIORITY_ARRAY));
					return;
				}

				Diagnostic.Log(Diagnostic.cm_ReadValue("Read", objectUnderTest, pv_rb));

				// A 2-second pause before Present_Value is read gives the device time to apply the
				// command.
				System.Threading.Thread.Sleep(2000);

				Diagnostic.Log("Confirming Present Value has been updated appropriately");

				inpkt = thisdiag.ReadProperty(objectUnderTest.propObjectID, PROPERTY_ID.PRESENT_VALUE, -1, false);
				BACnetPropertyPresentValue pv1a = inpkt.GetPropertyFromPacket() as BACnetPropertyPresentValue;

				var v1a = pv1a.value;

				// Every slot above lowestPriority is NULL at this point, so Present_Value must be
				// samples[0].
				if (!v1a.Equals(samples[0]))
				{
					thisdiag.MarkDiagnosticFailed(string.Format("tpde00047 - Test returned {0} instead of the expected {1}", Diagnostic.cm_ObjectPropertyValue(objectUnderTest, pv1a), ((BACnetDatatype)samples[0]).ToString()));
					return;
				}

				// confirm other values are still null
				for (int i = 1; i <= lowestPriority; i++)
				{
					if (i == 6)
						continue; // Not allowed to WRITE_PROPERTY to priority 6 - yuck!

					if (i == lowestPriority) // Don't test case just written to
						continue;

					inpkt = thisdiag.ReadProperty(objectUnderTest.propObjectID, PROPERTY_ID.PRIORITY_ARRAY, i, false);

					if (!(inpkt.GetBACnetApplicationDatatype(0) is BACnetDatatypeNull))
					{
						thisdiag.MarkDiagnosticFailed(string.Format("tpde00712 - Unexpected: Priority array location {0} has a value.", Diagnostic.cm_ObjectPropertyValue(objectUnderTest, inpkt.GetPropertyFromPacket())));

						Diagnostic.Log(Diagnostic.cm_ReadValue("Readback Pri_Array for diagnosis", objectUnderTest,
							objectUnderTest.ReadProperty(PROPERTY_ID.PRIORITY_ARRAY, -1, true)));
						return;
					}
				} // confirm nulls where good

				// Test B. Writing a LOWER priority should mean present value changes
				Diagnostic.Log(string.Format("Writing [{0}] to priority [{1}]", samples[1], priority3));
				// Test B. In both classes samples[1] is 0 and samples[0] is 1, so a Present_Value
				// that failed to move would show up.
				inpkt = thisdiag.WritePresentValue(objectUnderTest.propObjectID, samples[1], priority3);

				if (inpkt.messageAPDU.pduType == MessageTypeApp.PDU_TYPE.ERROR)
				{
					thisdiag.MarkDiagnosticFailed("tpde00078 - Could not write value");
					return;
				}

				Diagnostic.Log(string.Format("Delay {0:F3} seconds to allow changes to percolate.", 2.0));
				System.Threading.Thread.Sleep(2000);

				inpkt = thisdiag.ReadProperty(objectUnderTest.propObjectID, PROPERTY_ID.PRIORITY_ARRAY, priority3, false);
				var pri3Value = inpkt.GetBACnetApplicationDatatype(0);

				// The slot is read back by index 3, and the value from the packet is compared with
				// the sample.
				if (!pri3Value.Equals(samples[1]))
				{
					thisdiag.MarkDiagnosticFailed("tpde00048 - Test returned wrong value");
					return;
				}

				inpkt = thisdiag.ReadProperty(objectUnderTest.propObjectID, PROPERTY_ID.PRESENT_VALUE, -1, false);
				pv1a = inpkt.messageAPDU.bacnetProperty as BACnetPropertyPresentValue;
				v1a = pv1a.value;
				Diagnostic.Log(Diagnostic.cm_ReadValue("Feedback PV", objectUnderTest, pv1a));

				// Priority 3 outranks lowestPriority, so Present_Value must now read samples[1].
				// For example, 1 at priority 5 and then 0 at priority 3 should give 0.
				if (!v1a.Equals(samples[1]))
				{
					thisdiag.MarkDiagnosticFailed(string.Format("tpde00049 - Test returned {0} instead of the expected [{1}]. Test fails.", Diagnostic.cm_ObjectPropertyValue(objectUnderTest, pv1a), (BACnetDatatype)samples[1]));

					Diagnostic.Log(Diagnostic.cm_ReadValue("Readback Pri_Array for diagnosis", objectUnderTest,
						objectUnderTest.ReadProperty(PROPERTY_ID.PRIORITY_ARRAY, -1, true)));
					return;
				}

				// confirm other values are still null
				for (int i = 1; i <= lowestPriority; i++)
				{
					if (i == 6)
						continue; // Not allowed to WRITE_PROPERTY to priority 6 - yuck!

					if (i == lowestPriority) // Don't test case just written to
						continue;

					if (i == priority3) // Don't test case just written to
						continue;

					inpkt = thisdiag.ReadProperty(objectUnderTest.propObjectID, PROPERTY_ID.PRIORITY_ARRAY, i, false);

					if (!(inpkt.GetBACnetApplicationDatatype(0) is BACnetDatatypeNull))
					{
						thisdiag.MarkDiagnosticFailed(string.Format("tpde00713 - Unexpected Priority array location {0} has a value", i));

						return;
					}
				} // confirm nulls where good

				// Test C. Writing a HIGHER priority should mean present value changes
				Diagnostic.Log(string.Format("Writing [{0}] to priority [{1}]", samples[2], priority1));

				// Test C writes samples[2] (1) at priority 1, which outranks both earlier writes,
				// so Present_Value should return to 1.
				inpkt = thisdiag.WritePresentValue(objectUnderTest.propObjectID, samples[2], priority1);

				if (inpkt.messageAPDU.pduType == MessageTypeApp.PDU_TYPE.ERROR)
				{
					thisdiag.MarkDiagnosticFailed("tpde00079 - Could not write value");
					return;
				}

				System.Threading.Thread.Sleep(2000);

				inpkt = thisdiag.ReadProperty(objectUnderTest.propObjectID, PROPERTY_ID.PRIORITY_ARRAY, priority1, false);
				if (!inpkt.GetBACnetApplicationDatatype(0).Equals(samples[2]))
				{
					thisdiag.MarkDiagnosticFailed("tpde00050 - Test returned wrong value");
					return;
				}

				inpkt = thisdiag.ReadProperty(objectUnderTest.propObjectID, PROPERTY_ID.PRESENT_VALUE, -1, false);
				pv1a = inpkt.messageAPDU.bacnetProperty as BACnetPropertyPresentValue;

				if (!pv1a.value.Equals(samples[2]))
				{
					thisdiag.MarkDiagnosticFailed("tpde00051 - Test returned wrong value");
					return;
				}

				// confirm other values are still null
				for (int i = 1; i <= lowestPriority; i++)
				{
					if (i == 6)
						continue; // Not allowed to WRITE_PROPERTY to priority 6 - yuck!

					if (i == lowestPriority) // Don't test case just written to
						continue;

					if (i == priority3) // Don't test case just written to
						continue;

					if (i == priority1) // Don't test case just written to
						continue;

					inpkt = thisdiag.ReadProperty(objectUnderTest.propObjectID, PROPERTY_ID.PRIORITY_ARRAY, i, false);

					if (!(inpkt.GetBACnetApplicationDatatype(0) is BACnetDatatypeNull))
					{
						thisdiag.MarkDiagnosticFailed(string.Format("tpde00714 - Unexpected Priority array location {0} has a value", i));

						return;
					}
				} // confirm nulls where good

				Diagnostic.Log("Writing all the original values back into the priority array");
				// Now put all original values back
				for (int i = 1; i <= lowestPriority; i++)
				{
					if (i == 6)
						continue; // Not allowed to WRITE_PROPERTY to priority 6 - yuck!

					// FindProperty returns the Priority_Array the object already holds and does
					// not read the device again.
					BACnetPropertyPriorityArray PA = objectUnderTest.FindProperty(PROPERTY_ID.PRIORITY_ARRAY) as BACnetPropertyPriorityArray;
					thisdiag.WritePresentValue(objectUnderTest.propObjectID, PA.values[i - 1], i);   // Don't bother confirming if this fails, since if it does it's not this tests issue
				}

				// Finally check the BACnetObject's cleanup code works well.

				thisdiag.MarkDiagnosticSuccess();
			}
			catch (Exception e)
			{
				// Every exception ends here, including the factory's ProgrammingException and
				// null-cast failures. The exception itself is not put into the message.
				thisdiag.MarkDiagnosticFailed("tpde01701 - Unexpected Error. Please inform info@support.example");
			}
			finally
			{
				// We may arrive here via success or via an exception.
				objectUnderTest?.RestoreProperties();
			}
		}

		protected override void Execute()
		{
			// Enumerated 1, 0, 1 are the three binary states written in tests A, B and C.
			BACnetDatatypeEnumerated[] samples = new BACnetDatatypeEnumerated[] {
				new BACnetDatatypeEnumerated(1),
				new BACnetDatatypeEnumerated(0),
				new BACnetDatatypeEnumerated(1)
			};

			// Lowest priority 5, so the relinquish and check loops cover slots 1–5 only.
			BC_7_3_1_3_helper(this, BACnetEnums.OBJECT_TYPE.BINARY_OUTPUT, samples, 5);
		}
	}

	/// <summary>
	/// Runs the same helper with lowestPriority 16, so the loops cover every slot except 6. The
	/// base constructor runs first, so this constructor's labels replace the ones it set, and
	/// isWriteDiagnostic stays true.
	/// </summary>
	public class BC_7_3_1_3_L_Command_Prioritization_BO_16 : BC_7_3_1_3_B_Command_Prioritization_BO
	{
		public BC_7_3_1_3_L_Command_Prioritization_BO_16(myTreeNode device)
			: base(device)
		{
			this.ConfigureDiagnosticLabels("BC 135.1", "7.3.1.3-L", "Command Prioritization (Binary Output) - Lowest priority 16");
			// Longer than the base class because each loop now touches up to 15 slots instead of
			// 5.
			approximateDurationSeconds = 8;
		}

		protected override void Execute()
		{
			BACnetDatatypeEnumerated[] samples = new BACnetDatatypeEnumerated[] {
				new BACnetDatatypeEnumerated(1),
				new BACnetDatatypeEnumerated(0),
				new BACnetDatatypeEnumerated(1)
			};

			BC_7_3_1_3_helper(this, BACnetEnums.OBJECT_TYPE.BINARY_OUTPUT, samples, 16);
		}
	}
}
