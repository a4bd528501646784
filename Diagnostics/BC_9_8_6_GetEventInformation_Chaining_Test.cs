/*
 * Checks GetEventInformation chaining: a device given a small maximum APDU returns only part of
 * its event list, and a follow-up naming the last object received must continue after that object.
 * Execute gathers analog and binary inputs and values plus analog outputs, needs at least three of
 * them, and puts up to three into alarm with an unacknowledged event. It then queries all events
 * with a 1476-octet limit, queries again with a 128-octet limit expecting one summary, and finally
 * queries a third time passing that summary's object as the last received identifier. Object
 * properties are restored after the chained query when the shared restore flag is set.
 */
using System;
using DiagnosticSupport;
using BACnetLibrary;
using GUILibrary;
using Reporters;
using BaseLibrary;

using static BACnetLibrary.BACnetEnums;
using static DiagnosticSupport.CommunicationsLibrary;
using static Reporters.Constants;

namespace Diagnostics
{
	public class BC_9_8_6_GetEventInformation_Chaining_Test : DiagnosticNew
	{
		public BC_9_8_6_GetEventInformation_Chaining_Test( myTreeNode deviceTreeNode ) : base( deviceTreeNode )
		{
			// Marked as writing because objects are driven into alarm, which changes their
			// properties.
			isWriteDiagnostic = true;
			isDeveloperOnly = false;
			requiresIUTbeRouter = false;
            requiresDeviceObject = true;
			approximateDurationSeconds = 10;
		}

		protected override void Execute()
		{
			// Without GetEventInformation support the test returns at once and marks no result.
			if( ConfirmProtocolServiceSupported( SERVICES_SUPPORTED.SERVICE_SUPPORTED_GET_EVENT_INFORMATION )==false )
				return;

			ConfirmProtocolRevisionRead( true);

			Diagnostic.Log( "Establish if we have at least 3 alarmable Objects available for this test." );

			CandidateBuilder c = new CandidateBuilder( device );
			// objects that support alarm generating
			// comments are the spec's original wording
			c.AddAllObjectsOfType( OBJECT_TYPE.ANALOG_INPUT );  // Feedback being monitored for out of range
			c.AddAllObjectsOfType( OBJECT_TYPE.BINARY_INPUT ); //Feedback being monitored for off-normal
			c.AddAllObjectsOfType( OBJECT_TYPE.ANALOG_VALUE ); //Feedback being monitored for out of range
			c.AddAllObjectsOfType( OBJECT_TYPE.BINARY_VALUE ); //Feedback being monitored for off-normal
			c.AddAllObjectsOfType( OBJECT_TYPE.ANALOG_OUTPUT ); //Feedback being monitored for out of range
			Reports.MessageTodo( "m2217 - Binary Outputs do not have ALARM_VALUE property. Remember to test these some other way.", ReleaseTarget.LeadBuild );

            // At least three candidates are needed because the first query must return three or
            // more event summaries.
            if( c.candidateObjectIDlist.Count < 3 )
			{
				MarkDiagnosticSkippingTest( $"tpde01566 - There are not enough objects to run this test. We need at least 3, and only {c.candidateObjectIDlist.Count} found" );
				return;
			}

			Diagnostic.LogStepInOnce( $"Found {c.candidateObjectIDlist.Count} objects. Continuing" );

			int foundObjectsInAlarm = 0;

			Diagnostic.LogStepIn();
			foreach( BACnetObject obj in c. bacnetObjectList )
			{
				bool result = obj.MacroSetInAlarm( false );
				CheckShutdownRequested();

				if( result == true )
				{
					// An object counts only if it also shows an unacknowledged event, since that
					// event is what GetEventInformation should list.
					if( obj.MacroHasUnackedEvent() )
					{
						Diagnostic.LogFormatted( "{0} successfully placed in alarm", obj );
						foundObjectsInAlarm++;
					}
					else
					{
						Diagnostic.Log( $"Setting {obj} into alarm did not create an event (was it already in alarm?), trying for another" );
					}
				}
				else
					{ Diagnostic.Log( $"{obj} could not be placed in alarm, trying for another" ); }

				// The loop stops once three events exist, and later candidates are not put into
				// alarm.
				if( foundObjectsInAlarm == 3 )
                    break;
			}

			Diagnostic.LogStepOut();

			// send a GetEventInformation with no restraints, and check something comes back
			RespType resp1 = device.GetEventInformation(null, MAX_APDU.MAX_APDU1476);

			Diagnostic.Log( "GetEventInformation returns: " + resp1 );

			APDUComplexAckGetEventInformation ack1 = resp1.GetBACnetAPDU() as APDUComplexAckGetEventInformation;

			// Fewer than three summaries means some of the alarmed objects are missing from the
			// unrestricted response.
			if( ack1.eventSummaries.Count<3 )
			{
				MarkDiagnosticFailed( "tpde01567 - Incorrect number of Events in the response" );
				return;
			}

			string str1 = resp1.ToString();

			Diagnostic.Log( "Now read only the first Object (by limiting Maximum APDU accepted)" );

			// A 128-octet limit is expected to leave room for exactly one summary, which forces
			// the device to cut its list short.
			resp1 = device.GetEventInformation(null, MAX_APDU.MAX_APDU128);

			ack1 = resp1.GetBACnetAPDU() as APDUComplexAckGetEventInformation;

			if( ack1.eventSummaries.Count != 1 )
			{
				MarkDiagnosticFailed( "tpde01568 - Incorrect number of Events in the response - only expected 1" );
				return;
			}

			BACnetDatatypeObjectIdentifier lastObjectIdentifier = ack1.eventSummaries[0].objectId;

			Diagnostic.Log( $"Object ID returned is {lastObjectIdentifier}, we will now specify that in our next GetEventInformation as the 'Last Received Object Identifier'" );

			// The third query continues from that object, so a correct device lists only objects
			// after it, and seeing the same object again fails the test.
			resp1 = device.GetEventInformation( ack1.eventSummaries[0].objectId, MAX_APDU.MAX_APDU1024 );
			ack1 = resp1.GetBACnetAPDU() as APDUComplexAckGetEventInformation;

			foreach( BACnetPDUEventSummary summ in ack1.eventSummaries )
			{
				if( summ.objectId.Equals(lastObjectIdentifier )  )
				{
					MarkDiagnosticFailed( $"tpde01570 - The 'Last Received Object Identifier' {lastObjectIdentifier} has been found in the latest GetEventInformation response. Test fails" );
					MarkDiagnosticFailed( $"Response:{resp1}" );
					// Cleanup
					if( BACnetObject.restoreParametersAfterTest )
					{
						foreach( BACnetObject obj in c.bacnetObjectList )
								obj.RestoreProperties();
					}
					return;
				}
			}

			// When the flag is set, every object in the candidate list is restored, including
			// those that were never put into alarm.
			if( BACnetObject.restoreParametersAfterTest )
			{
				foreach( BACnetObject obj in c.bacnetObjectList )
						obj.RestoreProperties();
			}
			MarkDiagnosticSuccess();
			return;
		}
	}

}
