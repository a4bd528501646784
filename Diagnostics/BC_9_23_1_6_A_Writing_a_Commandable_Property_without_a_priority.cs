/*
 * Checks that an Analog_Output written without a priority holds the value in slot 16 of its
 * Priority_Array and in Present_Value. Execute returns unless writing is enabled and Write
 * Property Multiple is supported, then picks the first analog output whose Status_Flags do not
 * show overridden. It reads the 16 priority slots, writes NULL to every slot that holds a value,
 * and confirms that each slot then reads back. Next it writes 33.33 with no priority, compares
 * slot 16 and Present_Value against it, and confirms slots 1 to 15 are NULL. Finally it writes the
 * saved slot values back and marks success.
 */
using System;

using GUILibrary;
using DiagnosticSupport;
using GeneralLibrary;
using BACnetLibrary;
using BaseLibrary;

namespace Diagnostics
{
    /// <summary>
    /// Uses the DiagnosticNew base, which is built from the device node alone; no labels are
    /// configured here.
    /// </summary>
    public class BC_9_23_1_6_A_Writing_a_Commandable_Property_without_a_priority : DiagnosticNew
    {

        public BC_9_23_1_6_A_Writing_a_Commandable_Property_without_a_priority( myTreeNode deviceTreeNode) :
            base( deviceTreeNode)
        {
            approximateDurationSeconds = 4;
        }

        protected override bool isWriteDiagnostic { get { return true; } }

        protected override void Execute()
        {
            if (!CheckWriteEnabled())
                return;
            BACnetDatatypeObjectIdentifier BACnetObject;

            ConfirmProtocolServicesSupportedRead();
            if (!device.propertyProtocolServices.GetService(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_WRITE_PROP_MULTIPLE))
            { this.MarkDiagnosticIgnore("tpde00372 - Write Property Multiple not supported, ignoring test"); return; }

            BACnetObject = FindFirstDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT);


            // Walks the analog outputs one at a time with FindFirst/FindNext. The loop stops at
            // the first object whose overridden flag is false, or ends with BACnetObject null when
            // none qualifies.
            while (BACnetObject != null)
            {
                BO_AnalogOutput AO = new BO_AnalogOutput(device, BACnetObject);

                // Only the overridden bit of the returned Status_Flags decides whether this object
                // is used.
                BACnetPropertyStatusFlags flags = AO.ReadProperty(PROPERTY_ID.PROP_STATUS_FLAGS, -1, true, 3, "tpde00227") as BACnetPropertyStatusFlags;
                if (flags.Value.overridden == false)
                {
                    break;
                }

                BACnetObject = FindNextDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT);
            }
            if (BACnetObject == null)
            {
                // Whether a missing object counts as a skip or an ignore is decided by the base
                // class from the device type.
                MarkDiagnosticSkipOrIgnoreAccordingToDeviceType("tpde00209 - No Analog Output Object, that is not overridden or out-of-service, to test with. Test exiting");
                return;
            }

            BO_AnalogOutput tstBACnetObject = new BO_AnalogOutput(device, BACnetObject);


            // Now Test the Array
            for (int i = 1; i <= 16; i++)
            {
                // Reads slots 1 to 16 one by one. Any meta comment attached to a reply is recorded
                // as a failure, and the test stops after that slot, before anything has been
                // written.
                BACnetInPacket p = ReadProperty(tstBACnetObject, PROPERTY_ID.PROP_PRIORITY_ARRAY, i);
                if (p != null)
                    if (p.metaComments != null)
                        if (p.metaComments.commentList != null)
                            if (p.metaComments.commentList.Count > 0)
                            {
                                foreach (MetaCommentEntry mc in p.metaComments.commentList)
                                {
                                    MarkDiagnosticFailed("tpde01670 - " + mc.ToString());
                                }
                                return;
                            }
            }

