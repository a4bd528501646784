/*
 * Checks that a device's Schedule object sets Present_Value from its Weekly_Schedule in relation
 * to its Effective_Period. It does this by moving the device clock instead of waiting for real
 * time to pass. Execute first confirms that Schedule objects and UTC time synchronization are
 * supported, then picks the first suitable Schedule object. It sets the clock before the period,
 * writes a period and a weekly schedule holding a new value V1, then moves the clock and reads
 * Present_Value after each dwell. A wrong reading marks the run failed, and the finally block
 * restores the touched properties and the clock however the try block exits.
 */
using System;

namespace Diagnostics
{
    /// <summary>
    /// BC_7_3_2_23_1_Schedule_ǂ_Effective___Period_Test: Verify that a schedule object writes the correct value to the PRESENT_VALUE property WITHIN the defined EFFECTIVE_PERIOD. Test the BC to initially be outside the effective period.
	/// </summary>

	public class BC_7_3_2_23_1_Schedule_ǂ_Effective___Period_Test : DiagnosticSupport.DiagnosticNew
    {
        /// <summary>
        /// Sets base-class flags for a diagnostic that writes to the device and needs its device
        /// object, with a run time estimate of 240 seconds.
        /// </summary>
        public BC_7_3_2_23_1_Schedule_ǂ_Effective___Period_Test(GUILibrary.myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = true;
            this.requiresDeviceObject = true;
            approximateDurationSeconds = 240;
        }


