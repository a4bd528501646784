/*
 * Checks that a device's Backup and Restore properties are present or absent as a group. Support
 * is assumed if the device profile is B-BC, or if any one of the four Backup and Restore
 * properties can be read. When supported, all four must read and Backup_Failure_Timeout must
 * accept its own value written back; when not, none of the four may exist. Separately, if any of
 * the three preparation and completion time properties exists, all three must. Every failure also
 * sets propExists, which here means "something failed" and decides the final pass or fail.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using BACnetLibrary;
using GUILibrary;

namespace Diagnostics
{
    public class BITS_00230_Are_Backup_Restore_Properties_consistent : DiagnosticSupport.DiagnosticNew
    {
        public BITS_00230_Are_Backup_Restore_Properties_consistent(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            requiresDeviceObject = true;
        }

        protected override void Execute()
        {
            // Do we have permission to write? We need to make a test write, not that we plan to alter anything
            if (!CheckWriteEnabled()) return;

            // Assume Backup and Restore not required.
            bool backRestoreSupported = false;
            // A B-BC profile makes support mandatory, so the probing loop below is skipped and the
            // four properties must all be present.
            if (bacnetNode.bacnetNodeParameters.BACnetProfile.profileEnum2 == BACnetNodeProfiles.Profile.B_BC)
            {
                Diagnostic.Log("Device Parameters indicate B-BC, so Backup and Restore properties are required", true);
                backRestoreSupported = true;
            }
            List<PROPERTY_ID> backupRestoreProperties = new List<PROPERTY_ID>()
            {
                PROPERTY_ID.PROP_CONFIGURATION_FILES,
                PROPERTY_ID.PROP_LAST_RESTORE_TIME,
                PROPERTY_ID.PROP_BACKUP_FAILURE_TIMEOUT,
                PROPERTY_ID.PROP_BACKUP_AND_RESTORE_STATE
            };

            if (!backRestoreSupported)
            {
                // Make sure BACkup and restore is supported
                Diagnostic.Log("Looking for any Backup and Restore Property as a clue that Backup and Restore is supported", true);
                Diagnostic.LogStepIn();
                // The probe stops at the first property that reads. A null from ReadProperty is
                // taken to mean the property does not exist.
                foreach (PROPERTY_ID prop in backupRestoreProperties)
                {
                    BACnetProperty devProp = device.ReadProperty(prop, true);
                    if (devProp != null)
                    {
                        Diagnostic.Log($"Property [{prop}] exists, so Backup and Restore is deemed to be supported");
                        backRestoreSupported = true;
                        break;
                    }
                }
                Diagnostic.LogStepOut();
            }
            // Good to go, assume the best
            bool propExists = false;

            if (backRestoreSupported)
            {
                Diagnostic.Log("Backup and Restore is supported. Make sure that the Backup and Restore properties all exist", true);
                Diagnostic.LogStepIn();
                foreach (PROPERTY_ID prop in backupRestoreProperties)
                {
                    Diagnostic.Log("Checking " + prop.ToString());
                    BACnetProperty devProp = device.ReadProperty(prop, true);
                    if (devProp == null)
                    {
                        MarkDiagnosticFailed($"tpde01311 - Could not read [{prop}], test fails.");
                        // The loop does not stop on a missing property. Each one gets its own
                        // tpde01311 mark, and the flag makes sure the final result is a fail.
                        propExists = true;
                    }
                }
                Diagnostic.LogStepOut();
            }
            else
            {
                Diagnostic.Log("Backup and Restore is NOT supported. Make sure that the Backup and Restore properties do NOT exist", true);
                Diagnostic.LogStepIn();
                // This branch only runs when the probe found none of the four properties, so it
                // re-reads the same properties to confirm their absence.
                foreach (PROPERTY_ID prop in backupRestoreProperties)
                {
                    Diagnostic.Log("Checking " + prop.ToString());
                    BACnetProperty devProp = device.ReadProperty(prop, true);
                    if (devProp != null)
                    {
                        MarkDiagnosticFailed($"tpde01312 - Property [{prop}] exists, but it should NOT, test fails.");
                        propExists = true;
                    }
                }
                Diagnostic.LogStepOut();
            }

            if (backRestoreSupported)
            {
                Diagnostic.Log("Check that BACKUP_FAILURE_TIMEOUT is writeable", true);
                // The value just read is written straight back unchanged. A successful write
                // therefore leaves the timeout as it was and only proves the property can be
                // written.
                BACnetProperty prop = device.ReadProperty(PROPERTY_ID.PROP_BACKUP_FAILURE_TIMEOUT, false);
                bool OK = device.bacnetDeviceObject.WriteProperty(prop);
                if (!OK)
                {
                    MarkDiagnosticFailed($"tpde01313 - Failed to write BACKUP_FAILURE_TIMEOUT, test fails.");
                    propExists = true;
                }
            }

            //
            // Now read the next 3 properties; must only exist if IUT cannot respond within minimum acceptable APDU_Timeout
            //
            Diagnostic.Log("The next 3 properties must only exist if IUT cannot respond within minimum acceptable APDU_Timeout, but if one exists, all must exist.", true);
            List<PROPERTY_ID> apdu_timeoutProperties = new List<PROPERTY_ID>()
            {
                PROPERTY_ID.PROP_BACKUP_PREPARATION_TIME,
                PROPERTY_ID.PROP_RESTORE_PREPARATION_TIME,
                PROPERTY_ID.PROP_RESTORE_COMPLETION_TIME
            };
            // First see if any exist at all
            Diagnostic.Log("Looking to see if any exist", true);
            Diagnostic.LogStepIn();
            bool apdu_timeoutSupported = false;
            foreach (PROPERTY_ID prop in apdu_timeoutProperties)
            {
                Diagnostic.Log($"Check if Property [{prop}] exists");
                BACnetProperty devProp = device.ReadProperty(prop, true);
                if (devProp != null)
                {
                    // One readable property is enough to require all three, so the search stops
                    // here.
                    Diagnostic.LogStepInOnce($"Property [{prop}] exists, so we have to ensure all exist supported");
                    apdu_timeoutSupported = true;
                    break;
                }
            }
            Diagnostic.LogStepOut();
            if (apdu_timeoutSupported)
            {
                Diagnostic.Log("Making sure all exist", true);
                Diagnostic.LogStepIn();
                // Assume all exist, have to prove to the contrary
                apdu_timeoutSupported = false;
                foreach (PROPERTY_ID prop in apdu_timeoutProperties)
                {
                    BACnetProperty devProp = device.ReadProperty(prop, true);
                    if (devProp == null)
                    {
                        // Missing properties in this group are only logged and flagged. The
                        // failure mark comes from the general MarkDiagnosticFailed at the end.
                        Diagnostic.Log($"Property [{prop}] does not exist, test fails");
                        propExists = true;
                    }
                }
                Diagnostic.LogStepOut();
            }

            // For example, a B-BC device missing Last_Restore_Time gets a tpde01311 mark in the
            // loop above and then this general fail.
            if (propExists)
            {
                MarkDiagnosticFailed();
            }
            else
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
