/*
 * Reads Object_Name for every entry in the device's Object_List and passes only when each one can
 * be read and is not empty. Before any reads, the Object_List diagnostic must have passed and the
 * per-object duration check must allow the run. A single flag records any failure, and each
 * failing object is reported separately. The stop-on-error check after each name that could be
 * read can end the run early once a failure has been seen.
 */
using System;
using System.Windows.Forms;

using Diagnostics;
using DiagnosticSupport;
using GUILibrary;
using BACnetLibrary;
using BACnetLibrary.Packets;
using BACnetLibrary.DataLink;
using BACnetLibrary.ExchangeWrappers;
using BACnetLibrary.Network;
using BACnetLibrary.IOLayer;
using BACnetLibrary.CompiledObjects;
using LibSupport = BACnetLibrary;
using static BACnetLibrary.BACnetEnums;
using static BACnetLibrary.MessageTypeApp;

namespace Diagnostics
{
    public class BITS_00056_Does_each_Object_have_valid_Object_Name : DiagnosticNew
    {
        public BITS_00056_Does_each_Object_have_valid_Object_Name(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            this.requiresDeviceObject = true;
            // One-second estimates per object, for both link types, are the inputs
            // CheckDurationPerObject works from in Execute.
            base.approximateDurationSecondsPerObject = 1;
            base.approximateDurationSecondsPerObjectMSTP = 1;
        }

        protected override void Execute()
        {
            bool crit = true;

            if (DependencyCheckFails("tpde01326", typeof(BITS_00047_DeviceObjectListExists)))
                return;
            // Uses the Object_List length together with the per-object estimates; a true result
            // ends Execute at this point.
            if (CheckDurationPerObject(device.propertyObjectList.values.Length))
                return;

            foreach (BACnetDatatype dataTypeObj in device.propertyObjectList.values)
            {
                ClearIncomingPacketQueue();
                // A non-identifier entry in the list would become null here, and it is passed to
                // Factory unchanged.
                BACnetDatatypeObjectIdentifier bacnetObjectIdentifier = dataTypeObj as BACnetDatatypeObjectIdentifier;
                BACnetObject bacnetObject = BACnetObject.Factory(device, bacnetObjectIdentifier);

                Diagnostic.Log("Reading Object Name property of " + bacnetObject.ToString(),true);
                // Allows a cached value and up to 3 retries. A null result is the only case
                // treated as "could not read".
                BACnetProperty objectNameProperty = bacnetObject.ReadProperty( PROPERTY_ID.OBJECT_NAME, arrayIndex: -1, readFromDeviceCache: true, maxRetries: 3U, requiredDCtag: "tpde00227");
                if( objectNameProperty == null)
                {
                    MarkDiagnosticFailed(string.Format("tpde01247 - Could not read the Object_Name for [{0}]", bacnetObject));
                    crit = false;
                }
                else
                {
                    string objectName = objectNameProperty.ToString();

                    // An empty name fails the same way as a null one.
                    if (String.IsNullOrEmpty(objectName))
                    {
                        MarkDiagnosticFailed("tpde00574 - No Object_Name found (null string) for Object " + bacnetObject);
                        crit = false;
                    }
                    // Receives true once any object has failed, because crit is never set back to
                    // true. An object whose read returned null skips this call.
                    CheckStopOnError(!crit);  // it's a waste to continue if many are failing.
                }
            }
            if (crit)
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
