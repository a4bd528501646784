/*
 * Checks that an Analog Output keeps written real values within a set resolution. Execute picks
 * the first Analog Output in the object list whose overridden flag is clear. It captures that
 * object's Out_Of_Service value, reads its priority slot 1, forces Out_Of_Service on, and calls
 * TestOneValue for four values in turn. TestOneValue writes each value at priority 1, then reads
 * Priority_Array index 1 and Present_Value back for comparison. Afterward the priority slot and
 * the saved Out_Of_Service are written back, whether or not the values passed.
 */
namespace Diagnostics
{
    using BaseLibrary;
    using BACnetLibrary;
    using System;
    using Reporters;
    using DiagnosticSupport;
    using GUILibrary;

    /// <summary>
    /// BITS_00030_FloatingPointResolution.
    /// </summary>
    public class BITS_00030_FloatingPointResolution : DiagnosticOld
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BITS_00030_FloatingPointResolution"/> class.
        /// </summary>
        /// <param name="bnm">bnm.</param>
        public BITS_00030_FloatingPointResolution(myTreeNode device)
            : base(device)
        {
            this.ConfigureDiagnosticLabels("BITS", "BIT00030", "Floating Point Resolution" );
        }

        /// <summary>
        /// Gets a value indicating whether is write diagnostic.
        /// </summary>
        protected override bool isWriteDiagnostic
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The execute.
        /// </summary>
        protected override void Execute()
        {
            if (!this.CheckWriteEnabled()) { return; }

            // The test depends on being able to write Out_Of_Service. It stops if the dependency
            // check against the BITS_01101 diagnostic fails.
            if (this.DependencyCheckFails("tpde00782", typeof(BITS_01101_OutǂOfǂService_Write_Check_For_COV)))
            {
                this.MarkDiagnosticSkipOrIgnoreAccordingToDeviceType("tpde00636 - Cannot complete test because it is dependent on being able to write to OOS flag", true);
                return;
            }

            this.ConfirmObjectListRead(false);
            this.ClearIncomingPacketQueue();

            BO_AnalogOutput ao = null;
            bool found = false;

            // find one
            foreach (BACnetDatatypeObjectIdentifier i in ((BACnetPropertyTypeArray)this.device.propertyObjectList).values)
            {
                if (i.objectType == BACnetEnums.OBJECT_TYPE.ANALOG_OUTPUT)
                {
                    BO_AnalogOutput aor = new BO_AnalogOutput(device, i);
                    aor.ReadPropertyResp(PROPERTY_ID.STATUS_FLAGS);

                    // Objects with the overridden flag set are passed over, and objects of other
                    // types are never read.
                    if (!aor.propStatusFlags.Value.overridden)
                    {
                        ao = aor;
                        found = true;
                        break;
                    }
                }
            }

            if (!found)
            {
                this.MarkDiagnosticSkipOrIgnoreAccordingToDeviceType("No Analog Value BACnet Object, with no override flag, to test with. Test exiting", false);
                return;
            }

            this.ClearIncomingPacketQueue();

            // The restore step after the tests writes the first entry of this object's priority
            // array back at priority 1, which is the same slot read here and written by each test.
            this.ReadProperty(ao, PROPERTY_ID.PRIORITY_ARRAY, 1);

            // if it's overridden, we'll just erase all changes, so let's remember the current state.
            BACnetProperty preservedOOS = ao.outOfService;
            ao.ReadPropertyResp(PROPERTY_ID.OUT_OF_SERVICE); // make sure we get a proper response

            // Out_Of_Service is forced on before any value is written, and the captured value is
            // written back at the end.
            ao.WriteProperty( PROPERTY_ID.OUT_OF_SERVICE, new BACnetPropertyOutOfService(true));

            // does a float vary? completely or only in precision
            bool passed = this.TestOneValue(ao, 12.22)
                && this.TestOneValue(ao, 28.4)
                && this.TestOneValue(ao, 33.33)
                && this.TestOneValue(ao, 50.0);

            //  restore
            this.WritePresentValue(ao.propObjectID, ((BACnetPropertyTypeArray)(ao).priorityArray).values[0], 1, 3);

            ao.WriteProperty( PROPERTY_ID.OUT_OF_SERVICE,  preservedOOS);

            // On failure no mark is made here, because TestOneValue has already marked it. The &&
            // chain stops at the first failing value, so 50.0 is written only if the three earlier
            // values pass.
            if (passed) this.MarkDiagnosticSuccess();
        }

        /// <summary>
        /// The test one value.
        /// </summary>
        /// <param name="ao">The ao.</param>
        /// <param name="valuetotest">The valuetotest.</param>
        /// <returns>The <see cref="bool" />.</returns>
        private bool TestOneValue(BO_AnalogOutput ao, double valuetotest)
        {
            Reports.MessageTodo("m0903 - Set up variable resolution per model");
            // 1.1 is the resolution passed to Diagnostic.FloatAccurate for both readbacks, and it
            // also appears in the failure messages.
            double fresolution = 1.1;

            this.ClearIncomingPacketQueue();
            // now write back, will it take the new value, or round it off?
            BACnetInPacket pktIn = this.WritePresentValue(ao.propObjectID, new BACnetDatatypeReal(valuetotest), 1, 3);
            // Only a reply with an ERROR PDU type counts as a failed write. Any other reply goes
            // on to the readbacks.
            if (pktIn.messageAPDU.pduType == MessageTypeApp.PDU_TYPE.ERROR)
            {
                this.MarkDiagnosticFailed("tpde00080 - Could not write value");
                return false;
            }

            // The priority slot is compared first, then Present_Value. A device that stores the
            // value in slot 1 but reports a different Present_Value fails at the second check.
            pktIn = this.ReadProperty(ao.propObjectID, PROPERTY_ID.PRIORITY_ARRAY, 1 );
            if (!Diagnostic.FloatAccurate(pktIn.GetFloatFromPacket(), valuetotest, fresolution))
            {
                this.MarkDiagnosticFailed(String.Format("tpde00044 - Returned value outside of desired resolution of {0}, value written {1}, value read back {2}", fresolution, valuetotest, pktIn.GetFloatFromPacket()));
                return false;
            }

            pktIn = this.ReadProperty(ao.propObjectID, PROPERTY_ID.PRESENT_VALUE);
            if (!Diagnostic.FloatAccurate(pktIn.GetFloatFromPacket() , valuetotest, fresolution ))
            {
                this.MarkDiagnosticFailed("tpde00045 - Returned value outside of desired resolution of " + fresolution);
                return false;
            }

            return true;
        }
    }
}
