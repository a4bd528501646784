/*
 * Sends an AcknowledgeAlarm request with fixed values for device object instance 99 and grades the
 * reply by whether the device lists the service as supported. The static sender builds the request
 * field by field and sends it without keeping an invoke ID. It then returns the first response
 * within the diagnostic's timeout, so the incoming queue is cleared beforehand. A Simple-ACK in
 * either branch ends at the not-completed mark at the bottom.
 */
using System;
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using static Reporters.Reports;

namespace Diagnostics
    {
    public class BITS_01200_Ack_Wrong_Alarm : DiagnosticNew
        {
        public BITS_01200_Ack_Wrong_Alarm(CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
            {

            }
        protected override void Execute()
            {
            // Sends a WRONG Alarm Acknowledgement, expecting an error or reject.
            // NB. If the device supports  Event Management but does not have objects with intrinsic reporting, an actual alarm cannot be generated.  In this case, 
            //     the IUT should return a Reject-PDU with a Reject Reason of ‘Unknown Object’.

            ClearIncomingPacketQueue();
            // Clearing the queue first keeps an earlier packet from being taken as the reply,
            // since no invoke ID is passed to the wait.
            RespType rt = SendAlarmAck(this);

            if (ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_ACKNOWLEDGE_ALARM))
                {
                // A reject while the service is listed causes a reread of the services-supported
                // list. If the service stays listed, the reject matches none of the checks below
                // and fails with tpde00568.
                if (rt is RespTypeRejectPDU)
                    {
                    ConfirmProtocolServicesSupportedRead();
                    if(!device.propertyProtocolServices.GetService(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_ACKNOWLEDGE_ALARM))
                        {
                        MarkDiagnosticIgnore("tpde00329 - Acknowledge Alarm Service not supported, ignoring test");
                        return;
                        }
                    }
                if (rt is RespTypeErrorPDU)
                    {
                    // Only OBJECT/UNKNOWN_OBJECT passes; any other error class or code fails with
                    // tpde00566.
                    if(rt.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.OBJECT, MessageTypeApp.ERROR_CODE.UNKNOWN_OBJECT, out string errorString))
                        {
                        MarkDiagnosticSuccess();
                        return;
                        }
                    MarkDiagnosticFailed("tpde00566 - Unexpected Response: " + rt);
                    return;
                    }
                    
                // An abort reply ends the run here, with the outcome set by its abort reason.
                if (rt is RespTypeAbortPDU abortPDU)
                    {
                    if (abortPDU.abortReason != MessageTypeApp.ABORT_REASON.OTHER)
                        MarkDiagnosticFailed("tpde01222 - Abort Reason 'OTHER' is OK, the response received is not: " + rt);
                    else
                     
                        MarkDiagnosticSuccess();
                    return;
                    }

                // A Simple-ACK skips this failure and drops through to the not-completed mark at
                // the end.
                if (!(rt is RespTypeSimpleAck))
                {
                    MarkDiagnosticFailed("tpde00568 - Unexpected response: " + rt);
                    return;
                }
            }
            else
            {
                // Here, unlike in the listed branch, a reject for an unrecognized service counts
                // as success.
                if (rt.CheckRejectReason(APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE, out string reasonString))
                {
                    MarkDiagnosticSuccess("tpde00565 - Alarm ACK service is not supported in this device. Reject message appropriate: " + reasonString);
                    return;
                }
                if ((rt is RespTypeErrorPDU))
                {
                    MarkDiagnosticFailed("tpde00569 - Alarm ACK service is not supported in this device, so we are expecting a Reject PDU, not: " + rt);
                    return;
                }
                else if (!(rt is RespTypeSimpleAck))
                {
                    MarkDiagnosticFailed("tpde00570 - Unexpected response: " + rt);
                    return;
                }
            }
            // Reached only after a Simple-ACK, in either branch.
            MarkDiagnosticEKHmustTodo("tpde00330 - Diagnostic not completed");
            return;
        }

        /// <summary>
        /// Uses fixed values: process ID 99, device object instance 99, event state NORMAL and
        /// source "MyPC", with the time stamps filled in by the packet's no-argument setters. Any
        /// Diagnostic can call this method, which uses only that diagnostic's device and response
        /// timeout.
        /// </summary>
        public static RespType SendAlarmAck(Diagnostic diag)
            {
            BACnetOutPacket bop = new BACnetOutPacket(diag.device);
            bop.SetDestinationAddress(diag.device);
            // Synchronously Send it
            bop.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_ACKNOWLEDGE_ALARM);
            //This is just some dummy information
            bop.SetAckProcessID(99);
            bop.SetObjectID(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, 99);
            bop.SetEventStateAcknowledged(EVENT_STATE.NORMAL);
            bop.SetTimestamp();
            bop.SetAckSource("MyPC");
            bop.SetAckTimeStamp();
            bop.EncodeAndSendPacket(false);
            // Handle simple ack 
            return diag.WaitForResponse(diag.timeToAllowForDiagnosticResponse);
            }
        }
    }
