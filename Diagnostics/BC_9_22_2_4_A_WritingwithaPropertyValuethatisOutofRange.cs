/*
 * Tests how an Analog Output answers a Present_Value write of a given real value; variants A to E
 * differ only in that value. Each subclass sets its labels and overrides Execute to pass its own
 * number into the shared ExecuteA. ExecuteA checks device support, takes the first Analog Output,
 * places it Out_Of_Service if it was not already, saves Priority_Array slot 1 and writes the
 * value. The reply is then judged as an Error PDU, a Reject PDU or an accepted write. Each path
 * after the Out_Of_Service write sets that property back to false when this run set it true.
 */
namespace Diagnostics
{
    using System;
    using BACnetLibrary;
    using DiagnosticSupport;
    using GUILibrary;
    using Reporters;


    /// <summary>
    /// BC_9_22_2_4_WritingwithaPropertyValuethatisOutofRange
    /// </summary>
    public class BC_9_22_2_4_B_WritingwithaPropertyValuethatisOutofRange : BC_9_22_2_4_A_WritingwithaPropertyValuethatisOutofRange
    {
        public BC_9_22_2_4_B_WritingwithaPropertyValuethatisOutofRange(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.22.2.4-B", "Writing with a Property Value that is possibly just Out of Range");
            isWriteDiagnostic = true;
        }

        protected override void Execute()
        {
            // Variant B runs the shared routine with 65537 as the value written.
            ExecuteA(65537);
        }
    }

    /// <summary>
    /// Variant C is identical to B except for the value passed to ExecuteA.
    /// </summary>
    public class BC_9_22_2_4_C_WritingwithaPropertyValuethatisOutofRange : BC_9_22_2_4_A_WritingwithaPropertyValuethatisOutofRange
    {
        public BC_9_22_2_4_C_WritingwithaPropertyValuethatisOutofRange(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.22.2.4-C", "Writing with a Property Value that is possibly just in Range");
            isWriteDiagnostic = true;
        }

        protected override void Execute()
        {
            // Variant C writes 65534.
            ExecuteA(65534);
        }
    }
    public class BC_9_22_2_4_D_WritingwithaPropertyValuethatisOutofRange : BC_9_22_2_4_A_WritingwithaPropertyValuethatisOutofRange
    {
        public BC_9_22_2_4_D_WritingwithaPropertyValuethatisOutofRange(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.22.2.4-D", "Writing with a Property Value that is hopefully just in Range");
            isWriteDiagnostic = true;
        }

        protected override void Execute()
        {
            // Variant D writes 32767.
            ExecuteA(32767);
        }
    }
    public class BC_9_22_2_4_E_WritingwithaPropertyValuethatisOutofRange : BC_9_22_2_4_A_WritingwithaPropertyValuethatisOutofRange
    {
        public BC_9_22_2_4_E_WritingwithaPropertyValuethatisOutofRange(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.22.2.4-E", "Writing with a Property Value that is hopefully just in Range");
            isWriteDiagnostic = true;
        }

        protected override void Execute()
        {
            // Variant E writes 99.
            ExecuteA(99);
        }
    }
    public class BC_9_22_2_4_A_WritingwithaPropertyValuethatisOutofRange : Diagnostic
    {
        public BC_9_22_2_4_A_WritingwithaPropertyValuethatisOutofRange(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.22.2.4-A", "Writing with a Property Value that is Out of Range");
            isWriteDiagnostic = true;
            // Estimated seconds per tested object, with a separate, larger estimate for MS/TP
            // networks.
            approximateDurationSecondsPerObject = 2;
            approximateDurationSecondsPerObjectMSTP = 8;
        }

        protected override void Execute()
        {
            // Variant A writes -2,333,143.86, the value given here in exponent form.
            this.ExecuteA(-2.33314386E+6);
        }

