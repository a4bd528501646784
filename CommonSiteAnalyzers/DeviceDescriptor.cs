/*
 * Describes one device as a CSV row for LINQtoCSV, with each property bound to a named column.
 * ColHeader gives the header text, and each attribute refers to it by name. The first four columns
 * have fixed FieldIndex positions and the rest carry none. Every column allows null, so a blank
 * cell loads as null rather than failing the read. Device identity for equality rests on deviceID
 * alone, and two string forms are offered for logs and listings.
 */
using System;
using LINQtoCSV;

namespace CommonSiteAnalyzers {

  /// <summary>
  /// Header texts shared by the CsvColumn attributes; changing a value renames that column in the
  /// CSV, and files written with the old header text will no longer match it.
  /// </summary>
  internal class ColHeader {
    internal const string Network     = "Network";
    internal const string IPaddr      = "IP Address";
    internal const string IPport      = "Port";
    internal const string MACaddr     = "MAC";
    internal const string DeviceName  = "Name";
    internal const string DeviceID    = "Device ID";
    internal const string Status      = "Status";
    internal const string Vendor      = "Vendor";
    internal const string Model       = "Model";
    internal const string Enabled     = "Enabled";
    internal const string sourceDocs  = "Source Documentation";
    internal const string subnetMask  = "Subnet Mask";
    internal const string gateway     = "Gateway";
    internal const string location    = "Location";
    internal const string version     = "Version";
    internal const string description = "Description";
    internal const string notes       = "Notes";
    internal const string isBBMDstring= "BBMD";
    internal const string appVer      = "App Ver";
    internal const string fwRev       = "FW Rev";
    }

  [Serializable()]
  public class DeviceDescriptor : IEquatable<DeviceDescriptor> {

    /// <summary>
    /// FieldIndex 1 to 4 pins Network, IP Address, Port and MAC to the front of the row in that
    /// order.
    /// </summary>
    [CsvColumn(FieldIndex = 1, Name = ColHeader.Network, CanBeNull = true)]
    public string NetWork { get; set; }
    [CsvColumn(FieldIndex = 2, Name = ColHeader.IPaddr, CanBeNull = true)]
    public string IPaddr { get; set; }
    [CsvColumn(FieldIndex = 3, Name = ColHeader.IPport, CanBeNull = true)]
    public string IPport { get; set; }
    [CsvColumn(FieldIndex = 4, Name = ColHeader.MACaddr, CanBeNull = true)]
    public string macAddr { get; set; }
    [CsvColumn(Name = ColHeader.DeviceName, CanBeNull = true)]
    public string deviceName { get; set; }
    [CsvColumn(Name = ColHeader.DeviceID, CanBeNull = true)]
    public string deviceID { get; set; }
    [CsvColumn(Name = ColHeader.Status, CanBeNull = true)]
    public string Status { get; set; }
    [CsvColumn(Name = ColHeader.Vendor, CanBeNull = true)]
    public string Vendor { get; set; }
    [CsvColumn(Name = ColHeader.Model, CanBeNull = true)]
    public string Model { get; set; }
    [CsvColumn(Name = ColHeader.Enabled, CanBeNull = true)]
    public string Enabled { get; set; }
    [CsvColumn(Name = ColHeader.sourceDocs, CanBeNull = true)]
    public string sourceDocs { get; set; }
    [CsvColumn(Name = ColHeader.subnetMask, CanBeNull = true)]
    public string subnetMask { get; set; }
    [CsvColumn(Name = ColHeader.gateway, CanBeNull = true)]
    public string gateway { get; set; }
    [CsvColumn(Name = ColHeader.location, CanBeNull = true)]
    public string location { get; set; }
    [CsvColumn(Name = ColHeader.version, CanBeNull = true)]
    public string version { get; set; }
    [CsvColumn(Name = ColHeader.description, CanBeNull = true)]
    public string description { get; set; }
    [CsvColumn(Name = ColHeader.notes, CanBeNull = true)]
    public string notes { get; set; }
    [CsvColumn(Name = ColHeader.isBBMDstring, CanBeNull = true)]
    public string isBBMD { get; set; }
    [CsvColumn(Name = ColHeader.appVer, CanBeNull = true)]
    public string AppVer { get; set; }
    [CsvColumn(Name = ColHeader.fwRev, CanBeNull = true)]
    public string FirmwareRev { get; set; }

    /// <summary>
    /// Compares only deviceID, using string.Equals, so two rows with the same ID but different IP,
    /// port or name count as the same device.
    /// </summary>
    public bool Equals(DeviceDescriptor obj) {
      if (!this.deviceID.Equals(obj.deviceID))
        return false;
    
      return true;
      }

    public override string ToString() {
      return string.Format("{0}, {1}, {2}, {3}, {4} {5}",
        this.NetWork, 
        this.IPaddr, 
        this.IPport,
        this.deviceID, 
        this.deviceName, 
        this.location);
      }

    /// <summary>
    /// Left-aligns ID and name in 20-character fields so listed devices line up in columns.
    /// </summary>
    public string ToStringSpaced() {
      return string.Format("{0,-20}, {1,-20}",
        this.deviceID, 
        this.deviceName);
      }
    }
  }
