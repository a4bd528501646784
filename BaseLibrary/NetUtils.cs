using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BaseLibrary
{
    public class NetUtils
    {
        private const int maxHops = 30;
        private const int timeoutMs = 2000;

        /// <summary>
        /// Trace route: pings the host with TTL = firstTtl, firstTtl + 1, ... and yields the address of each hop that
        /// answers, the host's own address last. Stops at the host, after maxHops, or when a probe fails outright;
        /// yields nothing when the name does not resolve.
        /// </summary>
        public static IEnumerable<IPAddress> GetTraceRoute(string host, int firstTtl)
        {
            // This is an iterator: the DNS lookup and pings run only when the result is
            // enumerated.
            IPAddress destination;
            try
            {
                // Only IPv4 is used; a host with only IPv6 addresses yields nothing.
                destination = Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (SocketException)
            {
                yield break;
            }
            if (destination == null)
            {
                yield break;
            }

            byte[] buffer = new byte[32];
            using (Ping ping = new Ping())
            {
                // A firstTtl above maxHops yields nothing.
                for (int ttl = firstTtl; ttl <= maxHops; ttl++)
                {
                    PingReply reply;
                    try
                    {
                        // A router that drops the probe when the TTL runs out answers TtlExpired
                        // with its own address.
                        reply = ping.Send(destination, timeoutMs, buffer, new PingOptions(ttl, true));
                    }
                    catch (PingException)
                    {
                        yield break;
                    }

                    if (reply.Status == IPStatus.Success)
                    {
                        yield return reply.Address;
                        yield break;
                    }
                    // A hop that times out yields nothing, and the next TTL is tried.
                    if (reply.Status == IPStatus.TtlExpired)
                    {
                        yield return reply.Address;
                    }
                    else if (reply.Status != IPStatus.TimedOut)
                    {
                        yield break;        // unreachable and the like: no further hop will answer
                    }
                }
            }
        }
    }
}