        /// <summary>
        /// Shared body for every variant: testValue is wrapped in a BACnetDatatypeReal and written
        /// to Present_Value of the first Analog Output, and the reply decides the result. Every
        /// path through the loop body returns, so only that first object is tested.
        /// </summary>
        protected void ExecuteA(double testValue)
        {
            if (!CheckWriteEnabled())
            {
                return;
            }

            Log("This test writes a large value to AO present value, expecting a Reject Message, (Out of Range).");

            Log("Confirming Object Types supported list has been read");
            // The supported object type list must be read before the isSupported lookup below. A
            // failed read fails the test rather than ignoring it.
            if (!device.ConfirmObjectTypesSupportedRead(false))
            {
                MarkDiagnosticFailed("tpde00107 - Could not read Object Types Supported list");
                return;
            }

            if (!device.propertyObjectTypesSupported.isSupported(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT))
            {
                MarkDiagnosticIgnore("tpde00108 - This device does not support AO Object Types. Ignoring test.");
                return;
            }

            // The list of all Analog Outputs is built to size the duration check. A true result
            // from CheckDurationPerObject ends the run here.
            CandidateBuilder candidates = new CandidateBuilder(this.device);
            candidates.AddAllObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT);
            if (CheckDurationPerObject(candidates.candidateObjectIDlist.Count))
            {
                return;
            }

            var objID = FindFirstDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT);
            if (objID == null)
            {
                MarkDiagnosticSkipOrIgnoreAccordingToDeviceType("tpde00183 - Cannot find a suitable object to test with");
                return;
            }

