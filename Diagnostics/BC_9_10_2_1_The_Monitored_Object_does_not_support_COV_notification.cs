/*
 * Sends a SubscribeCOV request that names the device's own Device object and grades the reply,
 * expecting the device to refuse. The base test subscribes, with confirmed notifications and a
 * 60-second lifetime. The derived test reuses the same Helper but leaves out those two parameters,
 * which makes the request a cancellation. Helper clears the incoming queue, sends once, waits up
 * to 5000 ms, and then branches on the reply type. A timeout or SimpleAck fails. Chosen Error PDUs
 * pass. A Reject passes only when the device advertises no COV service and gives the
 * Unrecognized_Service reason. Any other reply is reported and ignored.
 */
using System;

using BACnetLibrary;

using GUILibrary;

using DiagnosticSupport;
using Reporters;

namespace Diagnostics
{
  /// <summary>
  /// Differs from its base only by calling Helper(false), so it sends the cancellation form of
  /// SubscribeCOV.
  /// </summary>
  public class BITS_00520_The_Monitored_Object_does_not_support_COV_notification_dash_using_Unsubscribe : BC_9_10_2_1_The_Monitored_Object_does_not_support_COV_notification
  {
    public BITS_00520_The_Monitored_Object_does_not_support_COV_notification_dash_using_Unsubscribe(myTreeNode deviceTreeNode)
      : base(deviceTreeNode)
    {
    }

    protected override void Execute()
    {
      Helper(false);
    }

  }

  public class BC_9_10_2_1_The_Monitored_Object_does_not_support_COV_notification: DiagnosticNew
  {
    public BC_9_10_2_1_The_Monitored_Object_does_not_support_COV_notification(myTreeNode deviceTreeNode)
      : base(deviceTreeNode)
    {
      isWriteDiagnostic = true;
    }

    protected override void Execute()
    {
      Log("This test is VERY similar to 9.10.2.1, however, instead of attempting to COV subscribe, it attempts to unsubscribe to a Device Object.", true);

      Helper(true);
    }

    protected void Helper(bool subscribe)
    {
      // Empties the queue first so that WaitForResponse cannot pick up a packet left over from an
      // earlier exchange.
      ClearIncomingPacketQueue();

      var s = subscribe ? "subscribe" : "unsubscribe";

      var bop = new BACnetOutPacket(device);
      Log(string.Format("Attempting to *{0}* a COV subscription to the DEVICE object, we EXPECT this to fail", s), true);
      bop.SetDestinationAddress(device);
      bop.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.SUBSCRIBE_COV);
      bop.SetAckProcessID(88);
      bop.SetObjectID(device.bacnetDeviceObject.propObjectID);
      // Under the BACnet standard, a SubscribeCOV request that has neither of these two parameters
      // is a cancellation, so the unsubscribe variant sends only the process identifier and object
      // identifier.
      if (subscribe) { bop.SetConfirmedNotifications(true); bop.SetLifetimeSeconds(60); }
      bop.EncodeAndSendPacket();

