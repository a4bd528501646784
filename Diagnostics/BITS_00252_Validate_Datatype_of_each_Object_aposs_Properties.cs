/*
 * Reads each property of one sample object per supported type and checks that the decoded value
 * has the datatype expected for that object type and property. Properties come from
 * EstablishListOfProperties, and Log_Buffer and Object_List are skipped. A property that cannot be
 * read, or whose datatype check fails, marks a failure. The flag success, set true on any failure,
 * decides the final verdict.
 */
using System;
using System.Collections.Generic;
using BaseLibrary;
using BACnetLibrary;
using DiagnosticSupport;

namespace Diagnostics
{
	public class BITS_00252_Validate_Datatype_of_each_Object_aposs_Properties : DiagnosticNew
	{
		public BITS_00252_Validate_Datatype_of_each_Object_aposs_Properties(GUILibrary.myTreeNode device)
			: base(device)
		{
			approximateDurationSecondsPerObject = 2;
		}

		protected override void Execute()
		{
			bool success = false;

			CandidateBuilder candidateBuilder = new CandidateBuilder(base.device);
			candidateBuilder.AddOneSampleObjectIDofEachSupportedType(null);

			if (CheckDurationPerObject(candidateBuilder.candidateObjectIDlist.Count))
				return;

			foreach (BACnetObject instance in candidateBuilder.NextObject_Sampled())
			{
				LogFormatted("Testing [{0}]", instance);
				// Two nested log levels are opened per object and closed by the two LogStepOut
				// calls at the end of its loop body.
				LogStepIn();

				string plistDescription;
				List<PROPERTY_ID> pList = instance.EstablishListOfProperties(out plistDescription);
				LogFormatted("List of Properties determined [{0}] is [{1}].", plistDescription, instance.FindProperty(PROPERTY_ID.PROP_PROPERTY_LIST));
				LogStepIn();

				foreach (PROPERTY_ID item in pList)
				{
					if (item == PROPERTY_ID.PROP_LOG_BUFFER)
					{
						Reporters.Reports.MessageTodo("m1318 - Implement a test for LogBuffer, and check that ReadRange implemented", Reporters.ReleaseTarget.BTL);
						continue;
					}

					if (item == PROPERTY_ID.PROP_OBJECT_LIST)
						continue;


					//try read acquisition - preprocessed properties value
					BACnetProperty oldcopyValue = instance.ReadProperty(item, -1, true);
					if (oldcopyValue == null)
					{
						MarkDiagnosticFailed(string.Format("tpde00822 - Could not read property [{0}] for [{1}]", BACnetEnums.EnumToDescription(item), instance));
						success = true;
						CheckStopOnError(success);
						continue;
					}

					Reporters.Reports.MessageTodo("m2625 - this is too noisy, we need a verbosity flag", Reporters.ReleaseTarget.CORE);
					// ConfirmValidDatatype decides the match. The message gives the actual data
					// class and, through ObjectPropertyDatatype, the type expected for this object
					// type and property.
					if (!oldcopyValue.ConfirmValidDatatype())
					{
						string msgid = string.Format("tpde00001 - Incorrect Datatype [{0}] for [{1}]. Expecting [{2}]. Test fails.",
							oldcopyValue.GetBACnetApplicationData().GetType(),
							cm_ObjectPropertyPair(oldcopyValue),
							BACnetObject.ObjectPropertyDatatype(
								oldcopyValue.parentBACnetObject.propObjectID.objectID.objectType,
								oldcopyValue.propertyID.Value));
						MarkDiagnosticFailed(msgid);

						// This extra level is closed right after the note, so the two per-object
						// levels stay balanced.
						LogStepIn();
						LogFormatted("tpde01423 - " + msgid);
						success = true;
						LogStepOut();
					}
				}
				LogStepOut();
				LogStepOut();
			}

			if (!success)
				MarkDiagnosticSuccess();
			else
				MarkDiagnosticFailed("Failed at least one operation.");
		}
	}
}
