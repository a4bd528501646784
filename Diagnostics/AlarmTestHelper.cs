using System;
using BaseLibrary;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;
using Reporters;
using static Reporters.Reports;
using DiagnosticSupport;

namespace Diagnostics
{
    // This is a set of objects to assist with injecting different objecttypes into tests which use ondifferent
    // assumptions about the object type 

    internal abstract class AlarmTestHelper
    {
        internal BACnetObject testObject;
        internal Diagnostic diag;
        internal bool confirmed;
        internal NOTIFY_TYPE notifyType;

        internal BO_NotificationClass nc;         // We will string this together, making sure the following are true
        //      We are targeting a specific Notification Object
        //      That destination has been pointed to a valid (virtual) recipient
        //      That recipient has a receive process which will Confirm
        // If all that goes with us then we can proceed with THIS testObject (just a pointer, like diag)
        // to check outgoing messages, responses etc.

        internal static AlarmTestHelper Factory(DiagnosticNew diag, BACnetObject testObject, bool confirmed, NOTIFY_TYPE notifyType )
        {
            AlarmTestHelper r;
            // Binary objects get the alarm-value helper; every other object type gets the analog
            // helper, which drives the alarm through the high limit. PlaceInAlarm and
            // MacroSetupForAlarmTest then run the version chosen here.
            if ( testObject.isBinary)
                r = new AlarmTestHelperBin();
            else
                r = new AlarmTestHelperAna();

            r.testObject = testObject;
            r.diag = diag;
            r.confirmed = confirmed;
            r.notifyType = notifyType;


            // Read its original Property Values so we can write them back later
            Reports.MessageLog( "Read original Property Values so we can restore them later", true);
            // All shelving is done before anything is written, so notify type and notification
            // class are saved with the values they had before the test.
            testObject.ShelveProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE);
            testObject.ShelveProperty(PROPERTY_ID.PROP_PRESENT_VALUE);
            testObject.ShelveProperty(PROPERTY_ID.PROP_NOTIFICATION_CLASS);
            testObject.ShelveProperty(PROPERTY_ID.PROP_NOTIFY_TYPE);
            testObject.ShelveProperty(PROPERTY_ID.PROP_EVENT_DETECTION_ENABLE);
            testObject.ShelveProperty(PROPERTY_ID.PROP_ACK_REQUIRED);
            testObject.ShelveProperty(PROPERTY_ID.PROP_RECIPIENT_LIST);
            testObject.ShelveProperty(PROPERTY_ID.PROP_EVENT_ENABLE);

            Reports.MessageLog( "Checking if this object is in Fault", true);
            BACnetPropertyStatusFlags sf = testObject.ReadProperty( PROPERTY_ID.PROP_STATUS_FLAGS) as BACnetPropertyStatusFlags;

            // Each skip path marks the diagnostic as skipped and returns null, so callers must
            // check for null before using the helper.
            if ( sf.Value.fault)
            {
                diag.MarkDiagnosticSkippingTest( string.Format("tpde01179 - {0} is in Fault. Cannot continue.", testObject));
                return null;
            }

            // Write Notification Type
            RespType resp = testObject.WritePropertyResp(PROPERTY_ID.PROP_NOTIFY_TYPE, 
                    new BACnetDatatypeEnumerated( (uint) notifyType));
            // Only an error response stops the setup; any other response type carries on.
            if ( resp is RespTypeError)         
            {
                diag.MarkDiagnosticSkippingTest(string.Format(
                    Diagnostic.cm_WriteErrorResponse( "tpde01687", "Could not write. Skipping test.",
                        testObject, PROPERTY_ID.PROP_NOTIFY_TYPE, notifyType, resp, null)));
                return null;
            }

            Diagnostic.Log( "Find suitable Notification Class to test with");

            r.nc = BACnetObject.Factory( diag.device, diag.FindSuitableObjectIDtoTest( OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS)) as BO_NotificationClass;


            Diagnostic.Log( string.Format( "Confirm that our intended Notification Class {0} exists..", r.nc));
            // Make sure NC actually exists, before we go pointing itstid to an invalid thingy
            BACnetProperty test = r.nc.ReadProperty(PROPERTY_ID.PROP_RECIPIENT_LIST, -1, true);
            // The recipient list is read before the test object is pointed at this Notification
            // Class. A null result skips the test, so the object is never linked to a class that
            // cannot be read.
            if ( test == null)       
            {
                diag.MarkDiagnosticSkippingTest(string.Format("tpde01582 - Could not read {0}. Skipping test.",
                    Diagnostic.cm_ObjectPropertyPair( r.nc, PROPERTY_ID.PROP_RECIPIENT_LIST, -1)));
                return null;
            }

            // Change NC to use us
            BACnetPropertyNotificationClass newNC = new BACnetPropertyNotificationClass(testObject, 1);
            Diagnostic.Log(Diagnostic.cm_WriteTextObjectPropertyValue( "Writing NC setting",  newNC));

