/*
 * For one sample object of each supported type, builds the list of properties the object may
 * legally return, then checks an RPM ALL or RPM OPTIONAL reply against it. The list comes either
 * from the library's table for the object type and protocol revision, or from the object's own
 * Property_List plus Object_Identifier, Object_Type and Object_Name. Each reply is first checked
 * for error entries with ValidateProperties. Then every standard property it returns must appear
 * in the list. With checkForComplete set, every listed property must also be returned. The
 * subclasses differ only in the property and flags they pass to ExecuteHelper, and a single
 * success-or-failure result is marked at the end.
 */
using System;
using System.Collections.Generic;

using BACnetLibrary;
using System.Linq;

using DiagnosticSupport;
using GUILibrary;
using Reporters;



namespace Diagnostics
{
  public class BC_9_20_1_8_B_Read_Property_Multiple_OPTIONAL_dash_Are_returned_Properties_legal_for_Object_Type :
    BC_9_20_1_7_A_Read_Property_Multiple_ALL
  {
    public BC_9_20_1_8_B_Read_Property_Multiple_OPTIONAL_dash_Are_returned_Properties_legal_for_Object_Type(myTreeNode deviceTreeNode) : base(deviceTreeNode)
    {
      approximateDurationSecondsPerObject = 1;
      approximateDurationSecondsPerObjectMSTP = 4;
    }

    protected override void Execute()
    {
      ExecuteHelper(PROPERTY_ID.OPTIONAL);
    }

    protected void ExecuteHelper(PROPERTY_ID propertyId, bool readPropertyList = false, bool checkForComplete = false)
    {
      // Without advertised RPM support there is nothing to check, so the test is ignored instead
      // of failed.
      if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.READ_PROP_MULTIPLE, false, false))
      {
        MarkDiagnosticIgnore("tpde01355 - Read Property Multiple not supported by this device. Test ignored.");
        return;
      }
      #region wharf
      var problemWithOneOrMoreObjects = false;

      ConfirmProtocolRevisionRead(true);                      // Needed for anything after 9.19.2.2 (?)

      var cb = new CandidateBuilder(device);
      cb.AddOneSampleObjectIDofEachSupportedType();
      if (CheckDurationPerObject(cb.candidateObjectIDlist.Count)) return;

      foreach (var objectID in cb.candidateObjectIDlist)
      {
        // Schedule objects are skipped entirely.
        if (objectID.objectType == BACnetEnums.OBJECT_TYPE.SCHEDULE)
        {
          Reports.MessageTodo("m1979 - Do this NOW", ReleaseTarget.Now);
          continue;
        }

        var properties = new List<PROPERTY_ID>();
        if (readPropertyList)
        {
          var r = device.ReadProperty(objectID, PROPERTY_ID.PROPERTY_LIST);
          if (r is RespTypeError)
          {
            // Devices at Protocol 13 fail with Unknown_Property
            if (device.EstablishProtocolRevision() < 14)
            {
              // Below revision 14, an UNKNOWN_PROPERTY error ends the test as ignored, and any
              // other error fails it. At revision 14 or later, every error reading Property_List
              // fails the test.
              if (r.IsErrorPDUthatEquals(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY))
              {
                if (device.protocolRevision.value.ToInt() < 14)
                {
                  MarkDiagnosticIgnore(string.Format(
                    "tpde01356 - Device is at Protocol Version {0}, so cannot Read Propery List", device.protocolRevision.value));
                  return;
                }
              }
              MarkDiagnosticFailed(string.Format(
                "tpde01453 - Unexpected error response [{0}] reading Property List. Test fails.", r));
              return;
            }
            else
            {
              MarkDiagnosticFailed(string.Format(
                "tpde01453 - We have error response [{0}] but because ProtocolRevision (Rev {1}) is later than Rev 13, this Read should have succeeded. Test fails.",
                r, device.EstablishProtocolRevision()));
              return;
            }
          }
          var bacpp = r.GetBACnetProperty() as BACnetPropertyPropertyList;
          properties.AddRange(bacpp.propertyIDs);
          // The BACnet Property_List does not list Object_Identifier, Object_Type or Object_Name,
          // so these three are added back before the comparison.
          properties.Add(PROPERTY_ID.OBJECT_IDENTIFIER);
          properties.Add(PROPERTY_ID.OBJECT_TYPE);
          properties.Add(PROPERTY_ID.OBJECT_NAME);
        }
        else
        {
          // Without Property_List, the legal set comes from the library's table for this object
          // type at the device's protocol revision.
          properties.AddRange(BACnetObject.GetPropertyListUsingRPM(propertyId, objectID.objectType,
            device.protocolRevision.value.ToUInt()));
        }
        // checkList is a copy that shrinks as returned properties are matched. properties stays
        // whole for the legality test. For example, properties {A,B,C} with A and C returned leave
        // checkList {B}.
        var checkList = new List<PROPERTY_ID>(properties);
        Log(string.Format("Issuing RPM-{0} for {1}", propertyId, objectID), true);
        var response2 = device.ReadPropertyMultiple(objectID, propertyId);

        if (response2 is RespTypeError)
        {
          if (response2 is RespTypeAbortPDU)
          {
            // A segmentation abort skips the object without recording anything.
            if ((response2 as RespTypeAbortPDU).abortReason == MessageTypeApp.ABORT_REASON.SEGMENTATION_NOT_SUPPORTED)
            {
              continue;
            }
            MarkDiagnosticFailed("tpde01357 - Unexpected response: " + response2);
            problemWithOneOrMoreObjects = true;
            continue;
          }
          else
          {
            MarkDiagnosticFailed("tpde01357 - Unexpected response: " + response2);
            problemWithOneOrMoreObjects = true;
            continue;
          }
        }
        var rs = response2.bacnetInPacket.GetReadAccessResultList();
        // A missing result list records a failure and moves on to the next object.
        if (rs == null)
        {
          MarkDiagnosticFailed(string.Format("tpde01358 - Could not read Optional List for {0}", objectID));
          continue;
        }

        // Only the first ReadAccessResult is examined. If it contains disallowed errors, the
        // legality and completeness checks are skipped for this object.
        if (!ValidateProperties(objectID, rs.results[0]))
        {
          problemWithOneOrMoreObjects = true;
          continue;
        }

        foreach (var rar in rs.results[0].listOfResults)
        {
          // Proprietary properties, at or above VENDOR_PROPRIETARY_VALUE_START, are neither judged
          // legal nor removed from checkList.
          if (rar.propertyId < PROPERTY_ID.VENDOR_PROPRIETARY_VALUE_START)
          {
            if (!properties.Contains(rar.propertyId))
            {
              MarkDiagnosticFailed(string.Format(
                "tpde01359 - ReadPropertyMultiple-{2} - Response for Object Type {0} should not include {1}",
                objectID.objectType, rar.propertyId, propertyId));
              problemWithOneOrMoreObjects = true;
            }
            checkList.Remove(rar.propertyId);
          }
        }
        // With checkForComplete set, each property left in checkList was listed but not returned,
        // and each is reported on its own line.
        if (checkForComplete)
        {
          if (checkList.Count != 0)
          {
            MarkDiagnosticFailed(string.Format("tpde01613 - ReadPropertyMultiple{1}-{0} - These properties are missing from the RPM-Ack:",
              objectID, propertyId));
            foreach (var p in checkList)
            {
              MarkDiagnosticFailed(string.Format("     Missing Property:{0}", p));
            }
            problemWithOneOrMoreObjects = true;
          }
        }
      }

