using System.Net;

namespace extensionMethods
{
    public static class StringExtensions
    {
        /// <summary>
        /// The string cut to at most maxLength characters
        /// </summary>
        public static string Truncate(this string value, int maxLength)
        {
            // Null or empty strings come back unchanged. For a non-empty string, maxLength must
            // not be negative, or Substring throws.
            if (string.IsNullOrEmpty(value)) return value;
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}

namespace extensionMethodsA
{
    public static class IPAddressExtensions
    {
        /// <summary>
        /// Orders addresses byte by byte, most significant first (IPv4 before IPv6 if they are mixed)
        /// </summary>
        public static int CompareTo(this IPAddress a, IPAddress b)
        {
            if (b == null) return 1;
            byte[] ab = a.GetAddressBytes();
            byte[] bb = b.GetAddressBytes();
            // Different lengths decide on length alone: a 4-byte IPv4 address sorts before a
            // 16-byte IPv6 address.
            if (ab.Length != bb.Length) return ab.Length.CompareTo(bb.Length);
            for (int i = 0; i < ab.Length; i++)
            {
                if (ab[i] != bb[i]) return ab[i].CompareTo(bb[i]);
            }
            return 0;
        }
    }
}
