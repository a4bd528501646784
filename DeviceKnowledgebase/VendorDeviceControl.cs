using Reporters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DeviceKnowledgebase
{
    public class VendorDeviceControl
    {
        /// <summary>
        /// Records added by SubmitDevice; while additions go only through SubmitDevice, it holds at
        /// most one entry per combination of vendor ID, vendor name, model and firmware.
        /// </summary>
        public List<VendorModelVersion> ourlist = new List<VendorModelVersion>();
 
        /// <summary>
        /// Returns the existing record that matches all four identifying values, or creates, stores
        /// and returns a new one. protocolRevision is not part of the match, so a later call with a
        /// different protocol revision gets the first stored record back. Returns null when any
        /// string argument is null or when the lookup throws.
        /// </summary>
        public VendorModelVersion SubmitDevice(int vendorID, string detectedVendorName, string modelName, string firmRev, UInt32? protocolRevision = null)
        {

            if (detectedVendorName != null && modelName != null && firmRev != null)
            {
                try
                {
                    // string.Equals here is ordinal and case-sensitive, so names differing only in
                    // letter case produce separate records.
                    var getExisting = ourlist.FindAll(p => p.vendorID == vendorID && p.detectedVendorName.Equals(detectedVendorName) && p.modelName.Equals(modelName) && p.latestFirmwareRevison.Equals(firmRev));
                    if (getExisting.Count > 0)
                    {
                        return getExisting[0];
                    }
                    var vendorModelVersion = new VendorModelVersion(vendorID, detectedVendorName, modelName, firmRev, protocolRevision);
                    ourlist.Add(vendorModelVersion);
                    return vendorModelVersion;
                }
                catch (Exception ex)
                {
                    Reports.MessagePanic("m2604", ex);
                }
                // Reached only after the catch, since every path through the try returns.
                Reports.MessagePanic("m2605");
            }
            return null;
        }

        /// <summary>
        /// Clears the shared deviceLibrary and refills it with three hard-coded models, so calling
        /// it again discards anything else added to the library since.
        /// </summary>
        public static void AutoPopulateBTLstatus()
        {
            staticsForDeviceKnowledgebase.deviceLibrary.Clear();
            //Every unique version that is part of the supported BTL strategy list,
            //and all the minimum revisions that have known critical bugs.
            VendorModelVersion tecMS2510 = new VendorModelVersion(5, "JCI", "MS-NAE3510-2", "9.0.7.7978");
            tecMS2510.knownFirmwareRevisions = new List<RevisionDetail>();
            tecMS2510.knownFirmwareRevisions.Add(new RevisionDetail ("8.1.0.2572" , true));
            // The revisionDetail variable is reused for each revision below; every assignment
            // creates a fresh object, so entries already added are not changed.
            RevisionDetail revisionDetail = new RevisionDetail("9.0.7.7978", false);
            revisionDetail.AddKnownIssue("oi00156 - Contact info@kb-support.example");
            tecMS2510.knownFirmwareRevisions.Add(revisionDetail);

            staticsForDeviceKnowledgebase.deviceLibrary.Add(tecMS2510);


            VendorModelVersion tecRTA = new VendorModelVersion(303, "RTA", "RTA460", "4.18");
            tecRTA.knownFirmwareRevisions = new List<RevisionDetail>();
            revisionDetail = new RevisionDetail("4.18", false);
            revisionDetail.AddKnownIssue("oi00157 - Contact info@kb-support.example");
            tecRTA.knownFirmwareRevisions.Add(revisionDetail);

            staticsForDeviceKnowledgebase.deviceLibrary.Add(tecRTA);


            VendorModelVersion tecNiagara = new VendorModelVersion(36, "Tridium", "Niagara4 Station", "4.2.36.34");
            tecNiagara.knownFirmwareRevisions = new List<RevisionDetail>();
            revisionDetail = new RevisionDetail("4.2.36.34", false);
            revisionDetail.AddKnownIssue("oi00158 - Contact info@kb-support.example");
            tecNiagara.knownFirmwareRevisions.Add(revisionDetail);
            revisionDetail = new RevisionDetail("4.3.58.18.1", false);
            tecNiagara.knownFirmwareRevisions.Add(revisionDetail);
            revisionDetail = new RevisionDetail("4.8.0.110", false);
            tecNiagara.knownFirmwareRevisions.Add(revisionDetail);

            staticsForDeviceKnowledgebase.deviceLibrary.Add(tecNiagara);
        }

        /// <summary>
        /// Sorts the caller's list in place (theList is the same reference, not a copy) by vendor
        /// ID, then model, then latest firmware, and writes it as indented JSON, replacing any
        /// existing file. An exception from sorting, serialising or writing is reported instead of
        /// thrown.
        /// </summary>
        public static void WriteKnowledgeBase(List<VendorModelVersion> vmvList, string reportFileName)
        {
            try
            {
                var theList = vmvList;
                theList.Sort((p, q) => p.CompareTo(q));

                var options = new JsonSerializerOptions
                {
                    WriteIndented = true
                };

                string stringer = JsonSerializer.Serialize(theList, options);

                File.WriteAllText(reportFileName, stringer);
            }
            catch (Exception ex) 
            {
                Reports.MessagePanic("m2606", ex);
            }
        }

        /// <summary>
        /// Converts every entry of Vendors.vendorDict into a VendorDetails and writes them to
        /// VendorMaxes.json in the working directory, then reads and deserialises a model
        /// information file. Only the read step sits inside try, so a failure while writing the
        /// vendor file propagates to the caller.
        /// </summary>
        public static void Ingest()
        {
            var vendorDetailsList = new List<VendorDetails>();
            foreach (var kvp in Vendors.vendorDict)
            {
                var fulldata = new VendorDetails(kvp.Key, kvp.Value);
                // Contains is case-sensitive; a matching registered name gets one extra associated
                // name, and the array is rebuilt through a list because arrays cannot grow.
                if (fulldata.registeredName.Contains("Johnson"))
                {
                    var replaceAr = fulldata.associatedNames.ToList();
                    replaceAr.Add("JCI");
                    fulldata.associatedNames = replaceAr.ToArray();
                }
                vendorDetailsList.Add(fulldata);
            }

            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            var jsonUtf8Bytes = JsonSerializer.SerializeToUtf8Bytes(vendorDetailsList, options);

            File.WriteAllBytes("VendorMaxes.json", jsonUtf8Bytes);
            try
            {
                var modelInformationJson = File.ReadAllText(@"E:\DevGit\BITS\BT\BACnet-Model-Information\BACnet Model Information.json");
                List<VendorModelVersion> theList = System.Text.Json.JsonSerializer.Deserialize<List<VendorModelVersion>>(modelInformationJson);
            }
            catch (Exception ex)
            {
                Reports.MessagePanic("m2607", ex);

                Console.Write(ex);
            }
        }
    }

    /// <summary>
    /// One known-bad firmware revision of a model, with a severity and free-text description;
    /// CheckVersion matches it by exact model and version strings.
    /// </summary>
    internal class DocumentedIssue
    {
        internal string model;
        internal string version;
        internal string issue;
        internal IssueSeverity severity;

        internal DocumentedIssue(string model, string ver, IssueSeverity severity, string issue)
        {
            this.model = model;
            this.version = ver;
            this.issue = issue;
            this.severity = severity;
        }
    }

    internal enum IssueSeverity
    {
        Unknown,
        Cosmetic,
        ConfuseTools,
        ReturnErrors,
        DisruptCommunicationsToDestinationDevice,
        DisruptCommunicationsToAlldevicesOnNetwork,
        DisruptCommunicationsToAlldevicesOnBACnetInternetwork,
        CorruptSite
    }

    public class VersionCheck
    {

        /// <summary>
        /// Models whose revisions are date strings; a revision on or after the stored date counts
        /// as good.
        /// </summary>
        static private Dictionary<string, string> exceptionsGood = new Dictionary<string, string>();

        /// <summary>
        /// Built on the first CheckVersion call and reused on every later call.
        /// </summary>
        static private List<DocumentedIssue> knownIssues;
        // Type should be the answer to "What's the model no."
        // ver should be everything after the model no.
        // Returns false if older version is present.
        static public bool CheckVersion(string model, string firmwareRevision, out string expectedRevision, out string furtherComment)
        {
            bool shouldBeFine = true;
            expectedRevision = null;
            if (knownIssues == null)
            {
                knownIssues = new List<DocumentedIssue>();
                knownIssues.Add(new DocumentedIssue("BASRT-B", "2.6.8", IssueSeverity.CorruptSite, "This router incorrectly reflects some broadcasts. (oi00151)"));
                knownIssues.Add(new DocumentedIssue("BASRouterLX", "1.31", IssueSeverity.DisruptCommunicationsToAlldevicesOnNetwork, "This router behaves badly duing Poll-For-Master cycles"));

                knownIssues.Add(new DocumentedIssue("9540", "1.3.11", IssueSeverity.ConfuseTools, "Returns {} instead of {NULL}"));
            }

            // A null model skips every check and reports the device as fine with no expected
            // revision.
            if (model == null)
            {
                expectedRevision = null;
                furtherComment = null;
                return true;
            }

            // A documented issue for this exact model and revision sets the result to false. The
            // chunk comparison below can still turn it back to true if the revision is numerically
            // newer than the versionList entry, but an equal revision leaves it false: BASRT-B
            // 2.6.8 equals its listed 2.6.8, no chunk differs, and the result stays false.
            DocumentedIssue dIssue = knownIssues.Find(d => d.model.Equals(model) && d.version.Equals(firmwareRevision));
            if (dIssue != null)
            {
                furtherComment = "This Firmware Revision: " + dIssue.issue;
                if (versionList.ContainsKey(model))
                    expectedRevision = versionList[model];
                else Reports.MessageTodo("m2738 - Add version to versionList " + model + ", " + firmwareRevision);
                shouldBeFine = false;
            }
            else
            {
                furtherComment = null;
            }

            // For date-style models, only revisions containing 201 or 202 are parsed and compared
            // as dates; any other revision returns false with the stored date as the expected
            // revision.
            if (exceptionsGood.ContainsKey(model))
            {
                if (firmwareRevision.Contains("201") || firmwareRevision.Contains("202"))
                    if (DateTime.Parse(firmwareRevision).CompareTo(DateTime.Parse(exceptionsGood[model])) >= 0)
                    {
                        expectedRevision = null;
                        return true;
                    };
                expectedRevision = exceptionsGood[model];
                return false;
            }
            // Splitting on every non-digit turns "1.3.11" into 1, 3 and 11; chunks are compared
            // left to right and the first difference decides.
            var firmUcShort = firmwareRevision.TrimEnd(new char[] { '\0' });
            var chunks = System.Text.RegularExpressions.Regex.Split(firmUcShort, @"\D");

            if (versionList.ContainsKey(model))
            {
                expectedRevision = versionList[model];
                var ourChunks = System.Text.RegularExpressions.Regex.Split(expectedRevision, @"\D");

                for (int i = 0; i < Math.Min(chunks.Length, ourChunks.Length); i++)
                {
                    // Empty chunks, produced by leading or adjacent separators, are skipped.
                    if (!string.IsNullOrEmpty(chunks[i]))
                    {
                        try
                        {
                            if (Convert.ToInt32(chunks[i]) > Convert.ToInt32(ourChunks[i]))
                            {
                                shouldBeFine = true;
                                break;
                            }
                            else if (Convert.ToInt32(chunks[i]) < Convert.ToInt32(ourChunks[i]))
                            {
                                shouldBeFine = false;
                                break;
                            }
                        }
                        catch
                        {
                            // A chunk on either side that fails integer conversion is reported and
                            // treated as out of date.
                            Reports.MessageTodoBecauseSomeoneInTheFieldGotHere("m2739 - model [" + model + "] ver [" + firmwareRevision + "]");
                            shouldBeFine = false;
                            break;
                        }
                    }
                }
            }
            return shouldBeFine;
        }
        /// <summary>
        /// Expected revision per model; it also supplies expectedRevision when a documented issue
        /// matches.
        /// </summary>
        static private Dictionary<string, string> versionList = new Dictionary<string, string>()
        {
            { "ASIC/3-9540", "999" },
            { "9540", "1.3.12" },
            { "BASRT-B", "2.6.8" },
            { "BASRouterLX", "1.31" },
            { "BSSS01", "1.2.9" },
            { "BIU-1000", "2.36" },
            { "FT2A", "FT2A V2.02" },
            { "FT5000 EVB", "0.0" },
            { "GNU", "0.9.0" },
            {"SSBI01", "1.3.20" }
        };
    }
}
