/*
 * Estimates how many confirmed requests the device can hold at once by sending bursts of
 * back-to-back ReadProperty requests and waiting for every acknowledgement. QuickRead sends one
 * read and returns its invoke ID. ExecuteHelper grows the burst by one after each fully answered
 * round. It stops at the first burst that ends in a timeout, at the 256 cap, or when the time
 * limit or a stop flag ends the loop. Past the stress check, the result is logged and the
 * diagnostic is always marked as passing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using BaseLibrary;
using Reporters;
// 135.1-2013-BITS-01

namespace Diagnostics
{
    public class BITS_01400_Queue_Depth : DiagnosticNew
    {
        public BITS_01400_Queue_Depth(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = false;
            isDeveloperOnly = false;
            requiresDeviceObject = true;
            approximateDurationSeconds = 10;
        }

        /// <summary>
        /// Reads the device object's own Object_Identifier, so every reply is small and the same
        /// size. The byte invoke ID from the send is widened to int.
        /// </summary>
        internal int QuickRead(BACnetDevice ourDevice)
        {
            BACnetOutPacket outPacket = new BACnetOutPacket(ourDevice);
            outPacket.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
            outPacket.SetDestinationAddress(ourDevice);

            outPacket.SetObjectID(ourDevice.bacnetDeviceObject.propObjectID); 
            outPacket.SetPropertyID(PROPERTY_ID.PROP_OBJECT_IDENTIFIER);

            return outPacket.EncodeAndSendConfirmedServicePacket();
        }

        protected override void Execute()
        {
            ExecuteHelper(device);
        }

        protected void ExecuteHelper(BACnetDevice ourDevice)         
        {
            if (TooStressful()) return;

            Diagnostic.Log(
                "This test sends sequential packets in a row..." +
                " more and more until failure, in an attempt to establish queue depths of the IUT",
                true);
            Diagnostic.LogStepIn();
            Diagnostic.Log("It is highly dependent on the queues and traffic through any router on the path to the IUT, " +
                "so other traffic should be minimized", true);
            Diagnostic.Log("And \"Max_Info_Frames\" on routers should be set to the maximum permissable value", true);
            Diagnostic.LogStepOut();

            // Bursts start at 2 requests and grow by 1 after a fully acknowledged burst: 2, 3, 4
            // and so on.
            int backoff = 2;  // Two at a time
            // 999 remains the logged result only if the time limit or a stop flag ends the loop
            // before any timeout or the 256 cap.
            int minimumKnownQueueDepth = 999;
            bool maxHit = false;

            PacketQueue thisQueue = pktQueueToDiagnosticApplication;
            // Keeps 7 seconds of the duration limit in reserve; e.g. a 60 second limit allows new
            // bursts until 53000 ms have elapsed.
            while (diagnosticRuntime.ElapsedMilliseconds < (Diagnostic.durationLimit-7) * 1000 &&
                !staticsForBACnetLibrary.shutDownInitiated && 
                !staticsForBaseLib.stopDiagnosticsAndScans &&
                !maxHit)
            {
                List<int> invokeIDsSent = new List<int>();
                int absoluteMaxFromStandard = 256;
                if (backoff > absoluteMaxFromStandard)
                {
                    Diagnostic.Log($"{absoluteMaxFromStandard} is good enough for us. Terminating", true);
                    minimumKnownQueueDepth = absoluteMaxFromStandard;
                    break;
                }
                Diagnostic.Log($"Trying with {backoff} sequential reads", true);

                // All reads in a burst are sent without waiting, so the device must queue them.
                // Each invoke ID is kept so its reply can be ticked off.
                for (int count = 0; count < backoff; count++)
                {
                    invokeIDsSent.Add(QuickRead(ourDevice));
                }

                // Now, listen for the incoming ComplexPacks, having obvioiusly not received them already
                // and keep track of the packets received, and how many invokeIds are left.
                bool keepGoing = true;
                Stopwatch s = Stopwatch.StartNew();
                while (keepGoing)
                {
                    // A timeout means at least one reply never came. The remaining invoke IDs are
                    // logged, the burst size becomes the depth, and maxHit ends the outer loop.
                    // Example: bursts of 2 to 6 are all answered and a burst of 7 times out, so
                    // the depth is 7.
                    RespType resp = thisQueue.WaitForResponse(5000, true, false, false, null, null, null, null, ourDevice);
                    if (resp is RespTypeTimeout)
                    {
                        Diagnostic.LogStepIn();
                        Diagnostic.Log($"Failed at {backoff} sequential reads", true);
                        Diagnostic.Log($"Missing the following Invoke ID responses:", true);
                        Diagnostic.LogStepIn();
                        foreach (int i in invokeIDsSent)
                        {
                            Diagnostic.Log($"{i}", true);
                        }
                        Diagnostic.LogStepOut();
                        Diagnostic.LogStepOut();
                        if (backoff < minimumKnownQueueDepth) minimumKnownQueueDepth = backoff;
                        backoff = 2;
                        maxHit = true;
                        break;   // this while loop
                    }
                    if (resp is RespTypeComplexAck)
                    {
                        byte rInvoke = ((APDUConfirmedServiceComplexAck)(((resp as ExchangeType).bacnetInPacket) as BACnetPacket).messageAPDU).confComplexAckHeader.caHeaderInvokeID;
                        // Only replies to this burst's reads restart the stopwatch;
                        // acknowledgements carrying other invoke IDs are ignored.
                        if (invokeIDsSent.Contains(rInvoke))
                        {
                            invokeIDsSent.Remove(rInvoke);
                            s.Restart();
                        }
                        if (invokeIDsSent.Count == 0)
                        {
                            // We received all responses back
                            backoff++;  // Increment for the next round
                            keepGoing = false;
                        }
                    }
                    // If 5000 ms pass without a matching acknowledgement while other traffic keeps
                    // arriving, the round ends without growing the burst, so the same size is
                    // tried again.
                    if (s.ElapsedMilliseconds > 5000)
                    {
                        keepGoing = false;
                    }
                }
                Diagnostic.Sleep(100);
            }  // End from loopings
            Diagnostic.Log($"Final depth established at {minimumKnownQueueDepth}.", true);
            MarkDiagnosticSuccess();
        }
    }
}
