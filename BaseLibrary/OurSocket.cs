using System;
using System.Net;
using System.Net.Sockets;
using Reporters;
using System.Diagnostics;

namespace BaseLibrary
{
	/// <summary>
	/// Adds nothing to Socket; OurSocket builds on it.
	/// </summary>
	public class OurSocketBasic : Socket
	{
		public OurSocketBasic(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType) : base(addressFamily, socketType, protocolType)
		{
		}
	}
	/// <summary>
	/// A UDP socket that is always bound by its constructor, with broadcast enabled and sends paced
	/// by the shared throttle. LocalEndPoint is therefore set on every constructed instance.
	/// </summary>
	public class OurSocket : OurSocketBasic
	{
		public string sIPaddr;

		public int ourSocketPort
        {
			get
            {
				// shadowPort is set only as the last step of a constructor whose bind succeeded.
				if (shadowPort == null)
                {
					throw new ProgrammingException("m2352", null);
                }
				else
					return shadowPort.Value;
            }
        }
		int? shadowPort = null;

		/// <summary>
		/// You need to throttle network traffic. Some devices cannot accept transmissions a few milliseconds apart
		/// Set this to some ms value - the send routines will delay by enough time to get the programmed throttle time
		/// after the prior transmission - send times can go over this value.
		/// </summary>
		public static uint? throttle = null;

		static Stopwatch sw;

		/// <summary>
		/// Started at construction, so the first send is also paced from the moment the socket was
		/// made.
		/// </summary>
		public Stopwatch lastSent = Stopwatch.StartNew();
		/// <summary>
		/// Constructor to create a UDP Socket. 
		/// </summary>
		/// <param name="ifName">Which interface to use. If it is Any do not specify the port as a parameter, 
		/// if it is anything else specify the port.</param>
		/// <returns>A socket</returns>
		public OurSocket(string ifName, int port) : base(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
		{
			// For "Any", each IPv4 address of this host is test-bound on the port first. A port
			// taken on any one interface is then reported, instead of being hidden behind the
			// wildcard bind below.
			if (ifName == "Any")
			{
				IPHostEntry host;
				host = Dns.GetHostEntry(Dns.GetHostName());
				foreach (IPAddress ip in host.AddressList)
				{
					if (ip.AddressFamily == AddressFamily.InterNetwork)
					{
						Socket l = null;
						try
						{
							l = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
							IPEndPoint aepRaw = new IPEndPoint(ip.Address, port);
							l.Bind(aepRaw);
						}
						catch
						{
							throw new ExceptionPortInUse(string.Format("Could not open IP Port - Is Port {0} in use?", port));
						}
						finally
						{
							// The probe socket is closed either way, freeing the port for the real
							// bind below.
							l.Close();
						}
					}
				}
			}
			else
			{
				Socket l = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                try
                {
					// IPAddress.Parse is inside the try, so a malformed ifName is also reported as
					// ExceptionPortInUse.
					l.Bind(new IPEndPoint(IPAddress.Parse(ifName), port));
				}
				catch
                {
					throw new ExceptionPortInUse(string.Format("Could not open IP Port - Is Port {0} in use?", port));
				}
				finally
                {
					l.Close();
                }
			}
			IPEndPoint aep;
			if (ifName == "Any")
			{
				aep = new IPEndPoint(IPAddress.Any, port);
			}
			else
			{
				aep = new IPEndPoint(System.Net.IPAddress.Parse(ifName), port);
			}
			SendBufferSize = 65535;
			// Sends to a broadcast address fail without this option.
			SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
			try
			{
				Bind(aep);
			}
			catch
			{
				throw new ExceptionPortInUse(string.Format("Could not open IP Port - Is Port {0} in use?", port));
			}
			sIPaddr = ifName;
			shadowPort = port;
		}

		public int OurSendTo(BuildBufferBase bbuf, IPEndPoint ipep, Stopwatch latencyStopwatch)
        {
			return OurSendTo(bbuf.buildbuf, bbuf.ptr, ipep, latencyStopwatch);
        }
		public void DoThrottle()
        {
            lock (this)
            {
				if (throttle!=null)
                { 
					// Sleeps for the rest of the interval: with throttle 20 ms and 7 ms since the
					// last send, it sleeps 13 ms. The lock serialises senders on this socket only;
					// throttle is static and shared by every socket.
					if (lastSent.ElapsedMilliseconds < throttle)
					{
						System.Threading.Thread.Sleep((int)(throttle - lastSent.ElapsedMilliseconds));
					}
				}
				else
					Reports.MessagePanic("m2528 - We need to enforce explicit throttling in all projects");
            }

        }
        /// <summary>
        /// Since this is a connectionless protocol, We have to specify the ippointer each time we send a message
        /// </summary>
        /// <param name="ipep"></param>
        /// <param name="outbuf"></param>
        /// <param name="sz"></param>
        /// <returns></returns>
        public int OurSendTo (byte[] outbuf, int sz, System.Net.IPEndPoint ipep, Stopwatch latencyStopwatch)
		{
			DoThrottle();
			// Restarted after the wait and before the send, so the interval runs from send start
			// to send start. A send that is skipped or fails below still counts.
			lastSent.Restart();
			if (latencyStopwatch!=null)	latencyStopwatch.Restart();

			// A short size is only reported; the packet is still sent.
			if (sz < 4) { Reports.MessagePanic(string.Format("m2487 - size is {0}, investigate, (out of interest only)", sz)); } 
			// Checked after throttling, so during shutdown a send still waits out the interval and
			// then returns 0.
			if (BaseLib.shutDownInitiated) return 0;

			try 
			{ 
                if (BACnetTrafficAnalyzer.enableBTA)
                {
                    BACnetTrafficAnalyzer.SendBTAPacketCaptureUDP(
                        (IPEndPoint)this.LocalEndPoint, (IPEndPoint)this.LocalEndPoint, ipep, BTApacketType.BACstd,
					    true, outbuf, sz);
                }
                // Only the first sz bytes of outbuf go out.
                return SendTo(outbuf, sz, SocketFlags.None, ipep);
			}
			catch (Exception e)
            {
				string ipepStr = ipep == null ? "NULL" : ipep.ToString();
				Reports.MessageNotify("m1040 - Unable to send packet to " + ipepStr + ", due to [" + e.ToString() + "]. Check Network Connection");
				// 0 is returned both here and on shutdown, so a caller cannot tell the two apart.
				return 0;
			}

        }
	}
}
