using System;
using BACnetLibrary;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    ///  Sequence to verify command prioritization of Binary output
    /// </summary>
    class onhole0001_BC_7_3_1_3_B_CommandPrioritization : Diagnostic
    {
        public string helpString = "http://www.protocol-diagnostics.example/wiki/index.php?title=BC 7.3.1.3";

        public onhole0001_BC_7_3_1_3_B_CommandPrioritization(CommChannelBACnet bnm, myTreeNode device)
            : base(bnm, device)
        {
            ConfigureDiagnosticLabels("BC 135.1", "7.3.1.3-B", "Command Prioritization (Binary Output)", helpString);
        }

        protected override void Execute()
        {
            ConfirmObjectListRead(false);

            ClearIncomingPacketQueue();

            // Look for a suitable binary output object to play with
            BO_BinaryOutput objectToTest = null;
            bool found = false;

            // Make sure the device has no Objects that override the output
            foreach (BACnetDatatypeObjectIdentifier obj in ((BACnetPropertyTypeArray)device.propertyObjectList).values)
            {
                if (obj.objectType == BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_OUTPUT)
                {
                    BO_BinaryOutput candidate = new BO_BinaryOutput(device, obj);
                    candidate.ReadPropertyResp(PROPERTY_ID.PROP_STATUS_FLAGS);

                    if (candidate.propStatusFlags.Value.overridden == false)
                    {
                        objectToTest = candidate;
                        found = true;
                        break;
                    }
                }
            }

            if (found == false)
            {
                MarkDiagnosticSkippingTest("tpde00059 - No Analog Value BACnet Object, with no override flag, to test with. Test exiting");
                return;
            }

            // We need to zero the priority array. 

            // First note that many devices do not implement all 16 priorities for all objects.
            // Of those devices that do not implement all 16, many return an error when an unimplemented priority is read, some return NULL

            // Initially the priort array is empty, even though relinquish default might be set. 

            // Read the entire array, we need to understand what the status is.
            for (int i = 1; i <= 5; i++)
            {
                ReadProperty(objectToTest, PROPERTY_ID.PROP_PRIORITY_ARRAY, i);
            }

            // Write NULL to all elements in the array

            for (int i = 1; i <= 5; i++)
            {
                BACnetInPacket packet = WritePresentValue(objectToTest.propObjectID, new BACnetDatatypeNull(), i);

                if (packet.messageAPDU.pduType == APDUTypes.APDU_TYPE.PDU_TYPE_ERROR)
                {
                    MarkDiagnosticFailed("tpde00062 - Could not write NULL to all priorities");
                    return;
                }
            }

            // Read the array back and examine it again 
            for (int i = 1; i <= 5; i++)
            {
                BACnetInPacket packet = ReadProperty(objectToTest.propObjectID, PROPERTY_ID.PROP_PRIORITY_ARRAY, i);

                if (packet.messageAPDU.pduType == APDUTypes.APDU_TYPE.PDU_TYPE_COMPLEX_ACK)
                {
                    if (packet.GetBACnetApplicationDatatype(0) is BACnetDatatypeNull == false)
                    {
                        MarkDiagnosticFailed("tpde00063 - Could not write NULL to all priorities");
                        return;
                    }
                }
                else
                {
                    MarkDiagnosticFailed("tpde00072 - Could not read priority array back");
                    return;
                }
            }

            // then write the array

            int lowerPriority = 1;
            int thisPriority = 3;
            int higherPriority = 5;

            bool valueAtLowerPriority = true;
            bool valueAtThisPriority = false;
            bool valueAtHigherPriority = true;

            // write to priority array element higherPriority
            BACnetInPacket packetCheck;

            packetCheck = WritePresentValue(objectToTest.propObjectID, new BACnetDatatypeBoolean(valueAtHigherPriority), higherPriority);
            if (packetCheck.messageAPDU.pduType == APDUTypes.APDU_TYPE.PDU_TYPE_ERROR)
            {
                MarkDiagnosticFailed("tpde00081 - Could not write value");
                return;
            }

            // Check that the priority array element is as expected
            packetCheck = ReadProperty(objectToTest.propObjectID, PROPERTY_ID.PROP_PRIORITY_ARRAY, higherPriority);
            if (packetCheck.GetBooleanFromPacket() != valueAtHigherPriority)
            {
                MarkDiagnosticFailed("tpde00052 - Test returned wrong value");
                return;
            }

            // Check that the present Value is as expected
            packetCheck = ReadProperty(objectToTest.propObjectID, PROPERTY_ID.PROP_PRESENT_VALUE, -1);
            if (packetCheck.GetBooleanFromPacket() != valueAtHigherPriority)
            {
                MarkDiagnosticFailed("tpde00053 - Test returned wrong value");
                return;
            }
            // Read it element by element (note priority array element 1 is the highest)
            for (int i = 1; i <= 5 /*depends on the device, specified in the PICS */; i++)
            {
                if (i != higherPriority)
                {
                    // Note that some devices, if nothing is set, will return an error of object access deined.
                    packetCheck = ReadProperty(objectToTest.propObjectID, PROPERTY_ID.PROP_PRIORITY_ARRAY, i);
                    packetCheck.GetNullFromPacket();
                }
            }


            // write to priority array element thisPriority
            packetCheck = WritePresentValue(objectToTest.propObjectID, new BACnetDatatypeBoolean(valueAtThisPriority), thisPriority);
            if (packetCheck.messageAPDU.pduType == APDUTypes.APDU_TYPE.PDU_TYPE_ERROR)
            {
                MarkDiagnosticFailed("tpde00082 - Could not write value");
                return;
            }

            // Check that the priority array element is as expected
            packetCheck = ReadProperty(objectToTest.propObjectID, PROPERTY_ID.PROP_PRIORITY_ARRAY, thisPriority);
            if (packetCheck.GetBooleanFromPacket() != valueAtThisPriority)
            {
                MarkDiagnosticFailed("tpde00054 - Test returned wrong value");
                return;
            }
            // Check that the present Value is as expected
            packetCheck = ReadProperty(objectToTest.propObjectID, PROPERTY_ID.PROP_PRESENT_VALUE, -1);
            if (packetCheck.GetBooleanFromPacket() != valueAtThisPriority)
            {
                MarkDiagnosticFailed("tpde00055 - Test returned wrong value");
                return;
            }

            // Read it element by element (note priority array element 1 is the highest)
            for (int i = 1; i <= 5 /*depends on the device, specified in the PICS */; i++)
            {
                if (i != higherPriority)
                {
                    if (i != thisPriority)
                    {
                        // Note that some devices, if nothing is set, will return an error of object access deined.
                        packetCheck = ReadProperty(objectToTest.propObjectID, PROPERTY_ID.PROP_PRIORITY_ARRAY, i);
                        packetCheck.GetNullFromPacket();
                    }
                }
            }

            // write to priority array element lowerPriority
            packetCheck = WritePresentValue(objectToTest.propObjectID, new BACnetDatatypeBoolean(valueAtLowerPriority), lowerPriority);
            if (packetCheck.messageAPDU.pduType == APDUTypes.APDU_TYPE.PDU_TYPE_ERROR)
            {
                MarkDiagnosticFailed("tpde00083 - Could not write value");
                return;
            }

            // Check that the priority array element is as expected
            packetCheck = ReadProperty(objectToTest.propObjectID, PROPERTY_ID.PROP_PRIORITY_ARRAY, lowerPriority);
            if (packetCheck.GetBooleanFromPacket() != valueAtHigherPriority)
            {
                MarkDiagnosticFailed("tpde00056 - Test returned wrong value");
                return;
            }

            // Check that the present Value is as expected
            packetCheck = ReadProperty(objectToTest.propObjectID, PROPERTY_ID.PROP_PRESENT_VALUE, -1);
            if (packetCheck.GetBooleanFromPacket() != valueAtHigherPriority)
            {
                MarkDiagnosticFailed("tpde00057 - Test returned wrong value");
                return;
            }

            // Read it element by element (note priority array element 1 is the highest)
            for (int i = 1; i <= 5 /*depends on the device, specified in the PICS */; i++)
            {
                if (i != higherPriority)
                {
                    if (i != thisPriority)
                    {
                        if (i != lowerPriority)
                        {
                            // Note that some devices, if nothing is set, will return an error of object access deined.
                            packetCheck = ReadProperty(objectToTest.propObjectID, PROPERTY_ID.PROP_PRIORITY_ARRAY, i);
                            packetCheck.GetNullFromPacket();
                        }
                    }
                }
            }
            


            // no writing this back, there is no backup facility.
            // But we do need to remove these overrides as best we can.

            for (int i = 1; i <= 5; i++)
            {
                WritePresentValue(objectToTest.propObjectID, ((BACnetPropertyTypeArray)objectToTest.priorityArray).values[i - 1], i);
            }

            MarkDiagnosticSuccess();
        }
    }
}
