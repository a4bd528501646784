/*
 * For each object with a writable property, sends one Write Property Multiple request. The request
 * rewrites that property with its just-read value and also writes a Real to property identifier
 * 999, which the code logs as non-existing. Every such object must answer with an Error PDU of
 * class PROPERTY and code UNKNOWN_PROPERTY. The test is ignored when the service is not listed as
 * supported or no object has a writable property.
 */
using System;

using static BaseLibrary.BaseLib;
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
	public class BC_9_23_2_1_A_Write_Property_Multiple_ǂ_Multiple_Properties_with_a_Property___Access_Error : DiagnosticNew
	{
		public string helpString = "http://www.help.example/wiki/index.php?title=BC 9.23.2.1";

		public BC_9_23_2_1_A_Write_Property_Multiple_ǂ_Multiple_Properties_with_a_Property___Access_Error(myTreeNode deviceTreeNode)
			: base(deviceTreeNode)
		{
			requiresDeviceObject = true;
			approximateDurationSecondsPerObject = 1;
			approximateDurationSecondsPerObjectMSTP = 4;
		}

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

			if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.WRITE_PROPERTY_MULTIPLE, false))
			{
				MarkDiagnosticIgnore("tpde01477 - Device does not support Write Property Multiple, ignoring test");
				return;
			}

			ConfirmObjectListRead(false);

			if(DependencyCheckFails("tpde01431",typeof(BITS_00220_Read_then_write_all_of_each_Object_aposs_Property_List_aposs_Properties),null)) // discovers writable Property.
			{
				return;
			}

			// allOK starts false and each failure sets it to true, so the closing block marks
			// success or ignore only while it is still false.
			bool allOK = false;
			bool foundOneObject = false;
			// Every object in allObjects is tried, not only the first one that qualifies.
			foreach (BACnetObject o in device.allObjects)
			{
				BACnetProperty prop = null;
				BACnetDatatype who = null;
				// Only the first writable property is used. Its current value is read so the valid
				// part of the request writes it back unchanged, and a failed read marks the test
				// failed.
				foreach (BACnetProperty p in o.propertyList)
				{
					if (p.isWritable == true)
					{

						who = o.ReadBACnetData(p.propertyID.Value, -1, false);
						if (who == null)
						{
							MarkDiagnosticFailed(String.Format("tpde01432 - Could not read {0}.{1}, test fails.", o, p));
							allOK = true;
							break;
						}
						prop = p;
						break;// not bothering to read the Object more than once

					}
				}

				if (prop != null)
				{
					Diagnostic.Log($"Testing using Object {o}");
					Diagnostic.LogStepInOnce($"Existing Property {prop.propertyID}");
					BACnetOutPacket opout = new BACnetOutPacket(device);
					opout.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY_MULTIPLE);
					opout.SetDestinationAddress(device);
					opout.SetObjectID(o.propObjectID);
					opout.SetPropertyID(prop.propertyID.Value);
					opout.SetValueToWrite(who, false);
					Diagnostic.LogStepInOnce($"Non-existing Property {999}");
					opout.SetPropertyID((PROPERTY_ID)999);
					opout.SetValueToWrite(new BACnetDatatypeReal(12.3), false);

					opout.EncodeAndSendPacket();

					RespType resp = WaitForResponse(5000, true);
					RespTypeErrorPDU errPDU = resp as RespTypeErrorPDU;
					if (errPDU == null)
					{
						MarkDiagnosticFailed($"tpde00658 - Expected an ErrorPDU, received: {resp}");
						allOK = true;
					}

					String errStr;
					// Beyond being an Error PDU, the reply must carry PROPERTY/UNKNOWN_PROPERTY;
					// any other class or code fails.
					if (!resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY, out errStr))
					{
						MarkDiagnosticFailed(Diagnostic.cm_GenErrorResponse("tpde01433", "Writing", o, (PROPERTY_ID)999, resp, MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY));
						allOK = true;
					}

					foundOneObject = true;
				}
			}

			if (!allOK)
			{
				if (foundOneObject)
				{
					MarkDiagnosticSuccess();
				}
				else
				{
					MarkDiagnosticIgnore("tpde01434 - No Object with Writable Property found. Ignoring test.");
				}
			}
			return;
		}
	}
}
