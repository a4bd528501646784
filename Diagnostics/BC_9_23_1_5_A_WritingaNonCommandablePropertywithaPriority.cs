/*
 * Runs a Write Property Multiple test on six object types, each paired with four option-flag
 * combinations. For every object found on the device, it writes Present_Value at priority 3 and
 * reads it back to confirm the device stored it. Execute first checks that writes are enabled and
 * that the device lists Write Property Multiple as supported, then passes that service code to
 * WriteCommandable. For each object it may set Out_Of_Service, saves the original value, runs two
 * write-and-verify passes, and then restores the object. The first mismatch fails the test and
 * stops the loop.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using GUILibrary;

using BACnetLibrary;
using GeneralLibrary;
using DiagnosticSupport;
using Diagnostics;


namespace Diagnostics
{
    public class BC_9_23_1_5_A_WritingaNonCommandablePropertywithaPriority : Diagnostic
    {

        public string helpString = "http://www.testwiki.example/wiki/index.php?title=BC 9.23.1.5";


        /// <summary>
        /// Passes the app manager, channel and device node to the base class, then sets the
        /// standard, clause, title and help text labels for this test.
        /// </summary>
        public BC_9_23_1_5_A_WritingaNonCommandablePropertywithaPriority(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode) :
            base(apm, bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.23.1.5", "Write Property Multiple - a Non-Commandable Property with a Priority", helpString);
        }

        /// <summary>
        /// Marks this diagnostic as one that changes device state; Execute still calls
        /// CheckWriteEnabled itself and returns at once if that check is false.
        /// </summary>
        protected override bool isWriteDiagnostic { get { return true; } }

        protected override void Execute()
        {

            if (!CheckWriteEnabled())
                return;

            // Called just before the GetService check, which reads from
            // device.propertyProtocolServices; if Write Property Multiple is not listed, the test
            // is marked ignored rather than failed and ends.
            ConfirmProtocolServicesSupportedRead();
            if (!device.propertyProtocolServices.GetService(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_WRITE_PROP_MULTIPLE))
            { this.MarkDiagnosticIgnore("tpde00371 - Write Property Multiple not supported, ignoring test"); return; }

            WriteCommandable(APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_WRITE_PROP_MULTIPLE);
        }
        /// <summary>
        /// Builds 24 candidate descriptors (six object types times four flag sets) and tests, in
        /// list order, every one that resolves to an object on the device; svc selects the service
        /// for the test writes, while the restore writes use the other
        /// WriteBACnetPropertyPrioritized overload or WriteBACnetPropertyResp.
        /// </summary>
        public void WriteCommandable(APDUConfirmedService.CONFIRMED_SERVICE svc)//tpot00371
        {
            // Create a list of the writable objects, for each object type trying each combination of options in turn
            List<DesiredOverwriteableObject> desiredObjects = new List<DesiredOverwriteableObject>();

            //Note that some flags are redundant, but to make it clear the desired outcome, I have opted to repeat them in the lesser options.

            DesiredOverwriteableObject.OptionFlags HasInherit = DesiredOverwriteableObject.OptionFlags.HasInheritedValue | DesiredOverwriteableObject.OptionFlags.UsesReliability | DesiredOverwriteableObject.OptionFlags.Writable;
            // NOInherit is HasInherit without HasInheritedValue, HasInheritNoReliability is
            // HasInherit without UsesReliability, and Outputs asks only for Writable;
            // UsesReliability is the flag that drives the Out_Of_Service handling in the loop.
            DesiredOverwriteableObject.OptionFlags NOInherit = DesiredOverwriteableObject.OptionFlags.Writable | DesiredOverwriteableObject.OptionFlags.UsesReliability;
            DesiredOverwriteableObject.OptionFlags HasInheritNoReliability = DesiredOverwriteableObject.OptionFlags.HasInheritedValue | DesiredOverwriteableObject.OptionFlags.Writable;
            DesiredOverwriteableObject.OptionFlags Outputs = DesiredOverwriteableObject.OptionFlags.Writable;

            // Entries are processed in this order and the loop returns at the first mismatch, so a
            // failure on an early entry means later entries are never tried.
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE, HasInherit));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE, NOInherit));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE, HasInheritNoReliability));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE, Outputs));

            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE, HasInherit));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE, NOInherit));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE, HasInheritNoReliability));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE, Outputs));

            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, HasInherit));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, NOInherit));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, HasInheritNoReliability));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, Outputs));

            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_OUTPUT, HasInherit));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_OUTPUT, NOInherit));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_OUTPUT, HasInheritNoReliability));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_OUTPUT, Outputs));

            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE, HasInherit));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE, NOInherit));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE, HasInheritNoReliability));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE, Outputs));

            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT, HasInherit));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT, NOInherit));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT, HasInheritNoReliability));
            desiredObjects.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT, Outputs));


            // Set as soon as any descriptor resolves to an object; because every mismatch returns
            // early, reaching the end with this true means each tested object passed both checks.
            bool AnytestsDone = false;

            foreach (DesiredOverwriteableObject dsrdObj in desiredObjects)
            {
                // A null result means no object on the device matches this type and flag set, and
                // the descriptor is skipped without affecting the outcome.
                BACnetDatatypeObjectIdentifier objectBeingTested = FindCandidateObject(dsrdObj);
                if (objectBeingTested != null)
                {
                    AnytestsDone = true;
                    // Read once per object and used on every exit path: commandable objects are
                    // restored by writing Null at priority 3, and others get their saved
                    // Present_Value written back.
                    bool commandable = BACnetObject.Factory(device, objectBeingTested).isCommandable();
                    // Only HasInherit and NOInherit include UsesReliability, so only those
                    // descriptors put the object out of service here; the same flag check sets
                    // Out_Of_Service back to false on both failure paths and the normal path.
                    if (dsrdObj.checkFlagSet(DesiredOverwriteableObject.OptionFlags.UsesReliability))
                    {
                        WriteBACnetPropertyResp(objectBeingTested, PROPERTY_ID.PROP_OUT_OF_SERVICE, new BACnetDatatypeBoolean(true));
                    }


                    //Save the original Present_Value
                    BACnetDatatype origPresentVal = ReadBACnetApplicationData_dep(objectBeingTested, PROPERTY_ID.PROP_PRESENT_VALUE);

                    // First pass: the value is created with Condition.priorityNotSet but is still
                    // sent through the prioritized write at priority 3 using svc.
                    BACnetDatatype WriteThisValue = BACnetDatatype.CreateApplicationDatatype(objectBeingTested.objectType, BACnetDatatype.Condition.priorityNotSet);
                    WriteBACnetPropertyPrioritized(objectBeingTested, 3, WriteThisValue, svc);

                    //Then confirm the rewrite of present value to be sure.
                    BACnetDatatype ConfirmPresVal = ReadBACnetApplicationData_dep(objectBeingTested, PROPERTY_ID.PROP_PRESENT_VALUE);

                    // Compares the written datatype with the value read back; on a mismatch the
                    // object is restored and Out_Of_Service cleared exactly as on the normal path,
                    // then the method returns, so MarkDiagnosticSuccess is never reached.
                    if (!WriteThisValue.Equals(ConfirmPresVal))
                    {
                        MarkDiagnosticFailed("tpde00261 - Returned floating point value not correct");
                        if (commandable)
                            WriteBACnetPropertyPrioritized(objectBeingTested, 3, new BACnetDatatypeNull());
                        else
                            WriteBACnetPropertyResp(objectBeingTested, PROPERTY_ID.PROP_PRESENT_VALUE, origPresentVal);
                        if (dsrdObj.checkFlagSet(DesiredOverwriteableObject.OptionFlags.UsesReliability))
                            WriteBACnetPropertyResp(objectBeingTested, PROPERTY_ID.PROP_OUT_OF_SERVICE, new BACnetDatatypeBoolean(false));
                        return;
                    }

                    //Write Present value at priority 3
                    WriteThisValue = BACnetDatatype.CreateApplicationDatatype(objectBeingTested.objectType, BACnetDatatype.Condition.priority3);
                    // Second pass uses a value built with Condition.priority3, written and read
                    // back the same way; a mismatch takes the same restore-and-return path as the
                    // first pass.
                    WriteBACnetPropertyPrioritized(objectBeingTested, 3, WriteThisValue, svc);
                    ConfirmPresVal = ReadBACnetApplicationData_dep(objectBeingTested, PROPERTY_ID.PROP_PRESENT_VALUE);
                    if (!WriteThisValue.Equals(ConfirmPresVal))
                    {
                        MarkDiagnosticFailed("tpde00207 - Returned value not correct");
                        if (commandable)
                            WriteBACnetPropertyPrioritized(objectBeingTested, 3, new BACnetDatatypeNull());
                        else
                            WriteBACnetPropertyResp(objectBeingTested, PROPERTY_ID.PROP_PRESENT_VALUE, origPresentVal);
                        if (dsrdObj.checkFlagSet(DesiredOverwriteableObject.OptionFlags.UsesReliability))
                            WriteBACnetPropertyResp(objectBeingTested, PROPERTY_ID.PROP_OUT_OF_SERVICE, new BACnetDatatypeBoolean(false));
                        return;
                    }
                    //Return Present Value
                    if (commandable)
                        WriteBACnetPropertyPrioritized(objectBeingTested, 3, new BACnetDatatypeNull());
                    else
                        WriteBACnetPropertyResp(objectBeingTested, PROPERTY_ID.PROP_PRESENT_VALUE, origPresentVal);

                    // Out_Of_Service is cleared only after Present_Value has been restored, which
                    // is the same order the failure branches use.
                    if (dsrdObj.checkFlagSet(DesiredOverwriteableObject.OptionFlags.UsesReliability))
                    {
                        WriteBACnetPropertyResp(objectBeingTested, PROPERTY_ID.PROP_OUT_OF_SERVICE, new BACnetDatatypeBoolean(false));
                    }
                   

                }
            }

            // With no matching object for any descriptor, the test is marked skipped instead of
            // passed.
            if (AnytestsDone)
            {
                MarkDiagnosticSuccess();
            }
            else
            {
                MarkDiagnosticSkippingTest("tpde00208 - Suitable Object to test this functionality was not found");
            }


        }
    }

}
