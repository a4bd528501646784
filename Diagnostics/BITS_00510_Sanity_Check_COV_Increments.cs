/*
 * Checks that COV_Increment and COV_Period read back with plausible values, testing one object of
 * each supported type that can carry them. Execute runs the checks only when the confirmed COV
 * subscription diagnostic reports success. Each ExecuteType call reports its own ignore, skip or
 * failure and returns a pass flag. Execute ANDs these flags and marks overall success only if
 * every call returned true. When the property cannot be read, ExecuteType looks at whether
 * SUBSCRIBE_COV is declared and at the object's supportsCOVforPV flag to decide between failing
 * and only noting it.
 */
namespace Diagnostics
{
    using System;
    using GUILibrary;
    using BACnetLibrary;
    using DiagnosticSupport;
    using Reporters;

    public class BITS_00510_Sanity_Check_COV_Increments : DiagnosticNew
    {
        public BITS_00510_Sanity_Check_COV_Increments(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            approximateDurationSecondsPerObject = 12;
            approximateDurationSecondsPerObjectMSTP = 12;
        }

        /// <summary>
        /// Tests pid on the first suitable object of bacnetType found by a fresh CandidateBuilder.
        /// Returns true for an in-range value and for the cases that are only noted. Returns false
        /// for failures, for flagged values and when no object of the type is found, whether that
        /// is marked as a skip or an ignore.
        /// </summary>
        protected bool ExecuteType(BACnetEnums.OBJECT_TYPE bacnetType, PROPERTY_ID pid)
        {
            CandidateBuilder cb = new CandidateBuilder(device);
            Reports.MessageTodo("m1733 - Also make a long test that tests ALL candidate objects in the device (not just one of each type)", ReleaseTarget.Current);
            BACnetDatatypeObjectIdentifier objIDinDevice = cb.FindFirstSuitableObjectID(bacnetType);
            //Device does not support that Object Type, ignore and continue with remaining types
            if (objIDinDevice == null)
            {
                // A type counts as supported only if it appears in the device's supported object
                // type list. That decides between a skip (the type is supported but has no usable
                // object) and an ignore.
                bool typeSupported = false;
                foreach (BACnetEnums.OBJECT_TYPE ot in device.propertyObjectTypesSupported.objectTypesSupportedList)
                {
                    if (ot == bacnetType) typeSupported = true;
                }
                if (typeSupported)
                {
                    MarkDiagnosticSkippingTest($"tpde00150 - Could not find a suitable {bacnetType} object type to test against. Skipping.");
                }
                else MarkDiagnosticIgnore($"tpde00167 - Object type {bacnetType} not supported by this device, ignoring.");
                return false;
            }
            BACnetObjectWithPresentValue candidateObject = BACnetObjectWithPresentValue.Factory(device, objIDinDevice);
            Diagnostic.Log("Testing BACnet Object: " + candidateObject);

            BACnetProperty covIncrementProp = null;
            Diagnostic.Log("Reading COV increment");
            try
            {
                // Any exception from the read lands in the catch below. The outcome there depends
                // on whether SUBSCRIBE_COV is declared.
                covIncrementProp = (BACnetPropertyCOVincrement)candidateObject.ReadProperty(pid, -1, false, 3, "tpde00227");
            }
            catch (System.Exception ex)
            {
                // With SUBSCRIBE_COV declared, any read exception fails this property.
                if (ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SUBSCRIBE_COV))
                {
                    MarkDiagnosticFailed("tpde00040 - Failed to read COV increment: " + ex);
                    return false;
                }
                else
                {
                    if (ex is BACnetErrorException)
                    {
                        BACnetErrorException be = ex as BACnetErrorException;
                        //we are ok if this is an unknown property error
                        if (CheckErrorClassErrorCodeConsistency(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY))
                        {
                            MarkDiagnosticSuccess("tpde00041 - COV not supported, this is the correct error response: " + ex);
                            return true;
                        }
                        else
                        {
                            Reports.MessageTodo("m0630 - Is this exception OK? : " + ex);
                        }
                    }

                    return false;
                }
            }

