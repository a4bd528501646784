/*
 * Tests Write Property Multiple across several objects. WPOhelper collects every object in the
 * device's object list whose writable-property search returns exactly propertiesPerObject
 * properties. It then pairs those objects and sends one request per pair that writes each chosen
 * property of both objects. At least two qualifying objects are needed, or the test is ignored.
 * Subclasses reuse the helper with larger property counts by overriding Execute.
 */
using Reporters;
using System;
using System.Collections.Generic;

using BACnetLibrary;
using GUILibrary;
using DiagnosticSupport;

namespace Diagnostics
{
	public class BC_9_23_1_3_A_Writing_a_single_Property_to_Multiple_Objects : DiagnosticNew
	{
		public BC_9_23_1_3_A_Writing_a_single_Property_to_Multiple_Objects(myTreeNode deviceTreeNode)
			: base(deviceTreeNode)
		{
			requiresDeviceObject = true;
			isWriteDiagnostic = true;
			approximateDurationSecondsPerObject = 2;
			approximateDurationSeconds = 5;
		}

		protected override void Execute()
		{
			WPOhelper(1);
		}

		protected void WPOhelper(int propertiesPerObject)
		{
			if (!CheckWriteEnabled())
			{
				return;
			}

			if (DependencyCheckFails("tpde01271", typeof(BITS_00220_Read_then_write_all_of_each_Object_aposs_Property_List_aposs_Properties),
				null)) // we don't know yet what object and what WRITABLE property we will write to, here.
			{
				return;
			}

			List<BACnetObjectPropertyListPair> objectPropertyList = new List<BACnetObjectPropertyListPair>();

			// Collect objects and their properties
			foreach (BACnetObject b in device.listOfObjects)
			{
				BACnetObjectPropertyListPair propertyCouple = new BACnetObjectPropertyListPair(b);
				Diagnostic.Log(String.Format("Does {0} have enough writable properties?", b));
				using (new LogStep())
				{
					// An object whose search returns any count other than propertiesPerObject is
					// left out, so the loop below can assume full lists.
					List<BACnetProperty> writablePropertyList = b.FindPropertyWritablePropertyList(propertiesPerObject);
					if (writablePropertyList.Count != propertiesPerObject)
					{
						Diagnostic.Log(String.Format("Cannot use {0} because we could not find enough writable Properties.", b));
						// we check a number of reachable objects, so this is not a problem.
						continue;
					}

					propertyCouple.bacnetPropertyList = writablePropertyList;
					objectPropertyList.Add(propertyCouple);
				}
			}

			if (objectPropertyList.Count >= 2)
			{
				Diagnostic.Log("Gathered enough writable BACnet Objects and Properties for test, proceeding.");
			}
			else
			{
				MarkDiagnosticIgnore("Not enough Objects with writeable Properties for test. Ignoring this test.");
				return;
			}

			bool allOK = true;
			// count steps by two, taking objects in pairs (count, count+1), and comparing halves
			// stops before an unpaired last object. With 5 objects, count 0 and 2 run (0<2, 1<2)
			// and count 4 stops (2<2 is false), so the fifth object is not written.
			for (int count = 0; count / 2 < objectPropertyList.Count / 2; count += 2)
			{
				CheckShutdownRequested();
				BACnetOutPacket opout = new BACnetOutPacket(device, APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY_MULTIPLE);
				opout.SetDestinationAddress(device);

				// Send property to write to BACnet device, then wait for an answer
				opout.SetObjectID(objectPropertyList[count].bacnetObject.propObjectID.objectID);

				// These properties are added after the first SetObjectID and before the second,
				// which places them with the first object of the pair.
				foreach (BACnetProperty prop in objectPropertyList[count].bacnetPropertyList)
				{
					opout.SetPropertyID(prop.propertyID.Value);
					opout.SetValueToWrite(prop.GetBACnetApplicationData(), false);
				}

				opout.SetObjectID(objectPropertyList[count + 1].bacnetObject.propObjectID.objectID);

				foreach (BACnetProperty prop in objectPropertyList[count + 1].bacnetPropertyList)
				{
					opout.SetPropertyID(prop.propertyID.Value);
					opout.SetValueToWrite(prop.GetBACnetApplicationData(), false);
				}

				Diagnostic.Log($"Writing {objectPropertyList[count].ToString()} and {objectPropertyList[count + 1].ToString()}");
				opout.EncodeAndSendPacket();
				RespType resp = WaitForResponse(5000, true);

				// Support is checked after each pair's reply. When the service is not listed, a
				// Reject PDU leads to ignore and any other reply leads to failure, and allOK is
				// cleared either way.
				if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.WRITE_PROPERTY_MULTIPLE, false))
				{
					if (resp is RespTypeRejectPDU)
					{
						MarkDiagnosticIgnore("tpde00267 - 'Write Property Multiple' is not supported, ignoring rest of the test");
					}
					else
					{
						MarkDiagnosticFailed("tpde00110 - This device does not support 'Write Property Multiple' service. It should respond with a 'Reject PDU'. Test fails");
					}
					allOK = false;
				}

				if (resp is RespTypeError)
				{
					CheckResponseUnrecognizedServiceOrWriteAccessDenied(resp);
					MarkDiagnosticFailed(String.Format("tpde00460 - Test fails to write {0} and {1}, err is {2}", objectPropertyList[count], objectPropertyList[count + 1], resp));
					allOK = false;
					// Without stopOnError, the remaining pairs are still written after a failed
					// one.
					if (Diagnostic.stopOnError)
					{
						return;
					}
				}
			}

			// Success is marked only when no pair cleared allOK.
			if (allOK)
			{
				MarkDiagnosticSuccess();
			}
			return;
		}
	}
}
