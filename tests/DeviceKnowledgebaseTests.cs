using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using DeviceKnowledgebase;
using Xunit;

namespace BACnet_Site_Auditor.Tests
{
    public class DeviceKnowledgebaseTests
    {
        [Fact]
        public void KnowledgeBaseIsWrittenAndReadBackComplete()
        {
            VendorDeviceControl vdc = new VendorDeviceControl();
            // The repeat call leaves out the protocol revision and still gets back the same
            // object, so a vendor, model and version already held is not added twice. A null
            // vendor name returns null and adds nothing, which leaves two entries at the count
            // check.
            VendorModelVersion first = vdc.SubmitDevice(260, "BACnet Stand-in", "Stand-in Model", "1.0", 22);
            Assert.Same(first, vdc.SubmitDevice(260, "BACnet Stand-in", "Stand-in Model", "1.0"));
            Assert.Null(vdc.SubmitDevice(260, null, "Stand-in Model", "1.0"));
            vdc.SubmitDevice(5, "JCI", "MS-NAE3510-2", "10.1");
            Assert.Equal(2, vdc.ourlist.Count);

            // Called twice on purpose. The library still holds 3 entries, so a second call adds no
            // duplicates.
            VendorDeviceControl.AutoPopulateBTLstatus();
            VendorDeviceControl.AutoPopulateBTLstatus();
            Assert.Equal(3, staticsForDeviceKnowledgebase.deviceLibrary.Count);
            // Submit merges into this new list, not into the library list itself.
            List<VendorModelVersion> all = new List<VendorModelVersion>(staticsForDeviceKnowledgebase.deviceLibrary);
            foreach (VendorModelVersion vmv in vdc.ourlist)
            {
                VendorModelVersion.Submit(all, vmv);
            }

            // A Guid in the name keeps concurrent runs from sharing one file.
            string file = Path.Combine(Path.GetTempPath(), "BACnet Model Information " + System.Guid.NewGuid() + ".json");
            VendorDeviceControl.WriteKnowledgeBase(all, file);
            List<VendorModelVersion> back = JsonSerializer.Deserialize<List<VendorModelVersion>>(File.ReadAllText(file));
            File.Delete(file);

            // Written in vendor ID order. Vendor 5's "10.1" from SubmitDevice is merged with the
            // two revisions the library already knew, and the expected order is ordinal string
            // order, so "10.1" comes before "8.1.0.2572".
            Assert.Equal(new[] { 5, 36, 260, 303 }, back.ConvertAll(v => v.vendorID));
            VendorModelVersion jci = back[0];
            Assert.Equal("MS-NAE3510-2", jci.modelName);
            Assert.Equal(new[] { "10.1", "8.1.0.2572", "9.0.7.7978" }, jci.knownFirmwareRevisions.ConvertAll(r => r.firmwareRevision));
            Assert.Equal("oi00156 - Contact info@kb-support.example", jci.knownFirmwareRevisions[2].knownIssues[0]);
            // back[2] is vendor 260. It keeps the 22 given only on the first submission.
            Assert.Equal(22u, back[2].protocolRevision);
            Assert.Equal("Stand-in Model", back[2].modelName);
            Assert.Equal(3, back[1].knownFirmwareRevisions.Count);
        }

        [Fact]
        public void VendorNamesAreLookedUpByIdAndName()
        {
            Assert.Equal("JCI", Vendors.ToString3LA(5));
            Assert.Equal("Trid", Vendors.ToString4LAmax(36));
            Assert.Equal("JCI", Vendors.ToString4LAmax(5));
            Assert.Equal(Vendors.vendorDict[8].Substring(0, 3), Vendors.ToString3LA(8));
            Assert.Equal("Unknown Vendor [999999]", Vendors.ToStringNoID(999999));
            Assert.Equal(36u, Vendors.GetVendorID(Vendors.vendorDict[36]));
            Assert.Equal(0u, Vendors.GetVendorID("no such vendor name"));
            Assert.Equal(5u, Vendors.GetVendorIDpartialName(Vendors.vendorDict[5].Substring(0, 6)));
            Assert.Equal(0u, Vendors.GetVendorIDpartialName("no such vendor name"));
        }
    }
}
