/*
 * For every object in the device, reads Property_List, expands it into a complete property list,
 * and reads each listed property. A read that returns null is recorded as a failure. An object
 * that answers UNKNOWN_PROPERTY for Property_List ends the loop with an ignore mark. Other errors,
 * or a reply that is not a property list, end the run as failed. Success is marked only when there
 * was no ignore and no failed read.
 */
namespace Diagnostics
{
    using System;
    using System.Collections.Generic;

    using BACnetLibrary;
    using Reporters;
    using DiagnosticSupport;
    using GUILibrary;

    /// <summary>
    /// BITS_00210_Read_all_Properties_listed_in_each_Object_aposs_Property_List.
    /// </summary>
    public class BITS_00210_Read_all_Properties_listed_in_each_Object_aposs_Property_List
       : DiagnosticNew
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BITS_00210_Read_all_Properties_listed_in_each_Object_aposs_Property_List"/> class.
        /// </summary>
        /// <param name="bnm">bnm.</param>
        public BITS_00210_Read_all_Properties_listed_in_each_Object_aposs_Property_List(myTreeNode device)
            : base(device)
        {
            this.isWriteDiagnostic = false;
            this.approximateDurationSeconds = 130;
        }

        /// <summary>
        /// The execute.
        /// </summary>
        protected override void Execute()
        {
            bool faild = false;

            RespType r;
            BACnetPropertyPropertyList pl;
            List<PROPERTY_ID> l;

            foreach (BACnetObject o1 in device.allObjects)
            {
                // The stop flag is checked once per object, so a stop request takes effect between
                // objects and marks the test as skipped.
                if (BaseLibrary.staticsForBaseLib.stopDiagnosticsAndScans)
                {
                    this.MarkDiagnosticSkippingTest("Diagnostic stopped.");
                    return;
                }


                Diagnostic.Log(String.Format("Reading all Properties on {0}", Diagnostic.cm_ObjectPropertyPair(o1, PROPERTY_ID.PROPERTY_LIST)), true);
                r = o1.ReadPropertyResp(PROPERTY_ID.PROPERTY_LIST, -1, isPDUerrorExpected: true);

                // The break leaves the whole object loop. Setting faild keeps success from being
                // marked after the ignore.
                if(CheckErrorPDU(r, MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY))
                {
                    this.MarkDiagnosticIgnore(String.Format("Object [{0}] does not support Property_List", o1));
                    faild = true;
                    break; // no need to go on
                }

                if (r is RespTypeError)
                {
                    this.MarkDiagnosticFailed("tpde01266 - Unexpected Error: " + r);
                    return;
                }

                // A reply that is not an error, but whose property does not cast to
                // BACnetPropertyPropertyList, is also a failure.
                pl = r.GetBACnetProperty() as BACnetPropertyPropertyList;
                if (pl == null)
                {
                    this.MarkDiagnosticFailed("tpde01267 - Unexpected Error: " + r);
                    return;
                }

                l = BACnetObject.CompleteListOfPropertiesFromPropertyList(pl);

                // 7.1.2 test has happened elsewhere
                foreach (PROPERTY_ID p in l)
                {
                    // LOG_BUFFER is left out of the per-property reads with a to-do note.
                    if (p == PROPERTY_ID.LOG_BUFFER)
                    {
                        Reports.MessageTodo("m1701 - Implement a test for LogBuffer, and check that ReadRange implemented", ReleaseTarget.AlphaFixCurrent );
                        continue;
                    }
                    
                    BACnetProperty br = o1.ReadProperty(p);
                    // A null result marks a failure for that property, but the remaining
                    // properties and objects are still read.
                    if (br == null)
                    {
                        this.MarkDiagnosticFailed(String.Format("tpde01268 - Could not read property [{0}] for [{1}]", BACnetEnums.EnumToDescription(p), o1));
                        faild = true;
                    }
                }
            }

            if (!faild) { this.MarkDiagnosticSuccess();  }
        }
    }
}
