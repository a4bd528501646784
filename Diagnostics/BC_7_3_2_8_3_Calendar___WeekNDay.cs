/*
 * Checks that a Calendar object's Present_Value follows a WeekNDay entry in its Date_List by
 * stepping the device clock across chosen dates. Execute requires Calendar support and a passing
 * time-synchronization diagnostic, then picks the first suitable Calendar object. It writes a
 * Date_List holding one entry that matches Saturdays in the last seven days of November. The clock
 * then alternates between a matching date and dates outside the entry, with a wait and a
 * Present_Value read after each move: matching dates must read TRUE and the others FALSE. The
 * first wrong reading marks the test failed, and the finally block restores the properties and the
 * clock.
 */
using System;

namespace Diagnostics
{
	 public class BC_7_3_2_8_3_Calendar_ǂ_WeekNDay : DiagnosticSupport.DiagnosticNew
    {
        /// <summary>
        /// Sets base-class flags for a diagnostic that writes to the device and needs its device
        /// object, with a run time estimate of 240 seconds.
        /// </summary>
        public BC_7_3_2_8_3_Calendar_ǂ_WeekNDay(GUILibrary.myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = true;
            this.requiresDeviceObject = true;
            approximateDurationSeconds = 240;
        }

        protected override void Execute()
        {
            if (!ConfirmObjectTypesSupported(BACnetLibrary.BACnetEnums.OBJECT_TYPE.OBJECT_CALENDAR)) return;
            // Every step sets the device clock, so the test returns when the dependency check on
            // the local-broadcast time synchronization diagnostic fails.
            Diagnostic.Log("Checking our dependency on BC 9.30.1.1"); if (DependencyCheckFails("tpde01208", typeof( Diagnostics.BC_9_30_1_1_Time_Synch_ǂ_Local_Broadcast), null)) return;

            Diagnostic.Log("Finding a calendar object to use for this test.");

            DiagnosticSupport.CandidateBuilder cb = new DiagnosticSupport.CandidateBuilder(device);
            BACnetLibrary.BACnetObject candidateObject = cb.FindFirstSuitableObject(BACnetLibrary.BACnetEnums.OBJECT_TYPE.OBJECT_CALENDAR);

            if (candidateObject == null)
            {

                // This skip returns before the try block, so the finally block never sees a null
                // candidate.
                MarkDiagnosticSkippingTest("tpde01209 - Could not find a Calendar Object to test with. Skipping test");
                return;
            }


            // The same assumed evaluation delay is used after every clock change below.
            int dwellTime = 10;
            Diagnostic.Log(String.Format("Assuming Calendars get evaluated within {0} seconds (evaluation dwell time)", dwellTime));

            try
            {
                Diagnostic.Log(String.Format("Setup: Setting WeekNDay to be 11th month, last 7 days, Saturday"));

                // Note that although these are 1-originded, the constructor converts to 0-originded for the Enums
                BACnetLibrary.BACnetWeekNDay profileHours = new BACnetLibrary.BACnetWeekNDay(BACnetLibrary.BACnetDate.Month.y2016_Nov, BACnetLibrary.BACnetWeekNDay.WeekOfMonth.last_7_days, BACnetLibrary.BACnetEnums.DAYS_OF_WEEK.SATURDAY); // Matching 11th month, last 7 days, Saturday
                // The Date_List is built with exactly one entry, the WeekNDay, so any TRUE reading
                // can only come from that entry.
                BACnetLibrary.BACnetPropertyDateList BACnet_Date_List = new BACnetLibrary.BACnetPropertyDateList();
                BACnet_Date_List.SetValue(new BACnetLibrary.BACnetCalendarEntryWeekNDay(profileHours));

                Diagnostic.Log(String.Format("Writing a test WeekNDay [{0}] into the Calendar Object {1}", profileHours, candidateObject));

                // A failed write is treated as a skip rather than a failure. Because the return is
                // inside the try block, the finally block still restores the properties and the
                // clock.
                if (!candidateObject.PushProperty(BACnet_Date_List))
                {
                    MarkDiagnosticSkippingTest(String.Format("tpde01210 - Could not set Datelist [{0}], cannot complete this test. Skipping test.", BACnet_Date_List));
                    return;
                }

                // November has 30 days, so its last seven days are the 24th to the 30th. The 26th
                // falls in that range and is a Saturday, so every field of the entry matches.
                DateTime matchingTime = new DateTime(2016, 11, 26); // This matches the profile date - sets all bits in mask
                Diagnostic.Log(String.Format("1. Set IUT local time to test time T1 {0} that matches WNDay mask", matchingTime));
                device.SetTimeLocal(matchingTime);

                Diagnostic.Log(String.Format("2. Waiting for evaluation dwell time {0}", dwellTime));
                // dwellTime is in seconds, so it is scaled by 1000 before the Delay call (10
                // becomes 10000).
                Delay(dwellTime * 1000);

                Diagnostic.Log(String.Format("3. VERIFY Present_Value = TRUE"));
                if (candidateObject.ReadPresentValue().ToBool() == false)
                {
                    MarkDiagnosticFailed(String.Format("tpde01211 - Present Value is not TRUE. Test fails."));
                    return;
                }


                // T2 falls in October, so the entry's month field cannot match and the calendar
                // must read FALSE.
                DateTime monthCheckingDateTime = new DateTime(2016, 10, 25); // Some random time that only checks the month part
                Diagnostic.Log(String.Format("1. Set IUT local time to test time T2 {0} that matches WNDay mask except for the month", monthCheckingDateTime));
                device.SetTimeLocal(monthCheckingDateTime);

                Diagnostic.Log(String.Format("5. Waiting for evaluation dwell time {0}", dwellTime));
                Delay(dwellTime * 1000);

                Diagnostic.Log(String.Format("6. VERIFY Present_Value = FALSE"));
                if (candidateObject.ReadPresentValue().ToBool() == true)
                {
                    MarkDiagnosticFailed(String.Format("tpde01212 - Present Value is not FALSE. Test fails."));
                    return;
                }

                // Going back to T1 between the non-matching dates brings the reading back to TRUE.
                // Each FALSE check therefore follows a real change from TRUE.
                Diagnostic.Log(String.Format("7. Set IUT local time to test time T1 {0} that matches WNDay mask", matchingTime));
                device.SetTimeLocal(matchingTime);

                Diagnostic.Log(String.Format("8. Waiting for evaluation dwell time {0}", dwellTime));
                Delay(dwellTime * 1000);

                Diagnostic.Log(String.Format("9. VERIFY Present_Value = TRUE"));
                if (candidateObject.ReadPresentValue().ToBool() == false)
                {
                    MarkDiagnosticFailed(String.Format("tpde01213 - Present Value is not TRUE. Test fails."));
                    return;
                }


                // T3 is October 29th, a Saturday within October's last seven days (25th to 31st).
                // The week and day-of-week fields match, so only the month differs.
                DateTime dayOfWeekCheckingDateTime = new DateTime(2016, 10, 29); // Some random time that only checks the day of week part
                Diagnostic.Log(String.Format("7. Set IUT local time to test time T3 {0} that matches WNDay mask except for month", dayOfWeekCheckingDateTime));
                device.SetTimeLocal(dayOfWeekCheckingDateTime);


                Diagnostic.Log(String.Format("11. Waiting for evaluation dwell time {0}", dwellTime));
                Delay(dwellTime * 1000);

                Diagnostic.Log(String.Format("6. VERIFY Present_Value = FALSE"));
                if (candidateObject.ReadPresentValue().ToBool() == true)
                {
                    MarkDiagnosticFailed(String.Format("tpde01214 - Present Value is not FALSE. Test fails."));
                    return;
                }

                // This last return to T1 makes sure the FALSE at T3 was not left over from an
                // earlier state.
                Diagnostic.Log(String.Format("13. Set IUT local time to test time T1 {0} that matches WNDay mask", matchingTime));
                device.SetTimeLocal(matchingTime);
                Diagnostic.Log(String.Format("14. Waiting for evaluation dwell time {0}", dwellTime));
                Delay(dwellTime * 1000);

                Diagnostic.Log(String.Format("15. VERIFY Present_Value = TRUE"));
                if (candidateObject.ReadPresentValue().ToBool() == false)
                {
                    MarkDiagnosticFailed(String.Format("tpde01215 - Present Value is not TRUE. Test fails."));
                    return;
                }

                // T4 is the 29th of November, which is within the 24th to 30th. In that year it
                // falls on a Sunday, so among the entry's fields only the day of week differs.
                DateTime dayOfMonthCheckingDateTime = new DateTime(2015, 11, 29); // Some random time that only checks the day of week part
                Diagnostic.Log(String.Format("16. Set IUT local time to test time T4 {0} that matches WNDay mask except for day of week", dayOfMonthCheckingDateTime));
                device.SetTimeLocal(dayOfMonthCheckingDateTime);

                Diagnostic.Log(String.Format("17. Waiting for evaluation dwell time {0}", dwellTime));
                Delay(dwellTime * 1000);

                Diagnostic.Log(String.Format("18. VERIFY Present_Value = FALSE"));
                if (candidateObject.ReadPresentValue().ToBool() == true)
                {
                    MarkDiagnosticFailed(String.Format("tpde01216 - Present Value is not FALSE. Test fails."));
                    return;
                }

                // Success is reached only after all six readings have matched their expected TRUE
                // or FALSE values.
                MarkDiagnosticSuccess();
            }
            finally
            {
                // This runs on every exit from the try block, including the skip and failure
                // returns. It restores the device and calendar properties and sets the device
                // clock back to the host's current time.
                device.bacnetDeviceObject.RestoreProperties();
                candidateObject.RestoreProperties();
                device.SetTimeLocal(DateTime.Now);
            }
        }

    }
}