        protected override void Execute()
        {
            if (!ConfirmObjectTypesSupported(BACnetLibrary.BACnetEnums.OBJECT_TYPE.OBJECT_SCHEDULE)) return;

            Reporters.Reports.MessageTodo("m2046 - We can do this test by looking at the devices current time, and setting the window just after that, and simply waiting", Reporters.ReleaseTarget.PROTO64);
            // Every later step depends on setting the device clock, so the test returns early when
            // the UTC time synchronization check fails.
            if (!ConfirmProtocolServiceSupported(BACnetLibrary.BACnetEnums.SERVICES_SUPPORTED.utcTimeSynchronization, true, false)) return;

            Diagnostic.Log("Checking our dependency on BC 9.30.1.1");

            Diagnostic.Log("Finding a Schedule Object to use for this test.");

            DiagnosticSupport.CandidateBuilder cb = new DiagnosticSupport.CandidateBuilder(device);
            BACnetLibrary.BACnetObject candidateObject = cb.FindFirstSuitableObject(BACnetLibrary.BACnetEnums.OBJECT_TYPE.OBJECT_SCHEDULE);

            // This skip returns before the try block, so the finally block never sees a null
            // candidate.
            if (candidateObject == null)
            {
                MarkDiagnosticSkippingTest("tpde01218 - Could not find a Schuedule Object to test with. Skipping test");
                return;
            }

            // The same assumed evaluation delay is used for every wait below.
            int dwellTime = 10;
            Diagnostic.Log(String.Format("Assuming Schedules get evaluated within {0} seconds (evaluation dwell time)", dwellTime));

            try
            {
                // The starting clock is eight days before the effective period begins, so the
                // schedule starts outside its period.
                DateTime initialDate = new DateTime(2016, 12, 4);
                Diagnostic.Log("Set Device time to " + initialDate.ToString());
                device.SetTimeLocal(initialDate);

                // The effective period covers one week, from the 12th to the 19th of the same
                // month as the starting clock.
                BACnetLibrary.BACnetPropertyEffectivePeriod bacnet_EffectivePeriod = new BACnetLibrary.BACnetPropertyEffectivePeriod(new DateTime(2016, 12, 12), new DateTime(2016, 12, 19));
                Diagnostic.Log("Set Effective Period to " + bacnet_EffectivePeriod);
                candidateObject.PushPropertyResponse(bacnet_EffectivePeriod);

                string TS_Node3 = "tpde00179";

                Diagnostic.Log(String.Format("1. Establishing a value to use as V1, making sure that it is not the same as the current Present Value"));
                // The current Present_Value is read so that V1 can be built from it.
                BACnetLibrary.BACnetPropertyPresentValue propertyValue1 = candidateObject.ShelveProperty(BACnetLibrary.PROPERTY_ID.PROP_PRESENT_VALUE, true, TS_Node3) as BACnetLibrary.BACnetPropertyPresentValue;
                BACnetLibrary.BACnetDatatypeEnumerated V1 = new BACnetLibrary.BACnetDatatypeEnumerated((uint)propertyValue1.ToInt());
                // Following the step log, this changes V1 so that it differs from the value just
                // read. The checks below can then tell a scheduled write apart from an unchanged
                // value.
                V1.MakeMeUnique();
                // D1 is only used in the log line below.
                BACnetLibrary.BACnetDate D1 = new BACnetLibrary.BACnetDate(2016, 12, 14);

                Diagnostic.Log(String.Format("Using D1={0}, V1={1}", D1, V1));

                BACnetLibrary.BACnetDailySchedule MONDAY = new BACnetLibrary.BACnetDailySchedule();
                // A single entry at midnight makes V1 the scheduled value for the whole day.
                MONDAY.values.Add(new BACnetLibrary.BACnetTimeValue(new BACnetLibrary.BACnetTime(0, 0, 0, 0), V1));

                BACnetLibrary.BACnetPropertyWeeklySchedule BACnetPropertyWeeklySchedule = new BACnetLibrary.BACnetPropertyWeeklySchedule();
                // Only index 2 gets an entry; the other days keep whatever the new weekly schedule
                // holds by default.
                BACnetPropertyWeeklySchedule.values[2] = MONDAY; // 3rd item in array is MONDAY (1-originded)

                // The write response is not checked; the reads that follow decide the outcome.
                var response = candidateObject.WritePropertyResp(BACnetPropertyWeeklySchedule);

                Diagnostic.Log(String.Format("1. VERIFY Present_Value = (any value other than V1) ({0})", V1));
                var readPresentValueResponse = candidateObject.ReadPresentValue();
                // The clock is still before the period, so reading V1 here counts as a failure.
                if (readPresentValueResponse.Equals(V1))
                {
                    MarkDiagnosticFailed(String.Format("tpde01219 - Present Value for {0} is {1}, but we were expecting {2}. Test fails", candidateObject, readPresentValueResponse, propertyValue1));
                    return;
                }

                //Set time within effective period

                /*
				* --------------------------------------------------------------------------
				* Set time within active period and check present value gets updated
				* --------------------------------------------------------------------------
				*/
                device.SetTimeLocal(new DateTime(2016, 12, 14, 9, 0, 0));

                // The clock was just moved to 9:00 on the 14th, which is inside the period and
                // after the midnight entry.
                Diagnostic.Log(String.Format("3. Waiting for evaluation dwell time {0}", dwellTime));
                // dwellTime is in seconds, so it is scaled by 1000 before the Delay call (10
                // becomes 10000).
                Delay(dwellTime * 1000);

                Diagnostic.Log(String.Format("4. VERIFY Present_Value = V1 ({0})", V1));
                readPresentValueResponse = candidateObject.ReadPresentValue();
                if (!readPresentValueResponse.Equals(V1))
                {
                    MarkDiagnosticFailed(String.Format("tpde01220 - Present Value for {0} is {1}, but we were expecting {2}. Test fails", candidateObject, readPresentValueResponse, V1));
                    return;
                }

                Diagnostic.Log("5. (TRANSMIT TimeSynchronization-Request, 'Time' = D2)  = " + new DateTime(2016, 12, 7, 9, 0, 0).ToString());
                // This moves the clock back to the 7th, which is before the period again. The
                // check that follows still expects Present_Value to be V1.
                device.SetTimeLocal(new DateTime(2016, 12, 7, 9, 0, 0));

                Diagnostic.Log(String.Format("6. Waiting for evaluation dwell time {0}", dwellTime));
                Delay(dwellTime * 1000);

                Diagnostic.Log(String.Format("7. VERIFY Present_Value = V1 ({0})", V1));
                readPresentValueResponse = candidateObject.ReadPresentValue();
                if (!readPresentValueResponse.Equals(V1))
                {
                    MarkDiagnosticFailed(String.Format("tpde01221 - Present Value for {0} is {1}, but we were expecting {2}. Test fails", candidateObject, readPresentValueResponse, V1));
                    return;
                }

                MarkDiagnosticSuccess();
            }
            finally
            {
                // This runs on every exit from the try block, including the failure returns. It
                // restores the device and schedule properties and sets the device clock back to
                // the host's current time.
                device.bacnetDeviceObject.RestoreProperties();
                candidateObject.RestoreProperties();
                device.SetTimeLocal(DateTime.Now);
            }
        }
    }
}
