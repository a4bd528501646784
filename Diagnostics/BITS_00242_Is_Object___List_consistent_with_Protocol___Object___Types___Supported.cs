/*
 * Reads the device's Object_List and Protocol_Object_Types_Supported. It fails for each listed
 * object whose type has no supported flag set, and marks success only when no such object is
 * found.
 */
using System;
using BACnetLibrary;
using BaseLibrary;
using GUILibrary;

namespace Diagnostics
{
    public class BITS_00242_Is_Object___List_consistent_with_Protocol___Object___Types___Supported : DiagnosticSupport.DiagnosticNew
    {
        public BITS_00242_Is_Object___List_consistent_with_Protocol___Object___Types___Supported(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            requiresIUTbeRouter = false;
            requiresDeviceObject = true;
            approximateDurationSeconds = 2;
        }

        protected override void Execute()
        {
            Diagnostic.Log("Reading Object_List, and Protocol_Object_Types_Supported");
            // The direct cast lets a null result through to the check below; a non-null result of
            // any other type would throw instead.
            BACnetPropertyObjectList lstObjects = (BACnetPropertyObjectList) device.ReadObjectList();
            if (lstObjects == null)
            {
                MarkDiagnosticFailed("tpde01557 - Could not read Object_List");
                return;
            }

            BACnetPropertyObjectTypesSupported supportedObjectTypes = device.ReadProperty(PROPERTY_ID.PROP_PROTOCOL_OBJECT_TYPES_SUPPORTED, false) as BACnetPropertyObjectTypesSupported;
            if (supportedObjectTypes == null)
            {
                MarkDiagnosticFailed("Could not read Protocol_Object_Types_Supported");
                return;
            }

            Diagnostic.Log("Making sure no unsupported Object appears");
            bool fail = false;
            foreach (BACnetDatatypeObjectIdentifier objectIdentifier in lstObjects.values)
            {
                // The supported-types flags are indexed by the numeric object type; for example,
                // an object whose type value is 8 is looked up at position 8.
                if (!supportedObjectTypes.Value.values[(int)objectIdentifier.objectType])
                {
                    MarkDiagnosticFailed($"tpde01558 - Object {objectIdentifier} exists in IUT, but is not marked as a supported Object in {Diagnostic.cm_ObjectPropertyPair(device.bacnetDeviceObject, PROPERTY_ID.PROP_PROTOCOL_OBJECT_TYPES_SUPPORTED)}. Test fails.");
                    // The loop keeps going after a failure, so each unsupported object gets its
                    // own tpde01558 message.
                    fail = true;
                }
            }

            if (!fail)
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
