/*
 * For protocol revision 14 or later, checks one sample object of each supported type. Every
 * optional property the object's type defines but its Property_List leaves out must be answered
 * with an unknown-property error. For each sample, the Property_List is read and its entries are
 * struck from the type's optional list, then each remaining property is read on its own. The local
 * flag success is set true on each failure, so a true value at the end gives the failed verdict.
 */
using System.Collections.Generic;
using BACnetLibrary;
using DiagnosticSupport;

namespace Diagnostics
{
	public class BITS_00212_Ensure_Optional_Properties_not_implemented_according_to_Property_List_respond_as_unknown : DiagnosticNew
	{
		public BITS_00212_Ensure_Optional_Properties_not_implemented_according_to_Property_List_respond_as_unknown(GUILibrary.myTreeNode device)
			: base(device)
		{
			approximateDurationSecondsPerObject = 1;
			approximateDurationSecondsPerObjectMSTP = 4;
		}

		protected override void Execute()
		{
			bool success = false;

			// Makes protocolRevision hold a value before it is compared with 14 and passed to
			// PropertiesOptional.
			base.ConfirmProtocolRevisionRead(true);

			if (base.device.protocolRevision.value.ToInt() < 14)
			{
				MarkDiagnosticIgnore("tpde01308 - Device Protocol Revision is below 14, this test will be ignored.");
				return;
			}

			CandidateBuilder candidateBuilder = new CandidateBuilder(base.device);
			candidateBuilder.AddOneSampleObjectIDofEachSupportedType(null);

			// A true result ends the test at once, judged from the number of samples.
			if (CheckDurationPerObject(candidateBuilder.candidateObjectIDlist.Count))
				return;

			foreach (BACnetDatatypeObjectIdentifier objectID in candidateBuilder.candidateObjectIDlist)
			{
				List<PROPERTY_ID> optionalProps = BACnetObject.PropertiesOptional(objectID.objectType, base.device.protocolRevision.value.ToUInt());

				Log(string.Format("Reading Property List for {0}", objectID));
				RespType resp = base.device.ReadProperty(objectID, PROPERTY_ID.PROP_PROPERTY_LIST, -1, false, false);

				// Without a Property_List nothing can be compared, so the error is recorded and
				// the next object is tried.
				if (resp is RespTypeError)
				{
					MarkDiagnosticFailed(cm_ReadbackError("tpde01441", objectID, PROPERTY_ID.PROP_PROPERTY_LIST, resp));
					success = true;
					continue;
				}

				BACnetPropertyPropertyList readPropList = (resp as RespTypeComplexAck).propertyRead as BACnetPropertyPropertyList;
				if (readPropList == null)
					throw new BaseLibrary.ProgrammingException("m1756");

				foreach (BACnetDatatypeEnumerated item in readPropList.values)
				{
					// Striking listed entries leaves only the optional properties the object does
					// not claim. For example, if the type defines Description and Reliability as
					// optional and the list holds Description, only Reliability is read below.
					if (optionalProps.Contains((PROPERTY_ID)((BACnetDatatypeEnumerated)item).value))
					{
						optionalProps.Remove((PROPERTY_ID)((BACnetDatatypeEnumerated)item).value);
					}
				
				}

				LogStepInPush();
				Log("Reading all undefined Properties one at a time, expecting to see UNKNOWN_PROPERTY");
				LogStepIn();
				foreach (PROPERTY_ID item in optionalProps)
				{
					Log("Reading: " + item.ToString());

					//reading w sufficient check time before moving
					resp = base.device.ReadProperty(objectID, item, -1, true, false);

					// Only an error PDU of class property with code unknownProperty passes. A
					// returned value, any other error or a reject counts as a failure.
					if (resp.IsErrorPDUthatEquals(MessageTypeApp.ERROR_CLASS.bacnetProperty, MessageTypeApp.ERROR_CODE.unknownProperty))
						continue;
					
					MarkDiagnosticFailed(string.Format("tpde01309 - Property {0} for Object {1} should either return unknown or be placed in Property List.", item, objectID));
					success = true;
				}
				LogStepPop();
			}

			if (!success)
			{
				MarkDiagnosticSuccess();
			}
			else
			{
				MarkDiagnosticFailed("Test Fails.");
			}
		}
	}
}
