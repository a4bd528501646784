/*
 * Checks that every object type the device says it supports is backed by at least one object. It
 * also checks that a sample object of each type answers reads of every property the device's
 * protocol revision marks as required. Execute reads the revision, the object list and
 * Protocol_Object_Types_Supported, then takes the first listed object of each type and hands it to
 * ReadAllRequiredPropertiesOfThisObject. That method returns false if any required read fails.
 * Log_Buffer is read with ReadRange and Object_List through the object itself. A schedule object
 * must answer for at least one of Weekly_Schedule and Exception_Schedule.
 */
using BACnetLibrary;
using System;
using System.Collections.Generic;
using BaseLibrary;
using GUILibrary;
using Reporters;
using System.ComponentModel.Design;
using System.Linq;

namespace Diagnostics
{
    /// <summary>
    /// Pairs an object type with a property identifier; ToString joins the EnumToDescription text
    /// of each with a dot.
    /// </summary>
    public class BACnetObjectTypePropertyTypePair
    {
        public BACnetEnums.OBJECT_TYPE bacnetObject;
        public PROPERTY_ID bacnetProperty;
        public BACnetObjectTypePropertyTypePair(BACnetEnums.OBJECT_TYPE bacnetObjectType, PROPERTY_ID bacnetPropertyType)
        {
            bacnetObject = bacnetObjectType;
            bacnetProperty = bacnetPropertyType;
        }
        public override string ToString()
        {
            return bacnetObject.EnumToDescription() + "." + bacnetProperty.EnumToDescription();
        }
    }
    /// <summary>
    /// Same pairing but holding a concrete object, so the text names that object rather than only
    /// its type.
    /// </summary>
    public class BACnetObjectPropertyTypePair
    {
        public BACnetObject bacnetObject;
        public PROPERTY_ID bacnetProperty;
        public BACnetObjectPropertyTypePair(BACnetObject bacnetObject, PROPERTY_ID bacnetPropertyType)
        {
            this.bacnetObject = bacnetObject;
            bacnetProperty = bacnetPropertyType;
        }
        public override string ToString()
        {
            return bacnetObject.ToString() + "." + bacnetProperty.EnumToDescription();
        }
    }
    /// <summary>
    /// Holds an object and a list of its properties. ToString gives the object, a dot, then the
    /// property IDs separated by ", " with the trailing separator trimmed. For example, properties
    /// A and B give "Obj.A, B", and an empty list gives "Obj.".
    /// </summary>
    public class BACnetObjectPropertyListPair
    {
        public BACnetObject bacnetObject;
        public List<BACnetProperty> bacnetPropertyList;
        public BACnetObjectPropertyListPair(BACnetObject bacnetObject)
        {
            this.bacnetObject = bacnetObject;
            bacnetPropertyList = bacnetPropertyList = new List<BACnetProperty>();
        }
        public override string ToString()
        {
            string rslt = bacnetObject.ToString() + ".";
            foreach (BACnetProperty prp in bacnetPropertyList)
            {
                rslt = rslt + prp.propertyID.ToString() + ", ";
            }
            return rslt.TrimEnd(new char[] { ',', ' ' });
        }
    }

