/*
 * Issues ReadPropertyMultiple with the special property ALL, or OPTIONAL in the derived test,
 * against one sample object of each object type the device supports. Each result list must be free
 * of errors, except that Log_Buffer must return PROPERTY/READ_ACCESS_DENIED.
 * ReadPropMultWithOptions builds the candidates and checks the duration budget. For each object it
 * then either sends the RPM request, or, when RPM is not advertised, sends one anyway and expects
 * an Unrecognized_Service reject. Failures are recorded as they occur and gathered in
 * problemWithOneOrMoreObjects, and success is marked only if none happened. ValidateProperties is
 * shared with the derived tests.
 */
using System;
using System.Collections.Generic;
using BACnetLibrary;
using Reporters;
using GUILibrary;
using System.Windows.Forms;
using System.Linq;

using DiagnosticSupport;


namespace Diagnostics
{
  public class BC_9_20_1_7_A_Read_Property_Multiple_ALL : DiagnosticNew
  {
    private string helpString = WIKI_URL + "9.20.1.7";

    public BC_9_20_1_7_A_Read_Property_Multiple_ALL(myTreeNode deviceTreeNode)
      : base(deviceTreeNode)
    {
      approximateDurationSecondsPerObject = 1;
    }

    protected override void Execute()
    {
      ReadPropMultWithOptions(this, PROPERTY_ID.ALL);
    }

    /// <summary>
    /// Checks a list of results
    /// </summary>
    protected bool ValidateProperties(BACnetDatatypeObjectIdentifier boi, ReadAccessResult rar)
    {
      // -----------------------------------------------------------
      // No Errors are permitted, except that attempting to Read a Log_Buffer fails with an Error returned
      bool returnValue = true;

      // Keeps looping after a failure so that every bad entry is reported. For example, results
      // {Object_Name ok, Log_Buffer with PROPERTY/READ_ACCESS_DENIED} return true, while
      // {Present_Value carrying an error} returns false.
      foreach (ReadAccessPropertyResult rapr in rar.listOfResults)
      {
        if (rapr.propertyId == PROPERTY_ID.LOG_BUFFER)
        {
          // Cannot read Log_Buffer using RPM per BACnet Spec.
          if (rapr.error == null)
          {
            MarkDiagnosticFailed("tpde01468 - Expected error for attempting a RPM on a Log_Buffer was not seen");
            returnValue = false;
          }
          else if (rapr.error.errorClass != MessageTypeApp.ERROR_CLASS.PROPERTY ||
                   rapr.error.errorCode != MessageTypeApp.ERROR_CODE.READ_ACCESS_DENIED)
          {
            MarkDiagnosticFailed("tpde01469 - Expected error for attempting a RPM on a Log_Buffer was seen, but was not PROPERTY/READ_ACCESS_DENIED, but: " +
              rapr.error);
            returnValue = false;
          }
        }
        else
        {
          if (rapr.error != null)
          {
            MarkDiagnosticFailed(string.Format(
              "tpde01470 - List of Results for {0}.{2} contained an error: {1}", boi, rapr.error, rapr.propertyId));
            returnValue = false;
          }
        }
      }

      return returnValue;
    }

