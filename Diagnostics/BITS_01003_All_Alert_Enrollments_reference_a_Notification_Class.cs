/*
 * Checks each Alert Enrollment object in the device. For each one it reads the Notification Class
 * number and builds a Notification Class object identifier from it. It then reads that object's
 * Recipient List to confirm the referenced object exists. The run stops early if the dependency
 * check on BITS_01002 fails. An unreadable number or a missing target flags the run, and any flag
 * withholds success.
 */
using GUILibrary;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;
using BaseLibrary;
using Reporters;
using DiagnosticSupport;

namespace Diagnostics
{
    public class BITS_01003_All_Alert_Enrollments_reference_a_Notification_Class : DiagnosticNew
    {
        public BITS_01003_All_Alert_Enrollments_reference_a_Notification_Class(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            // Set by either failure path, so one bad Alert Enrollment suppresses success while the
            // loop still checks the rest.
            bool oneOrMoreObjectsReferenceMissing = false;

            Diagnostic.Log("Alert Enrollment Objects should point to a Notification Class for Event distribution");
            

           if (DependencyCheckFails("tpde00xxx", typeof(BITS_01002_Notification_Objects_Supported)))
                return;

            CandidateBuilder cb = new CandidateBuilder(device);
            cb.AddAllObjectsOfType(OBJECT_TYPE.OBJECT_ALERT_ENROLLMENT);
            foreach (BACnetDatatypeObjectIdentifier candidateOID in cb.candidateObjectIDlist)
            {
                BACnetObject candidate = BACnetObject.Factory(device, candidateOID);
                if (candidate == null)
                    throw new ProgrammingException("m1055");

                // Because of the as cast, a result that is not a BACnetPropertyNotificationClass
                // is also null and is treated as unreadable.
                BACnetPropertyNotificationClass classProp = candidate.ReadProperty(PROPERTY_ID.PROP_NOTIFICATION_CLASS,
                    -1, true, 3, "tpde00227") as BACnetPropertyNotificationClass;

                if (classProp == null)
                {
                    // Could not read
                    MarkDiagnosticFailed("tpde00557 - Could not read Notification Class for " + candidate);
                    oneOrMoreObjectsReferenceMissing = true;
                    continue;
                }
                // The class number becomes the instance number, so a value of 5 gives Notification
                // Class instance 5.
                BACnetDatatypeObjectIdentifier notificationOID = new BACnetDatatypeObjectIdentifier(
                    OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS,
                    (uint)classProp.value.ToInt());
                BACnetObject notificationClassObject = BACnetObject.Factory(device, notificationOID);
                if (notificationClassObject == null)
                    throw new ProgrammingException("m1056");

                // The Recipient List read only checks that the object exists, and a null result is
                // reported as that object not being in the device.
                BACnetProperty readProp = notificationClassObject.ReadProperty(PROPERTY_ID.PROP_RECIPIENT_LIST,
                    -1, true, 3, "tpde00227");
                if (readProp == null)
                {
                    MarkDiagnosticSkippingTest(string.Format("tpde00567 - Notification Class [{0}], referred to by [{1}] does not exist in IUT. Please correct and retest",
                        notificationOID, candidateOID));
                    oneOrMoreObjectsReferenceMissing = true;
                }

            }
            // With no Alert Enrollment objects the loop never runs and the flag stays false, so
            // the diagnostic succeeds.
            if (!oneOrMoreObjectsReferenceMissing)
                MarkDiagnosticSuccess();
        }
    }
}