      RespType response = WaitForResponse(5000, true);
      // A timeout fails the test outright. Silence is not an acceptable refusal in either mode.
      if (response is RespTypeTimeout)
      {
        MarkDiagnosticFailed("tpde00758 - Timeout ");
        return;
      }
      else if (response is RespTypeRejectPDU &&
               !(ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SUBSCRIBE_COV, false, false) ||
                 ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SUBSCRIBE_COV_PROPERTY, false, false) ||
                 ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.UNCONFIRMED_COV_NOTIFICATION, false, false) ||
                 ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.CONFIRMED_COV_NOTIFICATION, false, false)))
      {
        // This branch handles a Reject from a device that advertises none of the four COV
        // services. CheckRejectPDU judges the reason. Whatever it returns, the branch returns at
        // the line below, so only an Unrecognized_Service reason leads to the ignore result
        // recorded here.
        if (CheckRejectPDU(response, APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE, true))
        {
          // This happens when the remote device does not support this service, such as 
          //  the BACnet Test Server. In this case, we apparently cannot Reject not_Supported_Object_Type
          MarkDiagnosticIgnore(string.Format("tpde00741 - Device does not support COV, so Reject PDU [{0}] is OK", response as RespTypeRejectPDU));
        }
        return;
      }
      else if (response is RespTypeErrorPDU)
      {
        var responseError = response as RespTypeErrorPDU;
        // Class SERVICES is judged against the device's advertised services.
        // ConfirmProtocolServicesSupportedRead runs first so that GetService reflects the device's
        // Protocol_Services_Supported.
        if (responseError.errorClass == MessageTypeApp.ERROR_CLASS.SERVICES)
        {
          ConfirmProtocolServicesSupportedRead();
          // When any COV service is advertised, only SERVICE_REQUEST_DENIED or OTHER passes. Any
          // other code throws ExceptionDiagFail.
          if (device.propertyProtocolServices.GetService(BACnetEnums.SERVICES_SUPPORTED.SUBSCRIBE_COV) ||
              device.propertyProtocolServices.GetService(BACnetEnums.SERVICES_SUPPORTED.SUBSCRIBE_COV_PROPERTY) ||
              device.propertyProtocolServices.GetService(BACnetEnums.SERVICES_SUPPORTED.UNCONFIRMED_COV_NOTIFICATION) ||
              device.propertyProtocolServices.GetService(BACnetEnums.SERVICES_SUPPORTED.CONFIRMED_COV_NOTIFICATION))
          {
            // This device does say it supports COV services
            if (responseError.errorCode != MessageTypeApp.ERROR_CODE.SERVICE_REQUEST_DENIED &&
                responseError.errorCode != MessageTypeApp.ERROR_CODE.OTHER)
            {
              throw new ExceptionDiagFail("tpde00445 - Error Class is correct (Services), but Error Code should be 'Service_Request_Denied' or 'Other'. Received: " +
                responseError.errorCode);
            }
            MarkDiagnosticSuccess();
            return;
          }

          string errorText;
          // errorText is filled by CheckErrorPDU. It is only read at the throw below, where both
          // tests have failed and so CheckErrorPDU has run.
          if (responseError.Equals(MessageTypeApp.ERROR_CLASS.SERVICES, MessageTypeApp.ERROR_CODE.OTHER) ||
              responseError.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.SERVICES, MessageTypeApp.ERROR_CODE.SERVICE_REQUEST_DENIED, out errorText))
          {
            // this is good because the device appropriately observes the error
            MarkDiagnosticSuccess("tpde00381 - COV not appropriate for Device Object, so Error PDU response is expected");
            return;
          }
          throw new ExceptionDiagFail("tpde00547 - " + errorText);
        }

        // Class OBJECT passes only with OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED. Every error class
        // other than SERVICES and OBJECT fails.
        if (responseError.errorClass == MessageTypeApp.ERROR_CLASS.OBJECT)
        {
          if (responseError.errorCode == MessageTypeApp.ERROR_CODE.OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED)
          {
            MarkDiagnosticSuccess(string.Format("Expected Error PDU [{0}] received. Test passes.", responseError));
            return;
          }
          throw new ExceptionDiagFail("tpde00491 - Error Class is Object, but Error Code should be 'Optional_Functionality_Not_Supported'. Received: " +
            responseError.errorCode);
        }
        else
        {
          throw new ExceptionDiagFail("tpde00491 - Wrong Error Class, Expecting Error Class = Services, received [" +
            responseError.errorClass + "]");
        }
      }
      else if (response is RespTypeRejectPDU)
      {
        // Reached only for a Reject that the first Reject branch did not take, which means the
        // device advertises at least one COV service.
        if (ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SUBSCRIBE_COV, false, false) ||
            ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SUBSCRIBE_COV_PROPERTY, false, false) ||
            ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.UNCONFIRMED_COV_NOTIFICATION, false, false) ||
            ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.CONFIRMED_COV_NOTIFICATION, false, false))
        {
          //Device states it supports COV.  Packet malformed?
          MarkDiagnosticFailed("tpde00382 - Expecting an ErrorPDU, but received a RejectPDU instead: " +
                              response);
          return;
        }

        var rrpdu = response as RespTypeRejectPDU;
        if (rrpdu.CheckRejectReason(APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE))
        {
          MarkDiagnosticOptional("tpde00546 - COV not supported by this device, and Unrecognized Service returned, so all is well");
        }
        else
        {
          MarkDiagnosticFailed("tpde00548 - Expecting an RejectPDU with 'Unrecognized Service', but received: " +
                               response);
        }
        return;
      }
      else if (response is RespTypeSimpleAck)
      {
        // A SimpleAck means the device accepted the request, so the test fails and a note points
        // the operator to the specification clause.
        MarkDiagnosticFailed("tpde01544 - COV subscriptions to the Device Object are not allowed. Received (in error): " + response);
        MarkDiagnosticNote("Check BACnet Specification 13.14.1.3.1 _carefully_.");
        return;
      }

      // some stray packet arrived?
      var message = "tpde00549 - Should never get here, perhaps a stray packet: " + response;
      // Any other reply type lands here. It is reported and the test is marked ignored, not
      // failed.
      Reports.MessageTodoBecauseSomeoneInTheFieldGotHere(message);
      MarkDiagnosticIgnore(message);
    }
  }
}