    /// <summary>
    /// rpmOption is sent as the property identifier. The device expands ALL or OPTIONAL into the
    /// list of results for the object.
    /// </summary>
    public void ReadPropMultWithOptions(Diagnostic d, PROPERTY_ID rpmOption)
    {
      #region wharf
      bool problemWithOneOrMoreObjects = false;

      // Reads Protocol_Services_Supported up front, because the per-object branch below chooses
      // its path with GetService(READ_PROP_MULTIPLE).
      d.ConfirmProtocolServicesSupportedRead();
      d.ClearIncomingPacketQueue();

      var cb = new CandidateBuilder(device);
      cb.AddOneSampleObjectIDofEachSupportedType();
      // A true result ends the test before any request is sent.
      if (CheckDurationPerObject(cb.candidateObjectIDlist.Count)) return;

      Log("Testing Read Property Multiple with special property " + rpmOption, true);

      // With no candidate object there is nothing to read, so the test is skipped rather than
      // failed.
      if (cb.candidateObjectIDlist.Count == 0)
      {
        d.MarkDiagnosticSkippingTest("tpde00475 - Cannot find a suitable object to test with");
        return;
      }

      LogStepIn();
      #region forobject
      foreach (BACnetDatatypeObjectIdentifier objectID in cb.candidateObjectIDlist)
      {
        Log("Testing with " + objectID, true);
        if (d.device.propertyProtocolServices.GetService(BACnetEnums.SERVICES_SUPPORTED.READ_PROP_MULTIPLE))
        {
          #region confirmed
          BACnetOutPacket bop = new BACnetOutPacket(d.device);
          bop.SetDestinationAddress(d.device);
          bop.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROP_MULTIPLE);
          bop.SetObjectID(objectID);
          bop.SetPropertyID(rpmOption);
          // The returned invoke ID lets WaitForPacketErrorsNotTolerated match the reply to this
          // request.
          byte iid = bop.EncodeAndSendConfirmedServicePacket();
          BACnetInPacket bip = d.WaitForPacketErrorsNotTolerated(bop, iid);
          RespType r1 = bip.ResponseAllocator();
          // An abort with reason SEGMENTATION_NOT_SUPPORTED means the object's full reply could
          // not be delivered, so the object is skipped without a failure.
          if (r1 is RespTypeError)
          {
            if (r1 is RespTypeAbortPDU)
            {
              if ((r1 as RespTypeAbortPDU).abortReason == MessageTypeApp.ABORT_REASON.SEGMENTATION_NOT_SUPPORTED)
              {
                d.MarkDiagnosticIgnore(string.Format("tpde00476 - We cannot complete test for [{0}], because object too large for [{1}] parameter. Test will proceed.",
                  objectID, rpmOption));
                continue;
              }
            }
            {
              // This bare block runs for every error reply other than the segmentation abort
              // above, including other abort reasons.
              d.MarkDiagnosticFailed(string.Format("tpde01471 - Unexpected error: {0} reading {1}", r1, objectID));
              problemWithOneOrMoreObjects = true;
              continue;
            }
          }
          ListReadAccessResultList rarl = bip.GetReadAccessResultList();
          // Only a reply holding exactly one ReadAccessResult is examined. Any other count records
          // nothing for this object.
          if (rarl.results.Count == 1)
          {
            ReadAccessResult rar = rarl.results.ElementAt(0);
            // Only the object type is compared, not the instance number.
            if (rar.objectIdentifier != null &&
              rar.objectIdentifier.objectID.objectType == objectID.objectType)
            {
              // OPTIONAL may legitimately return an empty list, and that counts as a pass.
              if (rpmOption == PROPERTY_ID.OPTIONAL)
              {
                if (rar.listOfResults.Count < 1)
                {
                  Log(string.Format("{0} has no optional parameters, assuming a pass.", objectID), true);
                }
                else
                {
                  if (!ValidateProperties(objectID, rar)) problemWithOneOrMoreObjects = true;
                }
              }
              else
              {
                // -------------------------------------------------
                // Now we have to go through the results
                if (rar.listOfResults.Count > 4)
                {
                  // ALL must return more than four property results. For example, three results
                  // lead to the failure below, while five go on to validation.
                  if (!ValidateProperties(objectID, rar)) problemWithOneOrMoreObjects = true;
                }
                else
                {
                  d.MarkDiagnosticFailed("tpde00493 - Not enough results in response to pass this diagnostic");
                  problemWithOneOrMoreObjects = true;
                }
              }
            }
            else
            {
              d.MarkDiagnosticFailed("tpde00494 - Incorrect Object Type in the result");
              problemWithOneOrMoreObjects = true;
            }
          }
          #endregion
        }
        else
        {
          #region unconfirmed
          // Reached when RPM is not advertised. A confirmed RPM for the Device object's Model_Name
          // is sent to confirm that the device rejects the service. This repeats once per
          // candidate object.
          BACnetOutPacket bop = new BACnetOutPacket(d.device,
            APDUConfirmedService.CONFIRMED_SERVICE.READ_PROP_MULTIPLE,
            d.device.bacnetDeviceObject.propObjectID.objectID,
            PROPERTY_ID.MODEL_NAME);
          bop.EncodeAndSendPacket();

          ListReadAccessResultList rs = new ListReadAccessResultList();
          BACnetInPacket bip = d.WaitForPacket(5000, null, false, false, true);
          if (bip.messageAPDU.pduType == APDU.PDU_TYPE.PDU_TYPE_REJECT)
          {
            if (bip.messageAPDU.pduRejectReason ==
                APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE)
            {
              // A matching Reject ends the whole test as ignored, because the device's advertised
              // services and its behavior agree.
              d.MarkDiagnosticIgnore(
                "tpde00495 - Read Property Multiple ACK Reject is Unrecognized_Service and device indicates it does not support RPM so all is consistent. The rest of the test will be ignored.");
              return;
            }
            else
            {
              d.MarkDiagnosticFailed("tpde00496 - Expected 'Reject_Reason_Unrecognized_Service");
              problemWithOneOrMoreObjects = true;
            }
          }
          // Reached for any reply that is not a Reject, and also after a Reject with the wrong
          // reason. The wrong-reason case therefore records two failures.
          d.MarkDiagnosticFailed("tpde00633 - The RPM Service is not supported. An 'Unrecognized Service' error is required here.");
          problemWithOneOrMoreObjects = true;
          #endregion
        }
      }
      #endregion

      // Failures were already recorded individually, so only the success case needs marking here.
      if (!problemWithOneOrMoreObjects)
      {
        MarkDiagnosticSuccess();
      }
      #endregion

    }
  }

  /// <summary>
  /// Runs the same procedure with OPTIONAL. An empty result list then passes.
  /// </summary>
  public class BC_9_20_1_8_A_Read_Property_Multiple_OPTIONAL : BC_9_20_1_7_A_Read_Property_Multiple_ALL
  {
    public BC_9_20_1_8_A_Read_Property_Multiple_OPTIONAL(myTreeNode deviceTreeNode)
      : base(deviceTreeNode)
    {
    }

    protected override void Execute()
    {
      ReadPropMultWithOptions(this, PROPERTY_ID.OPTIONAL);
    }

  }
}