            if (null == covIncrementProp)
            {
                if (ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SUBSCRIBE_COV))
                {
                    //did we actually determine COV support for this object? If the declaration supports Servises COV services we may not have checked support for this object
                    if (!candidateObject.supportsCOVforPV.HasValue)
                    {
                        MarkDiagnosticIgnore($"tpde01238 - Cannot read {Diagnostic.cm_ObjectPropertyPair(candidateObject, PROPERTY_ID.COV_Increment)}, but SUBSCRIBE_COV protocol service shows supported. Assuming other objects do support COV else service would not be indicated. Just noting.");
                    }
                    else if (candidateObject.supportsCOVforPV.Value)
                    {
                        //we did determine COV support for this object, so we fail the test
                        MarkDiagnosticFailed($"tpde01384 - Cannot read {Diagnostic.cm_ObjectPropertyPair(candidateObject, PROPERTY_ID.COV_Increment)}, but we determined that this Object supports SUBSCRIBE_COV in depencency check. Test Fails.");
                        return false;
                    }
                }
                else
                {
                    MarkDiagnosticIgnore($"tpde00483 - Cannot read {Diagnostic.cm_ObjectPropertyPair(candidateObject, PROPERTY_ID.COV_Increment)}, and SUBSCRIBE_COV protocol service not supported. Ignoring.");
                }

                // A missing property that was only noted returns true, so it does not block
                // overall success.
                return true;
            }

            Diagnostic.Log("COV increment is " + covIncrementProp);

            // The accepted range is 0.01 to 1000 inclusive. For example, -1 fails outright, 0 and
            // 0.005 are flagged as unrealistic, 1500 is flagged as too high, and 0.5 passes.
            // Flagged values also return false.
            if (covIncrementProp.ToReal() < 0)
            {
                MarkDiagnosticFailed("tpde00042 - COV increment cannot be less than 0");
                return false;
            }
            else if (covIncrementProp.ToReal() > 1000)
            {
                MarkDiagnosticNotBITSrecommended($"tpde00066 - A COV increment of {covIncrementProp.ToReal()} for {bacnetType} is quite high. Please check");
                return false;
            }
            else if (covIncrementProp.ToReal() < .01)
            {
                MarkDiagnosticNotBITSrecommended($"tpde01239 - A COV increment of {covIncrementProp.ToReal()} for {bacnetType} is not realistic. Please check");
                return false;
            }
            //this is ONE of a set so do not mark overall success here.
            return true;

        }

        protected override void Execute()
        {
            //this is kindof a unique diagnostic. We have to check all of them
            //assume passing until we see failure (any failure makes the whole thing fail)
            bool passing = true;
            // ExecuteType's missing-object branch relies on this list to tell a skip from an
            // ignore.
            ConfirmObjectTypesSupportedRead();  //sets this.device.objectTypesSupported property

            //dependancy check
            diagNotification dependancyResult = CheckDependency(typeof(BC_9_10_1_1_Register_for_Confirmed_COV_Notifications));
            // Every dependency outcome other than success stops here, and a failed dependency is
            // reported as a skip rather than a failure.
            if (dependancyResult is diagNotificationIgnore)
            {
                MarkDiagnosticIgnore("tpde01689 - Dependency is ignored, ignoring this test too");
                return;
            }
            if (dependancyResult is diagNotificationSkipping)
            {
                MarkDiagnosticSkippingTest("tpde01690 - Dependency is skipped, skipping this test too");
                return;
            }
            if (dependancyResult is diagNotificationFail)
            {
                MarkDiagnosticSkippingTest("tpde01716 - Dependency failed, so we cannot continue with this test.");
                return;
            }
            if (!(dependancyResult is diagNotificationSuccess))
            {
                MarkDiagnosticProgramError("m2286 - Cannot continue with this diagnostic. Contact us please.");
                return;
            }

            CandidateBuilder cb = new CandidateBuilder(device);
            // Yields one object ID per supported type. Only its objectType is used, since
            // ExecuteType looks up its own object.
            cb.AddOneSampleObjectIDofEachSupportedType(null);

            //now find those Objects supporting COV
            foreach (BACnetDatatypeObjectIdentifier candidateObjectID in cb.candidateObjectIDlist)    //for each supported type
            {
                //add a check for COV support for each type
                if (BACnetObject.couldHaveProperty(candidateObjectID.objectType, PROPERTY_ID.COV_Increment))
                {
                    // &= does not short-circuit, so every type and property is still checked after
                    // an earlier false, and each check logs its own result.
                    passing &= ExecuteType(candidateObjectID.objectType, PROPERTY_ID.COV_Increment);
                }
                
                // A type that can carry both properties is tested twice, once for each property.
                if(BACnetObject.couldHaveProperty(candidateObjectID.objectType, PROPERTY_ID.COV_Period))
                {
                    passing &= ExecuteType(candidateObjectID.objectType, PROPERTY_ID.COV_Period);
                }
            }

            //test passes if every type is done
            if (passing) MarkDiagnosticSuccess();

        }


    }
}
