namespace Diagnostics
{
    using Reporters;
    using DiagnosticSupport;
    using BACnetLibrary;
    using System;
    using GUILibrary;

    /// <summary>
    /// BITS_00211_Ensure_Optional_Properties_not_implemented_according_to_RPMǂOPTIONAL_respond_as_unknown.
    /// </summary>
    public class BITS_00211_Ensure_Optional_Properties_not_implemented_according_to_RPMǂOPTIONAL_respond_as_unknown
       : DiagnosticNew
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BITS_00211_Ensure_Optional_Properties_not_implemented_according_to_RPMǂOPTIONAL_respond_as_unknown"/> class.
        /// </summary>
        /// <param name="bnm">bnm.</param>
        public BITS_00211_Ensure_Optional_Properties_not_implemented_according_to_RPMǂOPTIONAL_respond_as_unknown(myTreeNode device)
        : base(device)
        {
            this.approximateDurationSeconds = 7;
        }

        /// <summary>
        /// The execute.
        /// </summary>
        protected override void Execute()
        {
            // Without ReadPropertyMultiple the OPTIONAL request cannot be issued, so the test is
            // ignored rather than failed.
            if (!this.ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.READ_PROP_MULTIPLE))
            {
                // should have check for dependence on RPM 
                this.MarkDiagnosticIgnore("tpde01305 - Read Property Multiple not supported by this device. Test ignored.");
                return;
            }

            bool faild = false;
            // Must run before the loop, which passes the device's protocol revision to
            // PropertiesOptional to pick the optional properties for that revision.
            this.ConfirmProtocolRevisionRead(true);

            CandidateBuilder sel = new CandidateBuilder(this.device);
            // Each supported type is tested through a single sample object.
            sel.AddOneSampleObjectIDofEachSupportedType();

            foreach (BACnetDatatypeObjectIdentifier o in sel.candidateObjectIDlist)
            {
                try
                {
                    // we need to test each object separately with a different list

                    // one object at a time yields one list at a time
                    System.Collections.Generic.List<PROPERTY_ID> testProps = BACnetObject.PropertiesOptional(
                               o.objectType, this.device.protocolRevision.value.ToUInt());

                    // <11.7.1> compare against <12.20.1>, but first expand object to list.
                    Diagnostic.Log(String.Format("Issuing RPM-{0} for {1}", "OPTIONAL", o), true);
                    RespType response = this.device.ReadPropertyMultiple(o, PROPERTY_ID.OPTIONAL, false, false);
                    if (response is RespTypeError)
                    {
                            this.MarkDiagnosticFailed(Diagnostic.cm_ReadbackError("tpde01715", o, PROPERTY_ID.OPTIONAL, response));
                            faild = true;
                            continue; // try next object
                    }

                    ListReadAccessResultList result = response.bacnetInPacket.GetReadAccessResultList();
                    if (result == null)
                    {
                            // check device support, vs force into an rpm8 format
                            this.MarkDiagnosticFailed(String.Format("tpde01306 - Could not read Optional List for {0}", o));
                            faild = true;
                            continue;
                    }

                    // Only the first access result is used, since each request names a single
                    // object. Whatever stays in testProps after this loop is optional for the type
                    // but was not returned by the device. Remove drops only the first occurrence
                    // of a duplicate.
                    foreach (ReadAccessPropertyResult p in result.results[0].listOfResults)
                    {
                        // is the object's property also in my own list of known optional properties?
                        if (testProps.Contains(p.propertyId))
                        {
                            // remove from our list, so we can check what's left
                            testProps.Remove(p.propertyId);
                        }
                    }

                    // Push and Pop bracket each object's log steps. The continue statements above
                    // this point skip both, so they stay paired.
                    Diagnostic.LogStepInPush();

                    Diagnostic.Log("Reading all undefined Properties one at a time, expecting to see UNKNOWN_PROPERTY", true);
                    Diagnostic.LogStepIn();

                    foreach (PROPERTY_ID optionIDu in testProps)
                    {
                        Diagnostic.Log("Reading: " + optionIDu.ToString(), true);

                        RespType rt = (device.ReadProperty(o, optionIDu, -1, true, false, 5000, 3));

                        // 21-Oct-2016 new mandatory error code
                        if (rt.IsErrorPDUthatEquals(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY))
                        {
                            continue; // might be a good response!
                        }

                        this.MarkDiagnosticFailed(String.Format("tpde01307 - Optional Property {0} is not included in response to 'Read_Property_Multiple OPTIONAL'. No response expected to Read_Property. Test fails.", Diagnostic.cm_ObjectPropertyPair(o, optionIDu)));
                        faild = true;
                    }

                    Diagnostic.LogStepPop();
                }
                catch (Exception)
                {
                    throw;
                }
            }

            if (!faild) { this.MarkDiagnosticSuccess(); }
        }
    }
}
