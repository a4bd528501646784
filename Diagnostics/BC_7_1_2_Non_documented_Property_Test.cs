namespace Diagnostics
{
    using BaseLibrary;
    using System;
    using Reporters;
    using System.Collections.Generic;
    using BACnetLibrary;
    using DiagnosticSupport;
    using GUILibrary;
    /// <summary>
    /// BC_7_1_2_Non_documented_Property_Test.
    /// </summary>
    public class BC_7_1_2_Nonǂdocumented_Property_Test : DiagnosticNew
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BC_7_1_2_Non_documented_Property_Test"/> class.
        /// </summary>
        /// <param name="bnm">bnm.</param>
        public BC_7_1_2_Nonǂdocumented_Property_Test(myTreeNode device)
            : base(device)
        {
            // Every sampled object gets one read per PROPERTY_ID value, which is why the MS/TP
            // estimate per object is so much larger.
            this.approximateDurationSecondsPerObject = 2;
            this.approximateDurationSecondsPerObjectMSTP = 166;
            Reports.MessageTodo("m1898 - implement proper 7.1.2 properly, using the EPICS, not the property list, when EPICs resolved", ReleaseTarget.Release159);
        }

        /// <summary>
        /// The best list of legal properties for device less rev14.
        /// </summary>
        /// <param name="bo">The bo.</param>
        /// <returns>The <see cref="List" />.</returns>
        private List<PROPERTY_ID> BestListOfLegalPropertiesForDeviceLessRev14(BACnetObject bo)
        {
            // Returns null on an error response. Otherwise it returns one entry per property
            // result from the RPM ALL reply, in the order received.
            RespType reponse = bo.ReadPropertyMultipleResp(PROPERTY_ID.ALL);

            if (reponse is RespTypeError)
            {
                Diagnostic.Log(Diagnostic.cm_GenErrorResponse("tpde01436", "Attempted to do RPM ALL", bo, PROPERTY_ID.ALL, reponse), true);
                return null;
            }

            List<PROPERTY_ID> allpropsinrev = new List<PROPERTY_ID>();

            // so let's cut it and paste it from the RPM ALL, which conveniently is passed back as Exchange
            // basically doing the same thing RP-ALL would do
            BACnetDatatype br = reponse.GetBACnetDatatype();

            // build one that has all properties the bo has (via RPM-All)
            IEnumerable<ReadAccessPropertyResult> result
                = reponse.GetReadAccessResponsePropertyItems();

            foreach (ReadAccessPropertyResult o in result)
            { 
                allpropsinrev.Add(o.propertyId);
            }

            return allpropsinrev;
        }

        /// <summary>
        /// The execute.
        /// </summary>
        protected override void Execute()
        {
            bool testFailed = false;
   

            if (!this.ConfirmObjectListRead(true)) return;

            CandidateBuilder sel = new CandidateBuilder(device);
            sel.AddOneSampleObjectIDofEachSupportedType();

            // A true result ends the test here without marking success or failure.
            if (CheckDurationPerObject(sel.candidateObjectIDlist.Count)) return;

            uint protocolRevision = this.ConfirmProtocolRevisionRead(false);

            foreach (BACnetObject bo in sel.NextObject_Sampled())
            {
                this.CheckShutdownRequested();

                // can't use the device.deviceFeatures since we know most of them don't tell the truth
                string method;
                // cp is what counts as supported. Every PROPERTY_ID value not in it is probed.
                List<PROPERTY_ID> cp = bo.EstablishListOfProperties(out method);
                Diagnostic.Log("Obtained list of Properties using " + method, true);
                // build up a logstring
                string s = ""; 
                foreach (PROPERTY_ID p in cp)
                {
                    s = s + p.ToString() + ", ";
                }
                // Strips the trailing separator, so "A, B, " becomes "A, B". An empty list leaves
                // "".
                s = s.TrimEnd(new char[] {',', ' '});

                Diagnostic.LogStepIn();

                Diagnostic.Log(String.Format("We will attempt to read all UNSUPPORTED properties for [{0}] (that are not on this list [{1}])", bo, s), true); 
              
               // brute force since we don't really know  what's up.
               // 7.1.2
                foreach (PROPERTY_ID pidu in Enum.GetValues(typeof(PROPERTY_ID)))
                {
                    this.CheckShutdownRequested();

                    // Clears the queue before each probe so a late reply to the previous read is
                    // not taken as this one's response.
                    this.pktQueueToDiagnosticApplication.Clear();

                    // skip properties that are clearly known to be properties of BACnetObject.
                    if (pidu == PROPERTY_ID.PROPERTY_LIST)
                    {
                        continue;
                    }

                   // skipping these -- these are known, and defined.
                    if (cp.Contains(pidu))
                    {
                        continue;
                    }

                    // LOG_BUFFER is never read here.
                    if (pidu == PROPERTY_ID.LOG_BUFFER)
                    {
                        Reports.MessageTodo("m1899 - Implement a test for LogBuffer, and check that ReadRange implemented", ReleaseTarget.Release159);
                        continue;
                    }

                    RespType receivedResponse = bo.ReadPropertyResp(pidu, -1, true, true);

                    // 21-Oct-2016 new mandatory error code
                    if (CheckErrorPDU(receivedResponse, MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY))
                    {
                    }
                    else
                    {
                        // Only Error PROPERTY/UNKNOWN_PROPERTY is correct. Any other error, or a
                        // successful read, fails.
                        testFailed = true;
                        string nonknown;

                        // An error with another class or code is reported once. A non-error
                        // response means an unlisted property was readable, and it is reported in
                        // two lines.
                        if (receivedResponse is RespTypeError)
                        {
                            nonknown = "Incorrect response based on legal Properties determined by " + method;

                            this.MarkDiagnosticFailed(Diagnostic.cm_GenErrorResponse("tpde01552", nonknown, bo, pidu, receivedResponse, MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY));

                            continue;
                        }

                        nonknown = String.Format("tpde01439 - We established a list of known properties {0} using {1}", s, method);
                        this.MarkDiagnosticFailed(nonknown);

                        nonknown = String.Format("            Based on that, we did NOT expect to be able to read this {0}. Test fails", Diagnostic.cm_ObjectPropertyValue(receivedResponse.GetBACnetProperty()));
                        this.MarkDiagnosticFailed(nonknown);
                    }

                }

                Diagnostic.LogStepOut();
            }

            // Failures were already marked one by one, and this adds the overall verdict.
            if (!testFailed) this.MarkDiagnosticSuccess();
            else
                this.MarkDiagnosticFailed("Failed at least one test operation.");
        }
    }
}