      MarkDiagnosticSuccessOrFailed(!problemWithOneOrMoreObjects);
      #endregion
    }
  }

  /// <summary>
  /// ALL checked against the library's table of properties for the object type.
  /// </summary>
  public class BC_9_20_1_7_B_Read_Property_Multiple_ALL_dash_Are_returned_Properties_legal_for_Object_Type :
    BC_9_20_1_8_B_Read_Property_Multiple_OPTIONAL_dash_Are_returned_Properties_legal_for_Object_Type
  {
    public BC_9_20_1_7_B_Read_Property_Multiple_ALL_dash_Are_returned_Properties_legal_for_Object_Type(myTreeNode deviceTreeNode) : base(deviceTreeNode)
    {
    }

    protected override void Execute()
    {
      ExecuteHelper(PROPERTY_ID.ALL);
    }
  }

  /// <summary>
  /// ALL checked against the object's own Property_List, for legality only.
  /// </summary>
  public class BC_9_20_1_7_C_Read_Property_Multiple_ALL_dash_Are_returned_Properties_legal_according_to_Object_aposs_Property_List :
  BC_9_20_1_8_B_Read_Property_Multiple_OPTIONAL_dash_Are_returned_Properties_legal_for_Object_Type
  {
    public BC_9_20_1_7_C_Read_Property_Multiple_ALL_dash_Are_returned_Properties_legal_according_to_Object_aposs_Property_List(myTreeNode deviceTreeNode) : base(deviceTreeNode)
    {
    }

    protected override void Execute()
    {
      ExecuteHelper(PROPERTY_ID.ALL, readPropertyList: true);
    }
  }

  /// <summary>
  /// This test operates much like 9.20.1.7.b, except that this test checks the Object Property List to see if it is complete.
  /// </summary>
  public class BC_9_20_1_7_D_Read_Property_Multiple_ALL_dash_Are_returned_Properties_present_according_to_Object_aposs_Property_List :
    BC_9_20_1_8_B_Read_Property_Multiple_OPTIONAL_dash_Are_returned_Properties_legal_for_Object_Type
  {
    public BC_9_20_1_7_D_Read_Property_Multiple_ALL_dash_Are_returned_Properties_present_according_to_Object_aposs_Property_List(myTreeNode deviceTreeNode)
      : base(deviceTreeNode)
    {
    }

    protected override void Execute()
    {
      // The only variant that also requires every listed property to appear in the reply.
      ExecuteHelper(PROPERTY_ID.ALL, readPropertyList: true, checkForComplete: true);
    }
  }

  /// <summary>
  /// OPTIONAL checked against the full Property_List. Completeness is not checked, since OPTIONAL
  /// returns only part of that list.
  /// </summary>
  public class BC_9_20_1_8_C_Read_Property_Multiple_OPTIONAL_dash_Are_returned_Properties_legal_according_to_Object_aposs_Property_List :
    BC_9_20_1_8_B_Read_Property_Multiple_OPTIONAL_dash_Are_returned_Properties_legal_for_Object_Type
  {
    public BC_9_20_1_8_C_Read_Property_Multiple_OPTIONAL_dash_Are_returned_Properties_legal_according_to_Object_aposs_Property_List(myTreeNode deviceTreeNode) : base(deviceTreeNode)
    {
    }

    protected override void Execute()
    {
      ExecuteHelper(PROPERTY_ID.OPTIONAL, readPropertyList: true);
    }
  }
}
