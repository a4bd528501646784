/*
 * Stresses the device with back-to-back requests. It picks one analog or binary input, output or
 * value object. In each of count rounds it sends reps ReadProperty requests for Status_Flags, 200
 * ms apart, and then collects that many responses. A response wait that times out fails the
 * diagnostic at once; other exceptions are reported as panics and the next round goes ahead.
 */
using System;
using GUILibrary;
using BACnetLibrary;
using System.Windows.Forms;
using System.Threading;
using DiagnosticSupport;
using Reporters;

namespace Diagnostics
{
    /// <summary>
    /// BITS - Test sending a read-property request of the packet in quick succession 
    /// The device is expecting to receive the request, send a delayed response and be able to serve additional requests while busy servicing a slow request.
    /// </summary>
    public class Diagnostic00009ReadPropertyStatusFlagsforDorroTo : Diagnostic
    {
        /// <summary>
        /// This is the number of rounds. Together with reps it gives the total: 10 × 3 = 30
        /// requests. Both values also feed the label text built in the constructor.
        /// </summary>
        int count = 10;
        int reps = 3;

        public Diagnostic00009ReadPropertyStatusFlagsforDorroTo(CommChannelBACnet bnm, myTreeNode device) : base(bnm, device)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00009", "Read Property - Status flags " + count.ToString() + " times in batches of " + reps.ToString(),
                "http://www.protocol-diagnostics.example/wiki/index.php?title=BIT00009");
            // Rough estimate: each of the 10 rounds sleeps 3 × 200 ms, which is about 6 seconds
            // before any time spent waiting for responses.
            approximateDurationSeconds = 7;
        }

        protected override void Execute()
        {
            // prepare a suitable candidate for the test.

            CandidateBuilder candidateBuilder = new CandidateBuilder(device);

            // Only the first entry of candidateObjectIDlist is used below; which object that is
            // depends on how CandidateBuilder orders what these six calls add.
            candidateBuilder.AddCandidateObjectOfType(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_INPUT);
            candidateBuilder.AddCandidateObjectOfType(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT);
            candidateBuilder.AddCandidateObjectOfType(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE);
            candidateBuilder.AddCandidateObjectOfType(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_INPUT);
            candidateBuilder.AddCandidateObjectOfType(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_OUTPUT);
            candidateBuilder.AddCandidateObjectOfType(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE);

            if (candidateBuilder.candidateObjectIDlist.Count == 0)
            {
                MarkDiagnosticSkippingTest("tpde01360 - Could not find AI, AO, AV, BI, BO, BO to test with. Skipping.");
                return;
            }

            // This single object is queried in every round; despite the variable name it may be
            // any of the six types.
            var AIchosen = candidateBuilder.candidateObjectIDlist[0];

            for (int rep = 0; rep < count; rep++)
            {
                try
                {
                    // The queue is cleared at the start of each round so that packets left from an
                    // earlier round are not counted toward this one.
                    ClearIncomingPacketQueue();

                    Log("Sending " + reps.ToString() + " Read Requests to " + AIchosen);
                    // send a few 
                    for (int i = 0; i < reps; i++)
                    {
                        BACnetUtil.SendReadProperty(((myTreeNode)this.deviceTreeNode).device, AIchosen, PROPERTY_ID.PROP_STATUS_FLAGS, -1);
                        // Requests go out 200 ms apart without waiting for replies, so the device
                        // may have several requests outstanding at once.
                        Sleep(200);
                    }

                    // and collect the responses
                    for (int i = 0; i < reps; i++)
                    {
                        // There is one wait per request sent, each with a limit of 5000. Only a
                        // timeout is checked, so error or reject responses still count as replies.
                        RespType response = WaitForResponse(5000);
                        if (response is RespTypeTimeout)
                        {
                            MarkDiagnosticFailed("tpde01264 - Timeout waiting for response");
                            return;
                        }
                    }
                }
                catch (System.TimeoutException)
                {
                    MarkDiagnosticFailed("tpde00975 - Timeout");
                    return;
                }
                catch (Exception exception)
                {
                    // Other exceptions are reported but do not stop the loop, so the run can still
                    // end in success.
                    Reports.MessagePanic(exception.ToString());
                }
            }
            MarkDiagnosticSuccess();            
        }
    }
}