            for (int ndx = 1; ndx <= 16; ndx++)
            {
                // values is zero-based, hence ndx - 1. A null entry means slot ndx was not
                // captured by the reads above and is reported as a program error.
                if (tstBACnetObject.priorityArray.values[ndx - 1] == null)
                { MarkDiagnosticProgramError("m2219"); return; }

                // Only slots that do not already hold NULL are written, each with NULL at priority
                // ndx.
                if (tstBACnetObject.priorityArray.values[ndx - 1].GetType() != typeof(BACnetDatatypeNull))
                {
                    BACnetInPacket resp = WritePresentValue(tstBACnetObject.propObjectID, new BACnetDatatypeNull(), ndx);
                    // The reply's PDU type is compared as a byte with the
                    // confirmed-service-response code, and a match ends the test as failed.
                    if ((byte)resp.messageAPDU.pduType == (byte)BACnetEnums.APDU_TYPE.CONFIRMED_SERVICE_RESPONSE)
                    {
                        MarkDiagnosticFailed("tpde00228 - Could not write NULL to all priorities");
                        return;
                    }
                }
            }

            //Now make sure we read back null out of all levels
            for (int ndx = 1; ndx <= 16; ndx++)
            {
                // Each slot must return a complex ack with a decodable first datatype; any other
                // reply fails the test.
                BACnetInPacket respNull = ReadProperty(tstBACnetObject.propObjectID, PROPERTY_ID.PROP_PRIORITY_ARRAY, ndx);
                if ((byte)respNull.messageAPDU.pduType == (byte)BACnetEnums.APDU_TYPE.COMPLEX_ACK)
                {
                    BACnetDatatype DT = respNull.GetBACnetApplicationDatatype(0);
                    if (DT == null)
                    {
                        MarkDiagnosticFailed("tpde00229 - Could not write NULL to all priorities");
                        return;
                    }
                }
                else
                {
                    MarkDiagnosticFailed("tpde00210 - Could not Null out the priority array");

                    return;
                }
            }

            // Number can't have too many decimal places
            double tstVal = 33.33;
            // Tolerance passed to FloatAccurate for both readbacks compared against 33.33.
            double resolution = 0.5;

            // Write ouput it will be given priority of 16.
            BACnetInPacket pkt = WritePresentValue(tstBACnetObject.propObjectID, new BACnetDatatypeReal(tstVal)); //writes priority 16


            // Uses the same byte comparison of the PDU type as the NULL writes above.
            if ((byte)pkt.messageAPDU.pduType == (byte)BACnetEnums.APDU_TYPE.CONFIRMED_SERVICE_RESPONSE)
            {
                MarkDiagnosticFailed("tpde00249 -  Could not write value");

                return;
            }

            //compare Priority 16, it should be the value we wrote as nothing else is written
            pkt = ReadProperty(tstBACnetObject.propObjectID, PROPERTY_ID.PROP_PRIORITY_ARRAY, 16);

            //Note we are using the Floating point accurate check here
            if (!Diagnostic.FloatAccurate(pkt.GetFloatFromPacket(), tstVal, resolution))
            {
                MarkDiagnosticFailed("tpde00211 - Returned value outside desired resolution of " + resolution.ToString());
                return;
            }

            //Compare presentvalue, We expect it to be the same as 16 as there is nothing else written.
            pkt = ReadProperty(tstBACnetObject.propObjectID, PROPERTY_ID.PROP_PRESENT_VALUE);
            if (!Diagnostic.FloatAccurate(pkt.GetFloatFromPacket(), tstVal, resolution))
            {
                MarkDiagnosticFailed("tpde00212 - Returned value outside desired resolution of " + resolution.ToString());
                return;
            }

            //lets read levels 1 through 15
            bool entriesMissing = false;
            // Slots 1 to 15 must all read NULL. Every non-NULL slot is reported before returning,
            // so a single run lists all of them.
            for (int ndx = 1; ndx < 16; ndx++)
            {
                BACnetInPacket respValue = ReadProperty(tstBACnetObject.propObjectID, PROPERTY_ID.PROP_PRIORITY_ARRAY, ndx);
                if (!(respValue.GetBACnetApplicationDatatype(0) is BACnetDatatypeNull))
                {
                    MarkDiagnosticFailed(string.Format("tpde00588 - There is a non-null entry in priority array[{0}] = {1}.", ndx, respValue.bacnetProperty.ToString())); ;
                    entriesMissing = true;

                }
            }

            if (entriesMissing)
                return;
            // restore the priority array
            for (int ndx = 1; ndx <= 16; ndx++)
            {
                // Writes each saved slot back at its own priority, NULL entries included; the
                // replies are not checked.
                WritePresentValue(tstBACnetObject.propObjectID, tstBACnetObject.priorityArray.values[ndx - 1], ndx);
            }

            MarkDiagnosticSuccess();
        }
    }
}
