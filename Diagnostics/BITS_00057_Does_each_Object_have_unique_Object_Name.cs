/*
 * Reads Object_Name for every entry in the device's Object_List and fails when a name cannot be
 * read, is empty, or equals a name already seen. The names read so far are kept in a list together
 * with their objects, and each new name is compared against every earlier one. The work therefore
 * grows with the square of the object count; for example, 100 objects take 4,950 comparisons. The
 * Object_List dependency and per-object duration checks run first, and success is marked only when
 * no object failed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Diagnostics;
using DiagnosticSupport;
using GUILibrary;
using BaseLibrary;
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
    public class BITS_00057_Does_each_Object_have_unique_Object_Name : DiagnosticNew
    {
        public BITS_00057_Does_each_Object_have_unique_Object_Name(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            this.requiresDeviceObject = true;
            base.approximateDurationSecondsPerObject = 1;
            base.approximateDurationSecondsPerObjectMSTP = 1;
        }

        protected override void Execute()
        {
            bool crit = true;

            // Holds each object whose name was read, paired with its name property, in read order.
            // Every later name is compared against all of these pairs.
            List<BACnetObjectPropertyPair> ObjectNameList = new List<BACnetObjectPropertyPair>();

            if (DependencyCheckFails("tpde00740", typeof(BITS_00047_DeviceObjectListExists)))
                return;
            // A true result from the duration check ends Execute before any name is read.
            if (CheckDurationPerObject(device.propertyObjectList.values.Length))
                return;

            foreach (BACnetDatatype dataTypeObj in device.propertyObjectList.values)
            {
                ClearIncomingPacketQueue();
                BACnetDatatypeObjectIdentifier bacnetObjectIdentifier = dataTypeObj as BACnetDatatypeObjectIdentifier;
                BACnetObject bacnetObject = BACnetObject.Factory(device, bacnetObjectIdentifier);

                Diagnostic.Log("Reading Object Name property of " + bacnetObject.ToString(), true);
                // Allows a cached value and up to 3 retries; a null result means no name could be
                // obtained for this object.
                BACnetProperty objectNameProperty = bacnetObject.ReadProperty(PROPERTY_ID.OBJECT_NAME, arrayIndex: -1, readFromDeviceCache: true, maxRetries:  3U, requiredDCtag: "tpde00227");
                if (objectNameProperty == null)
                {
                    MarkDiagnosticFailed(string.Format("tpde01418 - Could not read the name of [{0}]", bacnetObject));
                    crit = false;
                }
                else
                {
                    string objectName = objectNameProperty.ToString();

                    if (String.IsNullOrEmpty(objectName))
                    {
                        MarkDiagnosticFailed("tpde01419 - No Object Name found for Object " + bacnetObject);
                        crit = false;
                    }

                    // Compares the decoded application values with Equals rather than the string
                    // forms. Every earlier match is reported, so a name used three times yields
                    // one failure for the second object and two for the third.
                    foreach (BACnetObjectPropertyPair pairObjectObjectName in ObjectNameList)
                    { 
                        BACnetDatatype existingName = pairObjectObjectName.bacnetProperty.GetBACnetApplicationData();
                        BACnetDatatype newName = objectNameProperty.GetBACnetApplicationData();

                        if (existingName.Equals(newName))
                        {
                            MarkDiagnosticFailed(string.Format("tpde00575 - Duplicate Object Name found for Objects {0} and {1} = [{2}]", pairObjectObjectName.bacnetObject, bacnetObject, objectName));
                            crit = false;
                        }
                    }
                    // The pair is added whether or not the name was empty, so empty names also
                    // take part in the duplicate checks that follow.
                    ObjectNameList.Add(new BACnetObjectPropertyPair(bacnetObject, objectNameProperty));

                }
            }
            if (crit)
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
