/*
 * Sends AcknowledgeAlarm requests for an analog input instance assumed not to exist, trying a
 * date-time, a sequence-number and a time-only time stamp in turn. Each reply is judged by whether
 * the device lists the service as supported. With the service listed, a matching object or
 * parameter error passes, and which errors are accepted depends on the protocol revision; a reject
 * leads to a fresh read of the services-supported list. Without the listing, a reject for an
 * unrecognized service is ignored and error PDUs fail.
 */
using System;
using System.Collections.Generic;
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using Reporters;
using static BACnetLibrary.APDUConfirmedService;
using static BACnetLibrary.BACnetEnums;
using static BACnetLibrary.MessageTypeApp;
using static Reporters.Reports;


namespace Diagnostics
    {
    public class BC_9_1_2_3_A_ACKnonExistingObject : DiagnosticOld
    {
        public BC_9_1_2_3_A_ACKnonExistingObject(myTreeNode device) : base(device)
        {
            ConfigureDiagnosticLabels(
                "BC 135.1",
                "9.1.2.3-A",
                "ACK Non-Existing Object");
        }
        protected override void Execute()
            {
            // Stops before sending anything if the protocol revision diagnostic did not pass; the
            // error check below also reads the revision.
            if (DependencyCheckFails("tpde00804", typeof(BITS_00050_ProtocolRevisionRead))) return;

            MessageTodo("m1143 - This test does not actually do the 135.1 test fully.... refactor", ReleaseTarget.NextVersion);

            Log($"Running the test with the 3 different Time formats. At least one should respond with " + cm_FormatError(ERROR_CLASS.OBJECT, ERROR_CODE.UNKNOWN_OBJECT));     
            // The same request is sent once with each of these three time stamp forms, in this
            // order.
            List<BACnetTimeStampChoice> times = new List<BACnetTimeStampChoice>();
            times.Add(new BACnetTimeStampDateTime(new BACnetDateTime(DateTime.Now)));
            times.Add(new BACnetTimeStampSequenceNumber(new BACnetDatatypeUnsignedInt(34234)));
            times.Add(new BACnetTimeStampTime(DateTime.Now));

            LogStepIn();
           
            foreach (BACnetTimeStampChoice time in times)
            {
                // Each time stamp gets a fresh packet, and the wait below matches the reply by the
                // invoke ID this packet returns.
                BACnetOutPacket bop = new BACnetOutPacket(device);

                // Analog input instance 101001 is the target assumed to be absent on the device.
                BACnetDatatypeObjectIdentifier deviceID=new BACnetDatatypeObjectIdentifier(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_INPUT, 101001);
                // The objectIdentifier should be an object that is non existent

                Log($"Attempting to ack Alarm for [{deviceID}], with BACnetTimeStamp=[{time}]");
                // Send Request
                APDUconfirmedServiceRequestAcknowledgeAlarm testAcknowledgeAlarm = new APDUconfirmedServiceRequestAcknowledgeAlarm(bop, 
                    deviceID, 
                    99, 
                    EVENT_STATE.NORMAL, 
                    time);

                // 'Sending AcknowledgeAlarm request for: OBJECT_ANALOG_INPUT 101001'
                byte invokeID = bop.EncodeAndSendConfirmedServicePacket();
                //Handle simple ack
                RespType respType = WaitForResponse(timeToAllowForDiagnosticResponse, true, invokeID:invokeID);
                // With the service listed, every path below ends the run on this first reply. Only
                // the unlisted branch can let the loop go on to the next time stamp.
                if (ConfirmProtocolServiceSupported(SERVICES_SUPPORTED.SERVICE_SUPPORTED_ACKNOWLEDGE_ALARM))
                {
                    // A reject despite the listing triggers a reread of the services-supported
                    // property. If the service is still listed, control falls to the final else
                    // and the test fails with tpde00571.
                    if (respType is RespTypeRejectPDU)
                    {
                        ConfirmProtocolServicesSupportedRead();
                        if (!device.propertyProtocolServices.GetService(SERVICES_SUPPORTED.SERVICE_SUPPORTED_ACKNOWLEDGE_ALARM))
                        {
                            MarkDiagnosticIgnore("tpde00576 - Acknowledge Alarm Service not supported, ignoring test");
                            return;
                        }

                    }
                    if (respType is RespTypeErrorPDU)
                    {
                        // Revisions up to 5 also accept SERVICES/INCONSISTENT_PARAMETERS. For
                        // example, revision 4 replying with that error reaches success, while
                        // revision 7 replying with it fails with tpde00806.
                        if (ConfirmProtocolRevisionRead(false) <= 5) 
                            {
                            if(!(respType as RespTypeErrorPDU).CheckErrorPDU(ERROR_CLASS.OBJECT, ERROR_CODE.UNKNOWN_OBJECT, out string reasonOut))
                                if(! (respType as RespTypeErrorPDU).CheckErrorPDU(ERROR_CLASS.SERVICES,ERROR_CODE.INCONSISTENT_PARAMETERS,out string reason2))
                                    {
                                    // Neither accepted error matched, so the run returns here with
                                    // no pass or fail marked by this code.
                                    LogStepInOnce($"Did not result in expected [{cm_FormatError(respType)}], continuing");
                                    return;
                                    }
                            }
                        else
                            {
                            if (!(respType as RespTypeErrorPDU).CheckErrorPDU(ERROR_CLASS.OBJECT, ERROR_CODE.UNKNOWN_OBJECT, out string reason))
                                {
                                MarkDiagnosticFailed("tpde00806 - " + reason);
                                return;
                                }
                            }

                        // A matching error ends the whole run with success after the first time
                        // stamp tried.
                        MarkDiagnosticSuccess();
                        return;

                    }

                    else // maybe it is SimpleACK? In which case we fail.
                    {
                        MarkDiagnosticFailed("tpde00571 - Unexpected response: "+respType);
                        return;
                    }
                }
                else
                {
                    // With the service unlisted, a Simple-ACK is the only reply that gets past all
                    // three checks and moves on to the next time stamp.
                    if (respType.CheckRejectReason(APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE, out string reasonString))
                    {
                        MarkDiagnosticIgnore("tpde00725 - Alarm ACK service is not supported in this device. Reject message appropriate: " + reasonString);
                        return;
                    }

                    else if ((respType is RespTypeErrorPDU))
                    {
                        // IF service not supported, surely we should be getting a reject reason, not an Error PDU?
                        MarkDiagnosticFailed("tpde00572 - Alarm ACK service is not supported in this device, so we are expecting a Reject PDU, not: " + respType);
                        return;
                    }

                    else if (!(respType is RespTypeSimpleAck))
                    {
                        MarkDiagnosticFailed("tpde00573 - Alarm ACK service is not supported in this device. Unexpected response: " + respType);
                        return;
                    }
                }
            }
            LogStepOut();

            // Reached only when every time stamp took the unlisted branch and got a Simple-ACK.
            MarkDiagnosticSuccess();
            }
        }
    }