            testObject.WriteProperty(newNC);
            diag.ConfirmOutOfService( testObject, true);

            return r;
          
        }

        internal virtual void PlaceInAlarm()
        {
            throw new ExceptionNeedsAnOverrideMethod( "m1921", System.Reflection.MethodInfo.GetCurrentMethod(), this);
        }

        internal virtual bool MacroSetupForAlarmTest( out string errMsg)
        {
            throw new ExceptionNeedsAnOverrideMethod( "m1920", System.Reflection.MethodInfo.GetCurrentMethod(), this);
        }

        public bool ClearAllAlarms( out string errMsg)
        {
            BACnetProperty eventEnable = new BACnetPropertyEventEnable( testObject, false, false, false);
            Diagnostic.Log( "Making sure that Object won't trigger alarms while we set things up, writing " + Diagnostic.cm_ObjectPropertyValueWrite( eventEnable));
            // Events are turned off before the alarms are cleared, so nothing new is raised while
            // the class and recipients are being set up.
            testObject.WriteProperty(eventEnable);
            return testObject.MacroClearAlarm( out errMsg);
        }

        internal void SetupDestinations( uint count)
        {
            BACnetDatatypeObjectIdentifier testNode = diag.device.bacnetManager.EstablishFirstUniqueTestNode();
            Diagnostic.Log( string.Format( "Set up Notification Class {0} 3 recipients, all addressed to this BTC {1}", nc, testNode));

            BACnetPropertyRecipientList recipients = new BACnetPropertyRecipientList();
            for ( int i = 0; i < count; i++)
            {
                // Every destination has the same address and confirmation mode but its own process
                // identifier, starting at 88. With a count of 3, the identifiers are 88, 89 and
                // 90.
                recipients.values.Add( new BACnetDestination( new BACnetRecipient(testNode), (uint)(88 + i), confirmed));
            }

            nc.WriteProperty(recipients);
            // The three priorities are distinct, so the priority of a received notification shows
            // which transition sent it.
            nc.WriteProperty( new BACnetPropertyPriority( 12, 34, 56));
            nc.WriteProperty( new BACnetPropertyACKrequired( true, false, false));
            // The object is linked to the Notification Class last, after its recipients,
            // priorities and ack settings are in place.
            testObject.WriteProperty( PROPERTY_ID.PROP_NOTIFICATION_CLASS, nc.propObjectID.objectID.objectInstance);
        }
    }

    internal class AlarmTestHelperBin : AlarmTestHelper
    {
        internal BACnetPropertyAlarmValue alarmValue;
        internal override void PlaceInAlarm()
        {
           
          Diagnostic.Log("Placing in Alarm by writing a " + Diagnostic.cm_ObjectPropertyValue( testObject, PROPERTY_ID.PROP_PRESENT_VALUE, alarmValue));
          // alarmValue is filled by MacroSetupForAlarmTest, so that method must run first.
          testObject.WritePresentValue(alarmValue.GetBACnetApplicationData(), 1);
        }
        // This test wants us to put this binary into alarm (if not already).
        // To do this we need
        // Enable Events (min for change of state apparently)
        // Find out what the alarm value is.
        internal override bool MacroSetupForAlarmTest(out string errMsg)
        {
            testObject.ShelveProperty(PROPERTY_ID.PROP_LIMIT_ENABLE);

            if ( !testObject.WriteProperty( new BACnetPropertyEventEnable( true, false, false)))
            {
                errMsg = "tpde01688 - Failed to set up alarm";
                return false;
            }

            Diagnostic.Log( "Establishing what is an alarm condition");
            // We need to compare the present value to the Alarm value
            alarmValue = testObject.ReadProperty(PROPERTY_ID.PROP_ALARM_VALUE) as BACnetPropertyAlarmValue;
            errMsg = null;
            return true;
        }

    }

    internal class AlarmTestHelperAna : AlarmTestHelper
    {
        public BACnetDatatype hiLimit, lowLimit, deadband, valueUsedForTest;


        internal override void PlaceInAlarm()
        {
            // This goes one unit above the high limit. For example, a hiLimit of 80.0 writes 81.0.
            // hiLimit is only set by MacroSetupForAlarmTest.
            valueUsedForTest = hiLimit + 1.0;
            Diagnostic.Log("Placing in Alarm by writing " + Diagnostic.cm_ObjectPropertyValue( testObject, PROPERTY_ID.PROP_PRESENT_VALUE, valueUsedForTest));

            testObject.WritePresentValue(valueUsedForTest, 1);
        }

        [Obsolete( "Avoid this function, unwrap the object.Macro()")]
        internal override bool MacroSetupForAlarmTest(out string errMsg)
        {
            return testObject.MacroEstablishAlarmLimits( out  hiLimit, out lowLimit, out deadband, out errMsg);
        }
    }
}