            while (objID != null)
            {
                var ao = new BO_AnalogOutput(this.device, objID);
                Diagnostic.Log(string.Format("Testing with BACnet Object [{0}]", ao));

                // Holds the current Out_Of_Service value. When it is false, the test sets the
                // property true here and each later exit writes false back. When it is already
                // true, nothing is restored.
                bool needToRestoreOOS = ao.ReadProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, -1, false, 3, "tpde00227").ToBool();
                if (!needToRestoreOOS)
                {
                    Log(string.Format("Placing [{0}] Out-Of-Service", ao));
                    ao.WriteProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, new BACnetDatatypeBoolean(true));
                }
                else
                {
                    Log(string.Format("[{0}] already Out-Of-Service", ao));
                }

                // Save original value
                var origValue = ao.ReadBACnetData(PROPERTY_ID.PROP_PRIORITY_ARRAY, 1, false);
                // The value in Priority_Array slot 1 is saved before the write. Without it there
                // is nothing to compare or restore, so the test fails after undoing
                // Out_Of_Service.
                if (origValue == null)
                {
                    MarkDiagnosticFailed("tpde00184 - Could not save current parameter");
                    if (!needToRestoreOOS)
                    {
                        ao.WriteProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, new BACnetDatatypeBoolean(false));
                    }
                    return;
                }

                Reports.MessageTodo("m1350 - Reimplement the double test - Make sure EVB NAK's it (another diagnostic?)");
                // Example: variant E passes 99, so a Real of 99 is written. The 1 passed to
                // WritePresentValue is the same number as the Priority_Array slot saved above.
                BACnetDatatypeReal testValueDatatype = new BACnetDatatypeReal(testValue);
                Log(string.Format("Writing [{0}] to [{1}]", testValueDatatype, ao));
                RespType writePresentValueResult = ao.WritePresentValue(testValueDatatype, 1, true, false, 3);

                RespTypeErrorPDU errorPDU = writePresentValueResult as RespTypeErrorPDU;
                if (errorPDU != null)
                {
                    // Only Error class Property with code Value_Out_Of_Range is accepted; any
                    // other Error PDU fails the test.
                    if ((errorPDU.errorClass != MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY) || (errorPDU.errorCode != MessageTypeApp.ERROR_CODE.ERROR_CODE_VALUE_OUT_OF_RANGE))
                    {
                        MarkDiagnosticFailed("tpde00185 - Wrong Error PDU " + errorPDU.ToString());
                        if (!needToRestoreOOS)
                        {
                            ao.WriteProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, new BACnetDatatypeBoolean(false));
                        }
                        return;
                    }

                    Log(string.Format("Acceptable Error PDU [{0}] returned", errorPDU));

                    if (!needToRestoreOOS)
                    {
                        Log(string.Format("Restoring Out-Of-Service"));
                        ao.WriteProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, new BACnetDatatypeBoolean(false));
                    }

                    // Even with an acceptable error, slot 1 of Priority_Array must still equal the
                    // saved value, showing that the refused write changed nothing.
                    Log("Confirming that the original value was not overwritten");
                    BACnetDatatype writeTestResult = ao.ReadBACnetData(PROPERTY_ID.PROP_PRIORITY_ARRAY, 1, false);

                    if (!origValue.Equals(writeTestResult))
                    {
                        MarkDiagnosticFailed(string.Format("The original value of [{0}] has been overwritten by the test value [{1}]", origValue, writeTestResult));
                        return;
                    }

                    MarkDiagnosticSuccess();
                    return;
                }

                RespTypeRejectPDU rejectPDU = writePresentValueResult as RespTypeRejectPDU;
                if (rejectPDU != null)
                {
                    // A Reject reply is acceptable only from devices reporting a protocol revision
                    // below 4. Revision 4 or later fails here.
                    if (ConfirmProtocolRevisionRead(false) >= 4)
                    {
                        // Error! Protocol Revision must be less than 4 to use with a Reject PDU, i.e Obsolete
                        MarkDiagnosticFailed("tpde00186 - Reject PDUs are only allowed with Protocol Revision < 4");
                        if (!needToRestoreOOS)
                        {
                            ao.WriteProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, new BACnetDatatypeBoolean(false));
                        }
                        return;
                    }

                    // The reject reason must be Parameter_Out_Of_Range for a pass.
                    if (rejectPDU._rejectReason != APDURejectPDU.REJECT_REASON.REJECT_REASON_PARAMETER_OUT_OF_RANGE)
                    {
                        MarkDiagnosticFailed("tpde00187 -Invalid Reject Reason");
                        if (!needToRestoreOOS)
                        {
                            ao.WriteProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, new BACnetDatatypeBoolean(false));
                        }
                        return;
                    }

                    if (!needToRestoreOOS)
                    {
                        ao.WriteProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, new BACnetDatatypeBoolean(false));
                    }

                    MarkDiagnosticSuccess();
                    return;
                }

                // This point is reached when the write was accepted. The device must then report a
                // Real Present_Value close to the test value.
                BACnetDatatype readBackData = ao.ReadApplicationData(PROPERTY_ID.PROP_PRESENT_VALUE);
                BACnetDatatypeReal readBackReal = ao.ReadApplicationData(PROPERTY_ID.PROP_PRESENT_VALUE) as BACnetDatatypeReal;
                if (readBackReal == null)
                {
                    MarkDiagnosticFailed("tpde00188 - Could not read back a valid real value for the AO being tested");
                    if (!needToRestoreOOS)
                    {
                        ao.WriteProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, new BACnetDatatypeBoolean(false));
                    }
                    return;
                }

                // The read-back value is compared with the written Real, using 0.1 as the
                // tolerance argument of FloatAccurate. A mismatch fails the test and writes the
                // saved slot value back with the same priority number.
                if (!Diagnostic.FloatAccurate((double)readBackReal.value, (double)testValueDatatype.ToReal(), 0.1))
                {
                    MarkDiagnosticFailed(string.Format("tpde00189 - Returned float not accurate, received {0} but expected {1}", Diagnostic.cm_ObjectPropertyValueWrite(ao, PROPERTY_ID.PROP_PRESENT_VALUE, readBackReal), testValueDatatype));

                    Log("Restore value " + origValue);
                    ao.WritePresentValue(origValue, 1, true, false, 3);
                    if (!needToRestoreOOS)
                    {
                        ao.WriteProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, new BACnetDatatypeBoolean(false));
                    }
                    return;
                }

                Log("Readback value matches test value");
                Log("Restore value " + origValue);
                // On a match, the saved value is written back before Out_Of_Service is restored.
                ao.WritePresentValue(origValue, 1, true, false, 3);

                Log(string.Format("Restoring Out-Of-Service"));
                if (!needToRestoreOOS)
                {
                    ao.WriteProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, new BACnetDatatypeBoolean(false));
                }

                MarkDiagnosticSuccess();
                return;
            }

            MarkDiagnosticSkippingTest("tpde00190 - Cannot find any suitable object to test with");
        }
    }
}
