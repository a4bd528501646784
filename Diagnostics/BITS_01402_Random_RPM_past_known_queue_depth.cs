/*
 * Floods the device with bursts of ReadProperty requests far beyond a likely queue depth, using
 * QuickRead inherited from the queue-depth diagnostic. It then checks that the device still
 * answers Who-Is. Bursts start at 50 and grow by 10 each round until the time limit or a stop.
 * After each burst, acknowledgements and buffer-overflow aborts are drained, and any other
 * response fails. The test passes only if an I-Am with the device's own object ID arrives within
 * 10 seconds after the flooding.
 */
using System;
using System.Diagnostics;
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using BaseLibrary;
using Reporters;
// 135.1-2013-RPMToServiceUnsupported-A

namespace Diagnostics
{
    public class BITS_01402_Random_RPM_past_known_queue_depth : BITS_01400_Queue_Depth
    {
        public BITS_01402_Random_RPM_past_known_queue_depth(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = false;
            isDeveloperOnly = false;
            requiresDeviceObject = true;
            approximateDurationSeconds = 20;
        }

        protected override void Execute()
        {
            if (TooStressful()) return;

            Diagnostic.Log("This test sends sequential packets in a row..." +
                " way past known queue depth", true);
            int backoff = 50;  // Start at 50

            while (diagnosticRuntime.ElapsedMilliseconds < (Diagnostic.durationLimit-7) * 1000 &&
                !staticsForBACnetLibrary.shutDownInitiated &&
                !staticsForBaseLib.stopDiagnosticsAndScans)
            {
                Diagnostic.Log($"Trying with {backoff} sequential reads", true);

                for (int count = 0; count < backoff; count++)
                {
                    // The invoke IDs are not kept; replies below only count as activity and are
                    // not matched to requests.
                    QuickRead(device);
                }

                // Now, listen for the incoming ComplexPacks, having obvioiusly not received them already
                // and keep track of the packets received, and how many invokeIds are left.
                LingerTimer l = new LingerTimer(30000); 
                // Each acknowledgement or buffer-overflow abort restarts the 30000 ms timer. A
                // 5000 ms gap with no response ends the drain, and the next, larger burst follows.
                while (l.stillLingering)
                {
                    RespType resp = WaitForResponse(5000, true, false, false);
                    if (resp is RespTypeTimeout)
                    {
                        break; // this while loop
                    }
                    else if (resp is RespTypeComplexAck)
                    {
                        l.Restart();
                    }
                    else if (resp is RespTypeAbortPDU)
                    {
                        // Buffer overflow is expected, other responses are not.
                        RespTypeAbortPDU _resp = resp as RespTypeAbortPDU;
                        if (_resp.abortReason == MessageTypeApp.ABORT_REASON.BUFFER_OVERFLOW)
                        {
                            l.Restart();
                        }
                        else
                        {
                            MarkDiagnosticFailed(string.Format("tpde01685 - Unexpected response {0}. Test fails.", resp));
                            return;
                        }
                    }
                    else
                    {
                        MarkDiagnosticFailed(string.Format("tpde01686 - Unexpected response {0}. Test fails.", resp));
                        return;
                    }
                }
                Diagnostic.Sleep(100);
                
                // Burst sizes run 50, 60, 70 and so on until the loop ends.
                backoff += 10;
            }  // End from loopings
            // The stop flag is cleared so the recovery loop, which checks it, runs even when a
            // stop request ended the flooding.
            staticsForBaseLib.stopDiagnosticsAndScans = false;

            // Now, we must recover our device, so re-scan with almost any request
            Stopwatch s2 = Stopwatch.StartNew();
            while (s2.ElapsedMilliseconds < 10000 && !staticsForBaseLib.stopDiagnosticsAndScans &&
                !staticsForBACnetLibrary.shutDownInitiated)
            {
                device.SendWhoIs();
                // Each Who-Is gets up to 2000 ms for a reply, repeated within the 10000 ms window.
                // An I-Am whose device object ID differs is ignored.
                ReqType resp = WaitForRequest(2000, true, false, false);
                if (resp is ReqTypeIAm)
                {
                    if ((resp as ReqTypeIAm).deviceObjectID.Equals(device.bacnetDeviceObject.propObjectID.objectID))
                    {
                        MarkDiagnosticSuccess();
                        return;
                    }
                }
            }
            MarkDiagnosticFailed("tpde01254 - Device did not seem to recover.");
        }
    }
}
