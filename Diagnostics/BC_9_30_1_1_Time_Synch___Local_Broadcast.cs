/*
 * Sends an unconfirmed Time Synchronization request carrying a fixed date and time, waits, then
 * reads Local Date and Local Time back from the device and fails if they differ from what was
 * sent. ExecuteHelper does the work, and Execute supplies the test values and asks for the device
 * clock to be reset afterwards. The helper reads Local Date, Local Time, UTC Offset and Daylight
 * Savings Status before sending, then compares the values read back afterwards. It passes the date
 * only on an exact match, and passes the time within a tolerance after advancing it by the seconds
 * that have elapsed.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using GUILibrary;
using BACnetLibrary;
using Reporters;
using DiagnosticSupport;

namespace Diagnostics
{
    public class BC_9_30_1_1_Time_Synch_ǂ_Local_Broadcast : DiagnosticNew
    {
        public BC_9_30_1_1_Time_Synch_ǂ_Local_Broadcast(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            Reports.MessageTodo("m0992 - Review this in 9 months (after my release of the Schedule code)", ReleaseTarget.PUBLIC);
            approximateDurationSeconds = 9;
        }
        /// <summary>
        /// A mismatch is reported by throwing ExceptionDiagFail out of this method, so
        /// MarkDiagnosticSuccess at the end is reached only when both comparisons pass; lacking the
        /// service ends the run as ignored before anything is read or sent.
        /// </summary>
        protected void ExecuteHelper(BACnetTime testTime, BACnetDate testDate, bool resetOriginal)
        {
            if (!device.ConfirmProtocolServiceSupported(APDUUnconfirmedService.UNCONFIRMED_SERVICE.UNCONFIRMED_TIME_SYNCHRONIZATION))
            {
                MarkDiagnosticIgnore("Device does not support Time Synchronization Service. Ignoring.");
                return;
            }

            List<BACnetProperty> cleanupProperties = new List<BACnetProperty>();
            try
            {
                // Step 1. Store the current value of LOCAL_DATE
                Diagnostic.Log("1. Read Local Date");
                BACnetProperty origLocalDate = device.ReadProperty(PROPERTY_ID.PROP_LOCAL_DATE, false);

                // Step 3. Store the current value of LOCAL_TIME
                Diagnostic.Log("3. Read Local Time");
                BACnetProperty origLocalTime = device.ReadProperty(PROPERTY_ID.PROP_LOCAL_TIME, false);

                // Step 5. Store the current value of UTC_OFFSET
                Diagnostic.Log("5. Read UTC Offset");
                BACnetProperty origLocalOffset = device.ReadProperty(PROPERTY_ID.PROP_UTC_OFFSET, false);

                // Step 7. Store the current value of DAYLIGHT_SAVINGS
                Diagnostic.Log("7. Read Daylight Savings Status");
                BACnetProperty origDaylightSavings = device.ReadProperty(PROPERTY_ID.PROP_DAYLIGHT_SAVINGS_STATUS, false);


                // Step 9. Send DATE and TIME
                APDUUnconfirmedServiceRequestTimeSynch timeSynchReq = new APDUUnconfirmedServiceRequestTimeSynch();
                timeSynchReq.time = testTime;
                timeSynchReq.date = testDate;

                Diagnostic.Log("9. Setting device Date and Time to: " + timeSynchReq.time + "  " + timeSynchReq.date);

                BACnetOutPacket outPacket = new BACnetOutPacket(device.bacnetRoute, timeSynchReq);
                // Timing starts just before the send, so the elapsed time covers the send, the
                // 5000 ms delay and the date read-back.
                Stopwatch sw = Stopwatch.StartNew();
                outPacket.EncodeAndSendPacket(false);

                // Delay Some Time
                Delay(5000);

                // Step 10. Store the current value of LOCAL_DATE - read the property again.
                Diagnostic.Log("10. Read new Local Date and make sure it was updated as expected");
                BACnetProperty newLocalDate = device.ReadProperty(PROPERTY_ID.PROP_LOCAL_DATE, false);

                // Only whole seconds count, because the integer division truncates: for example,
                // 5400 ms elapsed gives 5 seconds.
                testTime.AddSeconds((int)(sw.ElapsedMilliseconds / 1000));

                // Step 12. Store the current value of LOCAL_TIME - read the property again.
                Diagnostic.Log("12. Read new Local Time and make sure it was updated as expected");
                BACnetPropertyLocalTime newLocalTime = device.ReadProperty(PROPERTY_ID.PROP_LOCAL_TIME, false) as BACnetPropertyLocalTime;

                // The date has no tolerance, so it must equal the sent date exactly.
                if (!newLocalDate.Equals(testDate))
                {
                    throw new ExceptionDiagFail(String.Format("IUT date [{0}] did not match expected date [{1}]",
                        newLocalDate, testDate));
                }
                // The second argument, 10, is a tolerance, so a time close to the expected value
                // still passes.
                if (!newLocalTime.Equals(testTime, 10))
                {
                    throw new ExceptionDiagFail(String.Format("IUT time [{0}] did not match expected time [{1}]",
                        newLocalTime, testTime));
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // This runs whether or not a comparison threw, so cleanup and the clock restore
                // happen on failure as well.
                CleanupAndExit(cleanupProperties);
                if (resetOriginal)
                {
                    Diagnostic.Log("Restoring current time to " + System.DateTime.Now);
                    // The clock is set from the host's current time, not from the original values
                    // read in steps 1 to 7.
                    device.SetTimeLocal(System.DateTime.Now);
                }
            }
            MarkDiagnosticSuccess();
        }
        protected override void Execute()
        {
            // The final true asks ExecuteHelper to reset the device clock to host time once the
            // check finishes.
            BACnetTime timeGood = new BACnetTime(1, 2, 3, 4);
            BACnetDate dateGood = new BACnetDate(2001, 2, 23);
            ExecuteHelper(timeGood, dateGood, true);
        }
    }
}