    public class DiagnosticBIT00029RequiredPropertiesCheck : Diagnostic
    {
        public string helpString = "http://wiki.diagtool.example/index.php?title=BIT00029";
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="bnm">Standard component belonging to this diagnostic.</param>
        public DiagnosticBIT00029RequiredPropertiesCheck(BACnetLibrary.CommChannelBACnet bnm, GUILibrary.myTreeNode device)
            : base(bnm, device)
        {
            Reports.MessageTodo("m1070 - add Property list for revision 15++?", ReleaseTarget.INITIAL);
            // Setup the labels for this Diagnostic.
            base.ConfigureDiagnosticLabels("BITS", "BIT00029", "Check that each Object contains all required properties", helpString);
            approximateDurationSeconds = 8;
        }
        /// <summary>
        /// This reads all the required properites of one object by object type as defined in the BACnet spec
        /// </summary>
        /// <param name="boj">Object to be read</param>
        /// <param name="bacnetRevision">Revision of this device</param>
        /// <returns>True if all are read</returns>
        private bool ReadAllRequiredPropertiesOfThisObject(BACnetDatatypeObjectIdentifier boj, uint bacnetRevision)
        {
            // allOK starts true and only ever turns false; each failure is also marked on its own,
            // so the caller gets both the detail and the summary result.
            bool allOK = true;
            // recipientsCount counts weekly or exception schedule reads that returned no error;
            // isScheduleObject records that this object is a schedule.
            int recipientsCount = 0;
            bool isScheduleObject = false;
            // The required list depends on both the object type and the protocol revision, so the
            // same type can yield different lists on different devices.
            List<PROPERTY_ID> list = BACnetObject.PropertiesRequired(boj.objectType, bacnetRevision);
            List<BACnetObjectTypePropertyTypePair> bname = new List<BACnetObjectTypePropertyTypePair>();
            foreach (PROPERTY_ID id in list)
                bname.Add(new BACnetObjectTypePropertyTypePair(boj.objectType, id));
            // LogStepIn indents the messages for this object until LogStepOut below, which is
            // reached on every path except the ProgrammingException rethrow.
            LogStepIn();
            // Send a packet for each BACnet Property returned
            foreach (BACnetObjectTypePropertyTypePair bop in bname)
            {
                // Log_Buffer is read with ReadRange by position, asking for one record starting at
                // index 1, instead of a whole-property ReadProperty.
                if (bop.bacnetProperty == PROPERTY_ID.PROP_LOG_BUFFER)
                {
                    try
                    {
                        Log("ReadRange " + bop.bacnetObject.ToString() + " - " + bop.bacnetProperty.ToString());
                        BACnetObject obj = BACnetObject.Factory(device, boj);
                        obj.parentDevice = device;
                        BACnetLibrary.RespType rslt = obj.ReadRangePosition(bop.bacnetProperty, 1, 1);
                        if (rslt is RespTypeError)
                        {
                            // A services-class OPERATIONAL_PROBLEM error is accepted only when the
                            // log holds no records; any other error fails the read.
                            if (rslt.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_SERVICES, MessageTypeApp.ERROR_CODE.ERROR_CODE_OPERATIONAL_PROBLEM, out string msg))
                            {
                                Log("ReadRange returns OPERATIONAL_PROBLEM, this is acceptable if the buffer is empty. Checking buffer count.");
                                uint? rsltCount = obj.ReadPropertyUint(PROPERTY_ID.PROP_RECORD_COUNT);
                                if (rsltCount == null)
                                {
                                    MarkDiagnosticFailed(Diagnostic.cm_GenError("tpde01614", "Could not read Count", obj, PROPERTY_ID.PROP_COUNT));
                                    allOK = false;
                                }
                                else
                                {
                                    // A record count of 0 passes. A count of 5 with the same error
                                    // fails with tpde01615.
                                    if(rsltCount == 0)
                                    {
                                        Log("Count is 0 so we are allowing test to pass.");
                                    }
                                    else
                                    {
                                        MarkDiagnosticFailed(Diagnostic.cm_GenError("tpde01615", "Count is not 0. ReadRange should have succeeded. Test fails.", obj, PROPERTY_ID.PROP_COUNT));
                                        allOK = false;
                                    }
                                }
                            }
                            else
                            {
                                MarkDiagnosticFailed($"tpde01422 - Could not ReadRange {boj.ToString()}.{bop.bacnetProperty}, error is [{rslt}]");
                                allOK = false;
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        // Any exception in the ReadRange branch, including from the record-count
                        // read, is wrapped and aborts the whole diagnostic instead of counting as
                        // one failed property.
                        throw new BaseLibrary.ProgrammingException("m1769", e);
                    }
                }
                else
                {
                    //Send a property read request and wait for a result
                    try
                    {
                        Log("Reading " + bop.bacnetObject.ToString() + " - " + bop.bacnetProperty.ToString());

                        BACnetLibrary.RespType rslt;
                        // The Object List is read through the object itself.
                        if (bop.bacnetProperty == PROPERTY_ID.PROP_OBJECT_LIST)
                        {
                            // Object_List is read through the established object. A throw counts
                            // as a failure, while a normal return moves straight on, and the
                            // continue skips the schedule bookkeeping below.
                            BACnetObject obj = device.EstablishObject(boj);
                            try
                            {
                                BACnetProperty propertyAsRead = obj.ReadProperty(bop.bacnetProperty, -1, false, 3u, "tpde00227");
                            }
                            catch
                            {
                                MarkDiagnosticFailed($"tpde01702 - Failed trying to read {cm_ObjectPropertyPair(obj, bop.bacnetProperty)}"); allOK = false;
                            }
                            continue;
                        }
                        Reports.MessageTodo("m2657 - when the device_address_binding list gets too long, this fails.", new DateTime(2020, 11, 4));

                        rslt = device.ReadProperty(boj, bop.bacnetProperty);
                        if (rslt is RespTypeError)
                        {
                            // For a schedule, an error on Exception_Schedule or Weekly_Schedule is
                            // not a failure by itself; the pair is judged after the loop.
                            if (bop.bacnetObject == BACnetEnums.OBJECT_TYPE.OBJECT_SCHEDULE && (bop.bacnetProperty == PROPERTY_ID.PROP_EXCEPTION_SCHEDULE || bop.bacnetProperty == PROPERTY_ID.PROP_WEEKLY_SCHEDULE))
                            {
                                // A missing schedule is acceptable here, it is checked below.
                            }
                            else
                            {
                                MarkDiagnosticFailed($"tpde01009 - Could not read object {boj.ToString()} property {bop.bacnetProperty}");
                                allOK = false;
                            }
                        }

                        // Special case for schedule objects
                        if (bop.bacnetObject == BACnetEnums.OBJECT_TYPE.OBJECT_SCHEDULE)
                        {
                            // At least one of the weekly and exception schedules must be present.
                            if (!(rslt is RespTypeError) && (bop.bacnetProperty == PROPERTY_ID.PROP_WEEKLY_SCHEDULE || bop.bacnetProperty == PROPERTY_ID.PROP_EXCEPTION_SCHEDULE))
                                ++recipientsCount;
                            // This is set on every property of a schedule object, so it is true
                            // after the first iteration for that object.
                            isScheduleObject = true;
                        }

                    }
                    catch
                    {
                        // An exception on the ordinary read path counts as a failed read of that
                        // property, and the loop goes on with the next property.
                        MarkDiagnosticFailed($"tpde00615 - Failed trying to read {boj.ToString()} property {bop.bacnetProperty}");
                        allOK = false;
                    }
                }
            }
            // Did we identify a schedule object, but did not see any of the associated properties?
            if (isScheduleObject && recipientsCount == 0)
            {
                // For example, errors on both schedule properties leave the count at 0 and fail
                // here, while one successful read makes it 1 and passes.
                this.MarkDiagnosticFailed("tpde01626 - Schedule Object is missing both EXCEPTION_SCHEDULE as well as WEEKLY_SCHEDULE");
                allOK = false;
            }
            LogStepOut();
            return allOK;
        }
        //*************************************************
        protected override void Execute()
        {
            bool allOK = true;
            // Step 1 - Confirm Object List is at least known
            uint deviceBACnetRevision = ConfirmProtocolRevisionRead();

            Log("Confirming Object List has been read");

            // The object list must be known before the lookup below, which searches
            // device.propertyObjectList.
            ConfirmObjectListRead();

            // This is set when a supported type has no object to test, and it suppresses the final
            // verdict.
            bool anyUntestedProps = false;

            // Here we read the Supported Object Types of the device
            BACnetOutPacket opktGetObjectTypes = new BACnetOutPacket(device, device.bacnetDeviceObject.propObjectID, PROPERTY_ID.PROP_PROTOCOL_OBJECT_TYPES_SUPPORTED);
            RespType rslt;
            byte invokeID0;

            // Write the packet and send it
            invokeID0 = opktGetObjectTypes.EncodeAndSendConfirmedServicePacket(null);
            // Wait for response
            rslt = WaitForResponse(invokeID: invokeID0);
            // If the supported types cannot be read, the failure is marked and no object is
            // checked.
            if (rslt is RespTypeError)
                MarkDiagnosticFailed(cm_GenErrorResponse("tpde01273", "Could not read", device.bacnetDeviceObject, PROPERTY_ID.PROP_PROTOCOL_OBJECT_TYPES_SUPPORTED, rslt));
            else
            {
                // A reply that decodes as some other property is treated as a programming fault
                // rather than a device failure.
                BACnetPropertyObjectTypesSupported supportedTypes = rslt.GetBACnetProperty() as BACnetPropertyObjectTypesSupported;

                if (supportedTypes == null)
                    throw new ProgrammingException("tpde00328 - Did not receive the right response");

                // For each supported Object type do the following:
                foreach (BACnetEnums.OBJECT_TYPE ot in supportedTypes.objectTypesSupportedList)
                {
                    // Get an object of type ot and list all required properties, then read each property
                    BACnetDatatype bojectA = device.propertyObjectList.values.FirstOrDefault(d => (d as BACnetDatatypeObjectIdentifier).objectType == ot);
                    // Only the first listed object of each type is tested; a type with no object
                    // is recorded as skipped.
                    if (bojectA == null)
                    {
                        MarkDiagnosticSkippingTest($"tpde01010 - Device does not contain an object of type {ot}. Skipping ");
                        anyUntestedProps = true;
                    }
                    else
                    {
                        // Read all the required properties of this object
                        if (!ReadAllRequiredPropertiesOfThisObject(bojectA as BACnetDatatypeObjectIdentifier, deviceBACnetRevision))
                        {
                            allOK = false;
                        }
                    }
                }

                // With any type skipped, neither success nor the summary failure is marked, though
                // per-property failures already recorded remain. For example, type A missing and
                // type B failing a read leaves B's failure and A's skip, with no "Test fails."
                if (anyUntestedProps)
                {
                    return;
                }
                else
                {
                    if (allOK)
                        this.MarkDiagnosticSuccess();
                    else
                        this.MarkDiagnosticFailed("Test fails.");
                }
            }
        }
    }
}
