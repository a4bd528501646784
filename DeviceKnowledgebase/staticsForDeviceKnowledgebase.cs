/*
 * Holds the shared device library and the record types it stores: a vendor and model entry with
 * its latest firmware and a list of per-revision details, each with an approval flag and known
 * issue texts. Parameterless constructors and get/set properties let System.Text.Json rebuild
 * these records. Submit merges a new entry into a list, adding unseen revisions to an existing
 * model and keeping that model's revision list sorted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Reporters;

namespace DeviceKnowledgebase
{
    public static class staticsForDeviceKnowledgebase
    {
        /// <summary>
        /// Shared across the program; AutoPopulateBTLstatus clears and refills it.
        /// </summary>
        public static List<VendorModelVersion> deviceLibrary = new List<VendorModelVersion>();
    }

    public class RevisionDetail
    {
        public string firmwareRevision { get; set; }
        /// <summary>
        /// A public field rather than a property, so System.Text.Json skips it by default when
        /// serialising or deserialising.
        /// </summary>
        public bool btlApproved = false;
        /// <summary>
        /// Null until the first AddKnownIssue call; a repeated issue text is ignored by exact
        /// string match.
        /// </summary>
        public List<string> knownIssues { get; set; }
        public RevisionDetail()
        {

        }
        public RevisionDetail(string revision, bool btlApproved)
        {
            this.btlApproved = btlApproved;
            firmwareRevision = revision;
        }
        public override string ToString()
        {
            return firmwareRevision;
        }

        public void AddKnownIssue(string issue) 
        { 
            if(knownIssues == null)
                knownIssues = new List<string> { };
            if(!knownIssues.Contains(issue))
                knownIssues.Add(issue);
        }
    }
    public class VendorModelVersion
    {
        public int vendorID { get; set; }
        public string detectedVendorName { get; set; }
        public string modelName { get; set; }
        public string latestFirmwareRevison { get; set; }
        public UInt32? protocolRevision { get; set; }
        public List<RevisionDetail> knownFirmwareRevisions { get; set; }
        public VendorModelVersion() { }
        public VendorModelVersion(int vendorID, string detectedVendorName, string modelName, string firmRev, UInt32? protocolRevision = null)
        {
            this.vendorID = vendorID;
            this.detectedVendorName = detectedVendorName;
            this.modelName = modelName;
            this.latestFirmwareRevison = firmRev;
            this.protocolRevision = protocolRevision;
            return;
        }
        /// <summary>
        /// Orders by vendor ID, then model name, then latest firmware, using culture-sensitive
        /// string comparison, so "4.18" sorts before "4.3". WriteKnowledgeBase calls it through a
        /// Sort lambda; the class does not declare IComparable.
        /// </summary>
        public int CompareTo(VendorModelVersion other)
        {
            var compareVendorID = this.vendorID.CompareTo(other.vendorID);
            if (compareVendorID != 0) return compareVendorID;
            var compareName = this.modelName.CompareTo(other.modelName);
            if (compareName != 0) return compareName;
            return this.latestFirmwareRevison.CompareTo(other.latestFirmwareRevison);
        }
        public override string ToString()
        {
            // Fixed-width, left-aligned columns; a null protocolRevision prints as blanks.
            return $"{this.vendorID,-15} {this.modelName,-15} {this.protocolRevision,-4} {this.latestFirmwareRevison,-15}";
        }

        /// <summary>
        /// An existing entry with the same vendor ID and model, whatever its firmware, absorbs
        /// newEntry: newEntry's latest revision and any of its listed revisions not already present
        /// are appended, and its other fields are dropped. The existing entry's
        /// latestFirmwareRevison stays unchanged. With no match, newEntry itself is added.
        /// </summary>
        public static void Submit(List<VendorModelVersion> current, VendorModelVersion newEntry)
        {
            var theCurrentEntry = current.FirstOrDefault(p => p.vendorID.Equals(newEntry.vendorID) && p.modelName.Equals(newEntry.modelName));
            if (theCurrentEntry != null)
            {
                if (theCurrentEntry.knownFirmwareRevisions == null)
                {
                    theCurrentEntry.knownFirmwareRevisions = new List<RevisionDetail>();
                }
                var revo = theCurrentEntry.knownFirmwareRevisions.FirstOrDefault(p => p.firmwareRevision.Equals(newEntry.latestFirmwareRevison));
                if (revo == null)
                {
                    var detail = new RevisionDetail(newEntry.latestFirmwareRevison, false);
                    theCurrentEntry.knownFirmwareRevisions.Add(detail);
                }


                if (newEntry.knownFirmwareRevisions != null)
                {
                    foreach (var rd in newEntry.knownFirmwareRevisions)
                    {
                        var existingDetail = theCurrentEntry.knownFirmwareRevisions.FirstOrDefault(p => p.firmwareRevision.Equals(rd.firmwareRevision));
                        if (existingDetail == null)
                        {
                            theCurrentEntry.knownFirmwareRevisions.Add(rd);
                        }
                    }
                }
                if (theCurrentEntry.knownFirmwareRevisions != null)
                {
                    // Plain string sort, so "4.18" precedes "4.8".
                    theCurrentEntry.knownFirmwareRevisions.Sort((p, q) => p.firmwareRevision.CompareTo(q.firmwareRevision));

                }
            }
            else
            {
                current.Add(newEntry);
            }
        }
    }
}
