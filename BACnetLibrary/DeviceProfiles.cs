/*
 * A BACnetProfile holds only the chosen Profile value; each read of its bibbItemList calls
 * BACnetNodeProfiles.BibbsOf, which picks that profile's fixed array of BIBB names and turns each
 * name, through Bibb, into a new BIBBitem carrying its BIBBservice entries. Nothing is cached or
 * shared, so every call builds new lists and items, and a caller may change what it gets without
 * affecting later results. Profiles map to BIBBs, and BIBBs to services, through hard-coded
 * switches. Adding a BIBB to a profile therefore needs a matching case in Bibb.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using static BACnetLibrary.BACnetEnums;

// The device-profile knowledge the BIBB checks (BITS_01500-01502, BITS_00230) read: the standard BACnet device profiles
// (135 Annex L) and, for each, the BIBBs it requires with the services each BIBB has the device execute or initiate.
namespace BACnetLibrary
{
    public static class BACnetNodeProfiles
    {
        /// <summary>
        /// Members take implicit values in order, so B_OWS is 0 and is what a new BACnetProfile's
        /// profileEnum2 holds until set; the Description text gives each member a readable label.
        /// </summary>
        public enum Profile
        {
            [Description("B-OWS BACnet Operator Workstation")]
            B_OWS,
            [Description("B-BC BACnet Building Controller")]
            B_BC,
            [Description("B-AAC BACnet Advanced Application Controller")]
            B_AAC,
            [Description("B-ASC BACnet Application Specific Controller")]
            B_ASC,
            [Description("B-SA BACnet Smart Actuator")]
            B_SA,
            [Description("B-SS BACnet Smart Sensor")]
            B_SS,
        }

        /// <summary>
        /// A BIBB (135 Annex K) by name, with its services: execute for the B side, initiate for the A side
        /// </summary>
        static BIBBitem Bibb(string name)
        {
            // Matching is exact and case-sensitive. The A and B entries for the same service carry
            // mirror-image flag pairs: DS-RP-A has false, true and DS-RP-B has true, false.
            switch (name)
            {
                case "DS-RP-A": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.READ_PROPERTY, false, true));
                case "DS-RP-B": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.READ_PROPERTY, true, false));
                case "DS-RPM-A": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.READ_PROP_MULTIPLE, false, true));
                case "DS-RPM-B": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.READ_PROP_MULTIPLE, true, false));
                case "DS-WP-A": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.WRITE_PROPERTY, false, true));
                case "DS-WP-B": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.WRITE_PROPERTY, true, false));
                case "DS-WPM-A": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.WRITE_PROP_MULTIPLE, false, true));
                case "DS-WPM-B": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.WRITE_PROP_MULTIPLE, true, false));
                case "AE-N-I-B": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.CONFIRMED_EVENT_NOTIFICATION, false, true),
                    new BIBBservice(SERVICES_SUPPORTED.UNCONFIRMED_EVENT_NOTIFICATION, false, true));
                case "AE-ACK-B": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.ACKNOWLEDGE_ALARM, true, false));
                case "AE-INFO-B": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.GET_EVENT_INFORMATION, true, false));
                case "AE-ESUM-B": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.GET_ENROLLMENT_SUMMARY, true, false));
                case "T-ATR-B": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.READ_RANGE, true, false));
                // Device discovery pairs two services with swapped roles. Here Who-Is gets the
                // A-side (initiate) flags and I-Am the B-side (execute) flags, while DM-DDB-B
                // below reverses both.
                case "DM-DDB-A": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.WHO_IS, false, true),
                    new BIBBservice(SERVICES_SUPPORTED.I_AM, true, false));
                case "DM-DDB-B": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.WHO_IS, true, false),
                    new BIBBservice(SERVICES_SUPPORTED.I_AM, false, true));
                case "DM-DOB-B": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.WHO_HAS, true, false),
                    new BIBBservice(SERVICES_SUPPORTED.I_HAVE, false, true));
                case "DM-DCC-B": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.DEVICE_COMMUNICATION_CONTROL, true, false));
                case "DM-RD-B": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.REINITIALIZE_DEVICE, true, false));
                // Backup and restore is the only BIBB here with three services, all executed: file
                // reads, file writes and ReinitializeDevice.
                case "DM-BR-B": return new BIBBitem(name, new BIBBservice(SERVICES_SUPPORTED.ATOMIC_READ_FILE, true, false),
                    new BIBBservice(SERVICES_SUPPORTED.ATOMIC_WRITE_FILE, true, false),
                    new BIBBservice(SERVICES_SUPPORTED.REINITIALIZE_DEVICE, true, false));
                // A name with no case, such as a misspelt one, still yields an item, but with an
                // empty service list. Every name BibbsOf lists has a case.
                default: return new BIBBitem(name);
            }
        }

        /// <summary>
        /// The BIBBs each profile requires (those whose services appear in Protocol_Services_Supported; DM-TS-B / DM-UTC-B,
        /// which a device may meet with either service, are left out)
        /// </summary>
        public static List<BIBBitem> BibbsOf(Profile profile)
        {
            string[] names;
            // B_SS and any value outside the enum fall to the default and get DS-RP-B alone.
            switch (profile)
            {
                case Profile.B_OWS:
                    names = new[] { "DS-RP-A", "DS-RP-B", "DS-RPM-A", "DS-WP-A", "DS-WPM-A", "DM-DDB-A", "DM-DDB-B" };
                    break;
                case Profile.B_BC:
                    names = new[] { "DS-RP-A", "DS-RP-B", "DS-RPM-A", "DS-RPM-B", "DS-WP-A", "DS-WP-B", "DS-WPM-B", "AE-N-I-B", "AE-ACK-B",
                        "AE-INFO-B", "AE-ESUM-B", "T-ATR-B", "DM-DDB-A", "DM-DDB-B", "DM-DOB-B", "DM-DCC-B", "DM-RD-B", "DM-BR-B" };
                    break;
                case Profile.B_AAC:
                    names = new[] { "DS-RP-B", "DS-RPM-B", "DS-WP-B", "DS-WPM-B", "AE-N-I-B", "AE-ACK-B", "AE-INFO-B", "DM-DDB-B", "DM-DOB-B",
                        "DM-DCC-B", "DM-RD-B", "DM-BR-B" };
                    break;
                case Profile.B_ASC:
                    names = new[] { "DS-RP-B", "DS-WP-B", "DM-DDB-B", "DM-DOB-B", "DM-DCC-B" };
                    break;
                case Profile.B_SA:
                    names = new[] { "DS-RP-B", "DS-WP-B" };
                    break;
                default:
                    names = new[] { "DS-RP-B" };
                    break;
            }
            // ConvertAll calls Bibb once per name in array order, so the list keeps the order
            // written above; B_SA, for example, gives DS-RP-B then DS-WP-B.
            return new List<BIBBitem>(System.Array.ConvertAll(names, Bibb));
        }
    }

    /// <summary>
    /// A BIBB of a device profile and its services
    /// </summary>
    public class BIBBitem
    {
        public string name;
        public List<BIBBservice> bibbServices;

        public BIBBitem(string name, params BIBBservice[] services)
        {
            this.name = name;
            // When called with no services, params supplies an empty array, so bibbServices is
            // empty rather than null.
            bibbServices = new List<BIBBservice>(services);
        }

        public override string ToString()
        {
            return name;
        }
    }

    /// <summary>
    /// The device profile the user set for a device (Device Settings), and the BIBBs it requires
    /// </summary>
    public class BACnetProfile
    {
        public BACnetNodeProfiles.Profile profileEnum2;

        /// <summary>
        /// The parameterless constructor lets XmlSerializer create the object; profileEnum2 stays
        /// B_OWS until the stored value is read in.
        /// </summary>
        public BACnetProfile()
        {
        }

        public BACnetProfile(BACnetNodeProfiles.Profile profile)
        {
            profileEnum2 = profile;
        }

        /// <summary>
        /// XmlIgnore keeps the computed list out of serialization, so only profileEnum2 is saved
        /// and the BIBBs are rebuilt from it on every read.
        /// </summary>
        [XmlIgnore]
        public List<BIBBitem> bibbItemList
        {
            get { return BACnetNodeProfiles.BibbsOf(profileEnum2); }
        }
    }

    public partial class BACnetNodeParameters
    {
        /// <summary>
        /// The device profile set in Device Settings (null: none set)
        /// </summary>
        public BACnetProfile BACnetProfile;
    }
}
