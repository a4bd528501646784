using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using BaseLibrary;
using Reporters;
// 135.1-2013-BITS-02

namespace Diagnostics
{
    /// <summary>
    /// Sends directed Who-Is at shrinking intervals and counts the I-Am replies. The shortest
    /// interval at which none are lost is reported as the sustained rate.
    /// </summary>
    public class BITS_01403_Estimate_sustained_message_rate : DiagnosticNew
    {
        public BITS_01403_Estimate_sustained_message_rate(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = false;
            isDeveloperOnly = false;
            requiresDeviceObject = true;
            approximateDurationSeconds = 125;
        }

        /// <summary>
        /// The Who-Is range is limited to the device's own instance, so only this device should
        /// answer.
        /// </summary>
        internal void QuickSend()
        {
            BACnetOutPacket outPacket = new BACnetOutPacket(device);
            outPacket.SetApplicationMessageFunction(APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS);

            outPacket.SetDestinationAddress(device);
            outPacket.bacnetMessage = new APDUUnconfirmedServiceRequestWhoIs(outPacket,
                device.bacnetDeviceObject.propObjectID.objectInstance,
                device.bacnetDeviceObject.propObjectID.objectInstance);

            outPacket.EncodeAndSendPacket(false);
        }

        protected override void Execute()
        {
            if (TooStressful()) return;

            Diagnostic.Log("This test sends Unconfirmed sequential (directed) Who-Is packets in a row (to get past router), and checks for all I-Am responses", true);
            Diagnostic.Log("in order to establish the sustained message rate possible with the configuration", true);

            int backOffConst = 2000; // wait two seconds after polling at end (to make sure we got them all)
            int numPollsTotal = 21;  // How many tries, handled in the duration section
            // The value is divided by 1000 both for the sleep and for the logs, which label it
            // milliseconds. 300000 is logged as 300 ms.
            int startingPoll = 300000; // Defaults to five minutes, because of the way this test is run. (timeouts don't really matter except for last one)
            // Set one above any interval that can be tried. If it is still unchanged at the end,
            // no round passed.
            int minimumFound = startingPoll + 1; // larger initially
            int notEstablished = minimumFound;
            // With durationLimit 210: 210/21 = 10, 10*1000 - 2000 = 8000, 8000*0.6 = 4800, and
            // *1000 gives 4,800,000.
            int timeAllocationMS = (int)
                ((Diagnostic.durationLimit / numPollsTotal * 1000 - backOffConst) * 0.6f) * 1000; // Give ourselves 60% of our poll-time to poll

            // 300000/20 = 15000, so the interval reaches 0 after 20 rounds.
            int backoffNumbers = startingPoll / (numPollsTotal - 1);
            Diagnostic.Log("Starting with poll interval of " + (startingPoll / 1000) + " milliseconds.", true);

            LingerTimer l = new LingerTimer(((Diagnostic.durationLimit-1) * 1000));

            while (l.stillLingering)
            {
                // More polls fit as the interval shrinks. For example, 4,800,000/300000 = 16
                // polls, and 4,800,000/15000 = 320.
                int numPollLoopsThisRound = timeAllocationMS / startingPoll;
                int total = 0;

                // The post-increment test runs the body exactly numPollLoopsThisRound times.
                for (int loop = 0; 
                    loop++ < numPollLoopsThisRound && !staticsForBACnetLibrary.shutDownInitiated &&
                    !staticsForBaseLib.stopDiagnosticsAndScans;
                    )
                {
                    // Poll and sleep this much
                    QuickSend();
                    Diagnostic.Sleep(startingPoll / 1000);

                    lock (pktQueueToDiagnosticApplication)
                    {
                        if (pktQueueToDiagnosticApplication.Count > 0)
                        {
                            ReqType resp = pktQueueToDiagnosticApplication.WaitForRequest(10, true, false, false, null, APDUUnconfirmedService.UNCONFIRMED_SERVICE.I_AM);
                            if (resp is ReqTypeIAm) { total++; }
                        }
                    }
                }
                // back off, listen a bit
                Diagnostic.Sleep(backOffConst);
                // Make really sure we cleared out all responses
                lock (pktQueueToDiagnosticApplication)
                {
                    // Keeps taking I-Ams for 5000 so that late replies are not counted as drops.
                    LingerTimer l2 = new LingerTimer(5000);
                    while (l2.stillLingering)
                    {
                        ReqType resp = pktQueueToDiagnosticApplication.WaitForRequest(10, true, false, false, null, APDUUnconfirmedService.UNCONFIRMED_SERVICE.I_AM);
                        if (resp is ReqTypeIAm) { total++; }
                    }
                }
                // The counts must match exactly. Any difference, including more replies than
                // polls, ends the search.
                if (numPollLoopsThisRound == total)
                {
                    // this rate is good, lower it and repeat
                    Diagnostic.Log($"For inteval of {startingPoll / 1000}ms, {numPollLoopsThisRound} packets sent, {total} packets received.", true);
                    if (startingPoll < minimumFound) minimumFound = startingPoll;
                    // continue the while l.stillLingering loop
                }
                else
                {
                    Diagnostic.Log($"For inteval of {startingPoll / 1000}ms, {numPollLoopsThisRound} packets sent, {total} packets received, {numPollLoopsThisRound - total} packets dropped.", true);
                    break; // from while l.stillLingering loop
                }
                startingPoll = startingPoll - backoffNumbers;
                // Once the step passes zero, the interval is held at 1000. Later rounds repeat at
                // that value until a drop occurs or time runs out.
                if (!(startingPoll > 0)) startingPoll = 1000;  // No 0 or less...  Dont forget to consider this minimum in the verdict below.
            }

            // Success needs at least one round with no replies lost.
            if (!(minimumFound == notEstablished))
            {
                Diagnostic.Log($"Established max rate at a message per every {minimumFound/1000}ms, or {1000000.0/minimumFound:F2} per second", true);
                MarkDiagnosticSuccess();
            }
            else
            {
                MarkDiagnosticFailed("tpde01259 - Max rate could not be established!");
            }
        }
    }
}
