using System;
using BACnetLibrary;
using BaseLibrary;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// Test: Who-Has for unknown Object ID
    /// This executes a Who-Has with an unknown Object ID, expecting no response
    /// </summary>
    public class BITS_00420_WhoǂHas_for_unknown_Object_ID : DiagnosticNew
    {
        public BITS_00420_WhoǂHas_for_unknown_Object_ID(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            approximateDurationSeconds = 10;    //that's the default
            approxDuration_PerType_UnconfRespFailTime_PlusThisOverhead = 50;

        }

        /// <summary>
        /// Generate a Who-Has message with Random Object ID value and send
        /// Test Passes if no response to this
        /// </summary>
        protected override void Execute()
        {
           var rand = new Random();
            uint newInstanceNumber = 0;
            RespType r = null;
            // Declared outside the foreach, so the limit of 100 counts probes across all supported
            // object types, not per type.
            uint scanLimit = 0;

            device.ConfirmObjectTypesSupportedRead();
            // Returns before any traffic when CheckDurationPerType returns true for the number of
            // supported types.
            if (CheckDurationPerType(device.propertyObjectTypesSupported.TrueCount())) return;


            foreach (BACnetEnums.OBJECT_TYPE ot in device.propertyObjectTypesSupported.objectTypesSupportedList)
            {
                CheckShutdownRequested();
                //arbitary first set of things that will trip it.
                BACnetDatatypeObjectIdentifier oid = new BACnetDatatypeObjectIdentifier(ot, (uint)(rand.Next((int)Math.Pow(2, 22) - 10000) + 10000), useTestAppInstanceNumber:false);
                // Make sure object doesn't exist to begin with by checking if the Object ID can be read

                do
                {
                    //keep remaking oid until it actually doesn't exist.

                    //Limit this expensive scan to 100... 

                    if (++scanLimit > 100)
                    {
                        MarkDiagnosticFailed($"tpde00067 - Could not discover an unused [{ot}]. This is most likely an error. " +
                            "We tried 100 random Instances.");
                        return;
                    }

                    // Math.Pow(2, 22) - 10000 = 4184304, so Next yields 0..4184303 and the
                    // instance lands in 10000..4194303, the top being 2^22 - 1.
                    newInstanceNumber = (uint)(rand.Next((int)Math.Pow(2, 22) - 10000) + 10000);
                    Diagnostic.Log($"Inventing a random [{ot}] Object, Instance [{newInstanceNumber}] ");
                    oid = new BACnetDatatypeObjectIdentifier(ot, newInstanceNumber, useTestAppInstanceNumber:false);

                    Diagnostic.Log($"Reading the Object ID to ensure it does not exist. (We expect an error)");
                    // Three retries of 5000 ms; a silent device fails the test rather than being
                    // taken as proof the object is absent.
                    r = device.ReadProperty(oid, PROPERTY_ID.PROP_OBJECT_IDENTIFIER,
                        -1, log: true, sendLogMessage: false, timeoutMilliseconds: 5000, retries: 3);
                    if (r is RespTypeTimeout)
                    {
                        MarkDiagnosticFailed($"tpde00068 - Expected an error PDU. Received a timeout.");
                        return;
                    }
                    else if (!(r is RespTypeErrorPDU))
                    {
                        MarkDiagnosticFailed($"tpde01236 - Expected an Error PDU, not this response: {r}");
                        return;
                    }
                    else if (!r.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_OBJECT,
                        MessageTypeApp.ERROR_CODE.ERROR_CODE_UNKNOWN_OBJECT, out string error))
                    {
                        MarkDiagnosticFailed($"tpde01237 - {error}");
                        return;
                    }


                    //obvs shutdown requested exits thu same way as if it found the reserved one.

                } while (!(r is RespTypeErrorPDU) &&
                  !staticsForBaseLib.stopDiagnosticsAndScans);

                // Create Who-Has to be sent
                Diagnostic.Log("Issue the Who-Has, Object ID: " + oid);
                BACnetOutPacket packet = new BACnetOutPacket(device.bacnetRoute);
                packet.SetApplicationMessageFunction(APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS);
                packet.SetObjectID(oid);

                packet.EncodeAndSendPacket(false, null);

                //This is fundamentally different to other tests in the sense that we're *recieving*, not *sending*, for a significant part of it.
                //the nature of an "Incoming" test.
                Diagnostic.Log("Waiting UnconfirmedResponseFailTime=" + device.deviceParameters.unconfResponseFailTime + " seconds for a response. We expect a timeout (nobody has this Object ID)");
                //WaitForRequest measures time between submitted recieves, even if none were deemed interesting. 

                ExchangeType req;

                // The cast applies to unconfResponseFailTime before the multiply; for example, 10
                // seconds gives a 10000 ms window.
                LingerTimer lt = new LingerTimer( (int)device.deviceParameters.unconfResponseFailTime*1000);
                // WaitForRequest can return early on uninteresting traffic, so waiting repeats
                // until the whole window has passed.
                while (lt.stillLingering)
                {

                    // Wait for response - we expect a timeout (listening for I-Have only)
                    req = WaitForRequest(device.deviceParameters.unconfResponseFailTime * 1000, true, false, false, 
                        null, null, APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE);

                    // Only an I-Have fails; any other request or a timeout just keeps the wait
                    // going.
                    if (req is ReqTypeIHave)
                    {
                        MarkDiagnosticFailed($"tpde01111 - We received an unexpected I-Have request: {req}");
                        return;
                    }
                }
            }
            // Reached only after every supported object type drew no I-Have.
            MarkDiagnosticSuccess("No response received, which we expected");

        }    

    }
};
