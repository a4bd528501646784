/*
 * Checks that a Calendar holding one date range is false outside the range and true inside it. It
 * needs Calendar support and a passed Time Synch local broadcast diagnostic. It writes a range
 * from two days ahead to three days ahead and reads Present_Value while the device keeps its own
 * clock, expecting false. It then sets the device clock to one hour past the range start with
 * SetTimeLocal, waits, and expects true. A finally block restores the device and calendar
 * properties and resets the device clock to PC time, whatever the outcome.
 */
using System;
using GUILibrary;
using DiagnosticSupport;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;

namespace Diagnostics
{
    public class BC_7_3_2_8_2_Calendar_ǂ_Date_Range : DiagnosticNew
    {
        public BC_7_3_2_8_2_Calendar_ǂ_Date_Range(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            requiresDeviceObject = true;
            // The test itself waits only two 10-second dwells; the rest is margin set in this
            // estimate.
            approximateDurationSeconds = 4 * 60;
        }
        protected override void Execute()
        {
            if (!ConfirmObjectTypesSupported(OBJECT_TYPE.OBJECT_CALENDAR, true))
                return;

            Diagnostic.Log("Checking our dependency on BC 9.30.1.1");
            // The device clock is changed later, which relies on that diagnostic having passed; a
            // true result ends the test.
            if (DependencyCheckFails("tpde01203", typeof(BC_9_30_1_1_Time_Synch_ǂ_Local_Broadcast)))
                return;

            Diagnostic.Log(string.Format("Finding a calendar object to use for this test."));
            CandidateBuilder candidates = new CandidateBuilder(device);

            BACnetObject obj = candidates.FindFirstSuitableObject(OBJECT_TYPE.OBJECT_CALENDAR, true, false);

            if (obj == null)
            {
                MarkDiagnosticSkippingTest("tpde01204 - Could not find a Calendar Object to test with. Skipping test");
                return;
            }

            try
            {
                // base_time is now plus two days. The range starts on its date, and step 4 moves
                // the device to base_time plus one hour, inside the range.
                var base_time = DateTime.Now.AddDays(2);
                var today = new BACnetDate(base_time);
                Diagnostic.Log("Establish our test day 2 days in the future: " + today);

                // The range runs from base_time's date to the following day.
                var date_range = new BACnetDatatypeDateRange(base_time, base_time.AddDays(1));
                var datelist = new BACnetPropertyDateList();
                datelist.SetValue(new BACnetCalendarEntryDateRange(date_range));

                Diagnostic.Log(string.Format("Writing a test Date Range [{0}] into the Calendar Object {1}", date_range, obj));
                // A failed write skips the test rather than failing it.
                if (!obj.PushProperty(datelist))
                {
                    MarkDiagnosticSkippingTest(string.Format("tpde01205 - Could not set Datelist [{0}], cannot complete this test. Skipping test.", datelist));
                    return;
                }
                var first_assumed_evaluation_seconds = 10;

                Diagnostic.Log(string.Format("Assuming Calendars get evaluated within {0} seconds", first_assumed_evaluation_seconds));

                // No time change is sent at this step. The device's own clock, which should be
                // near now, is two days before the range start.
                Diagnostic.Log(string.Format("1. (TRANSMIT TimeSynchronization-Request - time IS outside date range. No action required"));

                Diagnostic.Log(string.Format("2. Waiting evaluation dwell time {0} seconds", first_assumed_evaluation_seconds));
                Delay(first_assumed_evaluation_seconds * 1000);

                Diagnostic.Log(string.Format("3. VERIFY Present_Value = FALSE"));
                if (obj.ReadPresentValue().ToBool())
                {
                    MarkDiagnosticFailed(string.Format("tpde01206 - Present value is not false. Test fails."));
                    return;
                }
                Diagnostic.Log(string.Format("4. Set time to {0} within date range of [{1}]", base_time.AddHours(1), date_range));
                // Moves the clock into the range through SetTimeLocal rather than a hand-built
                // TimeSynchronization packet.
                device.SetTimeLocal(base_time.AddHours(1));

                Diagnostic.Log(string.Format("5. Waiting evaluation dwell time {0} seconds", first_assumed_evaluation_seconds));
                Delay(first_assumed_evaluation_seconds * 1000);

                Diagnostic.Log(string.Format("6. VERIFY Present_Value = TRUE"));
                if (!obj.ReadPresentValue().ToBool())
                {
                    MarkDiagnosticFailed(string.Format("tpde01207 - Present value is not true. Test fails."));
                    return;
                }

                Diagnostic.Log(string.Format("Restoring device time to now"));
                // The finally block calls SetTimeLocal again, so early failure returns also
                // restore the clock.
                device.SetTimeLocal(DateTime.Now);

                MarkDiagnosticSuccess();
            }
            finally
            {
                device.bacnetDeviceObject.RestoreProperties();
                obj.RestoreProperties();

                device.SetTimeLocal(DateTime.Now);
            }

        }
    }
}
