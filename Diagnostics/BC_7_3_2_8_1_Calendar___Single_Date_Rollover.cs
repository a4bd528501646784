/*
 * Checks that a Calendar whose Date_List holds one date turns true as the device clock rolls over
 * midnight into that date. It needs Calendar support and a passed Time Synch local broadcast
 * diagnostic. It writes a date two days ahead, then sends an unconfirmed TimeSynchronization that
 * sets the device to 23:58 on the day before. It expects Present_Value false after one minute and
 * true three minutes later, once the clock is past midnight. It then syncs the device back to PC
 * time. A finally block restores the device and calendar properties and resets the device clock on
 * every exit path.
 */
using System;
using GUILibrary;
using DiagnosticSupport;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;

namespace Diagnostics
{
    public class BC_7_3_2_8_1_Calendar_ǂ_Single_Date_Rollover : DiagnosticNew
    {
        public BC_7_3_2_8_1_Calendar_ǂ_Single_Date_Rollover(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            requiresDeviceObject = true;
            // Four minutes covers the one-minute wait plus the three-minute wait.
            approximateDurationSeconds = 4 * 60;
        }
        protected override void Execute()
        {
            if (!ConfirmObjectTypesSupported(OBJECT_TYPE.OBJECT_CALENDAR, true))
                return;

            Diagnostic.Log("Checking our dependency on BC 9.30.1.1");
            // The clock is set with a TimeSynchronization request, so that diagnostic must have
            // passed first; a true result ends the test.
            if (DependencyCheckFails("tpde01197", typeof(BC_9_30_1_1_Time_Synch_ǂ_Local_Broadcast)))
                return;

            Diagnostic.Log(string.Format("Finding a calendar object to use for this test."));
            CandidateBuilder candidates = new CandidateBuilder(device);

            BACnetObject obj = candidates.FindFirstSuitableObject(OBJECT_TYPE.OBJECT_CALENDAR, true, false);

            if (obj == null)
            {
                MarkDiagnosticSkippingTest("tpde01198 - Could not find a Calendar Object to test with. Skipping test");
                return;
            }

            try
            {
                // test_date is two days ahead and `today` is one day ahead, so the device clock
                // set late on `today` crosses midnight into test_date.
                var test_date = new BACnetDate(DateTime.Now.AddDays(2));
                var today = new BACnetDate(DateTime.Now.AddDays(1));
                var datelist = new BACnetPropertyDateList();
                datelist.SetValue(new BACnetCalendarEntryDate(test_date));

                Diagnostic.Log(string.Format("Writing a test date [{0}] into the Calendar Object {1}", test_date, obj));
                // A failed write skips the test rather than failing it.
                if (!obj.PushProperty(datelist))
                {
                    MarkDiagnosticSkippingTest(string.Format("tpde01199 - Could not set Datelist [{0}], cannot complete this test. Skipping test.", datelist));
                    return;
                }
                var time_minute_diff = 1;
                Diagnostic.Log(string.Format("Assuming Schedules Get Evaluated within {0} minute", time_minute_diff));
                // With time_minute_diff = 1 the time is 23:(60 - 1 - 1) = 23:58:00.00 on `today`.
                var tsr = new BACnetLibrary.APDUUnconfirmedServiceRequestTimeSynch
                {
                    time = new BACnetTime(23, 60 - time_minute_diff - 1, 0, 0),
                    date = today
                };

                var restore_time = new BACnetTime(23, 59 - time_minute_diff, 59, 0);
                Diagnostic.Log(string.Format("1. Setting Device [{0}] time to [{1}]", today, tsr.time, device));
                {
                    // The request is unconfirmed and no reply is checked; the effect is judged
                    // only by the Present_Value reads.
                    var bop = new BACnetLibrary.BACnetOutPacket(device.bacnetRoute, tsr);
                    bop.EncodeAndSendPacket();
                }

                Diagnostic.Log(string.Format("2. Waiting {0} minute", time_minute_diff));
                Delay((uint)(time_minute_diff * 1000 * 60));

                Diagnostic.Log(string.Format("3. VERIFY Present_Value = FALSE"));
                // After one minute the device is at about 23:59, still on the day before
                // test_date, so the calendar must not match yet.
                if (obj.ReadPresentValue().ToBool())
                {
                    MarkDiagnosticFailed(string.Format("tpde01201 - Present value is not false. Test fails."));
                    return;
                }

                Diagnostic.Log(string.Format("4. Waiting {0} minutes", time_minute_diff + 2));
                // Three more minutes take the device to about 00:02 on test_date, which is in the
                // Date_List.
                Delay((time_minute_diff + 2) * 1000 * 60);

                Diagnostic.Log(string.Format("5. VERIFY Present_Value = TRUE"));
                if (!obj.ReadPresentValue().ToBool())
                {
                    MarkDiagnosticFailed(string.Format("tpde01202 - Present value is not TRUE. Test fails."));
                    return;
                }

                // Resynchronizes the device to the PC's current date and time on the success path;
                // the finally block also calls SetTimeLocal.
                tsr = new BACnetLibrary.APDUUnconfirmedServiceRequestTimeSynch
                {
                    time = new BACnetTime(DateTime.Now),
                    date = new BACnetDate(DateTime.Now)
                };

                restore_time = new BACnetTime(23, (int)(59 - time_minute_diff), 59, 0);
                Diagnostic.Log(string.Format("Restoring Device [{0}] to date [{1}], time [{2}]", device, tsr.date, tsr.time));
                {
                    var bop = new BACnetLibrary.BACnetOutPacket(device.bacnetRoute, tsr);
                    bop.EncodeAndSendPacket();
                }

                MarkDiagnosticSuccess();
            }
            finally
            {
                // Runs on every exit, including early returns after failures, so the Date_List and
                // the device clock do not stay changed.
                device.bacnetDeviceObject.RestoreProperties();
                obj.RestoreProperties();

                device.SetTimeLocal(DateTime.Now);
            }

        }
    }
}
