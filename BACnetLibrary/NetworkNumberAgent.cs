using System;

namespace BACnetLibrary
{
    /// <summary>
    /// A device that told us the local network number (Network-Number-Is), and whether that number was configured or learned
    /// </summary>
    public class NetworkNumberAgent : IComparable<NetworkNumberAgent>
    {
        public BACnetMACaddress macAddress;
        public ushort networkNumber;
        /// <summary>
        /// 1 = configured, 0 = learned (the flag octet of Network-Number-Is)
        /// </summary>
        public byte configured;
        /// <summary>
        /// true if we asked this device directly, false if it answered a broadcast
        /// </summary>
        public bool directedRequest;
        public DateTime timeStamp = DateTime.UtcNow;

        public NetworkNumberAgent(BACnetMACaddress macAddress, ushort networkNumber, byte configured, bool directedRequest)
        {
            this.macAddress = macAddress;
            this.networkNumber = networkNumber;
            this.configured = configured;
            this.directedRequest = directedRequest;
        }

        public int CompareTo(NetworkNumberAgent other)
        {
            if (other == null) return 1;
            int c = networkNumber.CompareTo(other.networkNumber);
            if (c != 0) return c;
            return string.Compare("" + macAddress, "" + other.macAddress, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            NetworkNumberAgent other = obj as NetworkNumberAgent;
            if (other == null) return false;
            return networkNumber == other.networkNumber && configured == other.configured && Equals(macAddress, other.macAddress);
        }

        public override int GetHashCode()
        {
            return networkNumber.GetHashCode() ^ (macAddress == null ? 0 : macAddress.GetHashCode());
        }

        public override string ToString()
        {
            return string.Format("NN {0} ({1}) from {2}", networkNumber, configured == 0 ? "learned" : "configured", macAddress);
        }
    }
}
