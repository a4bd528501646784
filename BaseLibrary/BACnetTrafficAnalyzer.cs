/*
 * Builds packets for the BACnet Traffic Analyzer and sends them out. Each packet opens with its
 * type as two big-endian bytes. Text packets then carry ASCII text at a fixed offset, and capture
 * packets carry the CommonSetup header followed by the captured bytes. The text and capture
 * senders all end in SendBTAPacket, which does nothing unless the saved enableBTA setting is on.
 */
using System;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Reporters;
using System.Windows.Forms;
using System.Linq;

namespace BaseLibrary
{
	/// <summary>
	/// The base buffer is the 1514-byte default, so the constructor leaves the type in bytes 0-1
	/// and ptr at 2 for the body.
	/// </summary>
	public class BTApacket : BuildBufferBase
	{
		public BTApacket(BTApacketType type)
		{
			AddUInt16((ushort)type);
		}
	}
	public static class BACnetTrafficAnalyzer
	{
		/// <summary>
		/// BTA is not your average UDP traffic - you need to broadcast on every port
		/// to catch it all.
		///
		/// This should not be used when creating OurSocket's becuase they will steal
		/// the packets intended for the main BTA Interface listener.
		/// </summary>
		public static ushort[] btaPorts = new ushort[]{
			60881,
			61077,
			47824,
			33330,
			44440,
			55550,
			61111
		};
		/// <summary>
		/// While this is null, SendBTAPacket sends through the lazily created udpc to the
		/// configured btaAddress instead.
		/// </summary>
		public static PhysChannelUDP btaChannel = null;

		/// <summary>
		/// Sends a packet holding only the type. It bypasses SendBTAPacket, so it ignores
		/// enableBTA. A null ipaddr broadcasts; otherwise it unicasts to that address.
		/// </summary>
		public static void SendBTAmessage(PhysChannelUDP physChannel, BTApacketType pt, IPAddress ipaddr=null)
		{
			BuildBufferBase bbuf = new BuildBufferBase();
			bbuf.AddUInt16((ushort)pt);
			if (ipaddr == null)
			{
			    physChannel.Broadcast(bbuf, 41797, false);
			} else
			{
				physChannel.OurSendTo(bbuf, new IPEndPoint(ipaddr, 41797), null);
			}
		}
	    public static void SendBTAtextMessage(string message)
	    {
	        SendBTAgenericMessage(BTApacketType.TextMsgStartup, message);
	    }
	    public static void SendBTAstartupMessage(string message)
	    {
	        SendBTAgenericMessage(BTApacketType.TextMsgBTCtest, message);
	    }
	    public static void SendBTAlogMessage(string message)
	    {
	        SendBTAgenericMessage(BTApacketType.TextMsgLog, message);
	    }
	    public static void SendBTAconfigMessage(string message)
	    {
	        SendBTAgenericMessage(BTApacketType.TextMsgNotice, message);
	    }
        public static void SendBTAtestServerMessage(string message)
        {
             SendBTAgenericMessage(BTApacketType.TextMsgTestServer, message);
        }

	    /// <summary>
	    /// Bytes 2-21 stay zero from the fresh array and the text starts at byte 22. The character
	    /// count is capped at remainingSpace, 1514 - 22 = 1492, so a 2000-character message keeps
	    /// its first 1492 characters and ptr ends at 1514.
	    /// </summary>
	    static void SendBTAgenericMessage(BTApacketType msgType, string message)
	    {
	        BuildBufferBase bbuf = new BuildBufferBase();
	        bbuf.AddUInt16((byte)msgType);
	        bbuf.ptr = 22;
	        
	        try
	        {
	            int count = System.Text.Encoding.ASCII.GetBytes(message, 0, Math.Min(bbuf.remainingSpace, message.Length), bbuf.buildbuf, bbuf.ptr);
	            bbuf.ptr += count;
	        }
	        catch
	        {
	            // If encoding throws, this fixed text is written at offset 22 instead, so a packet
	            // is still sent.
	            string errmsg = "m2178 - string to long to encode in available buffer";
	            System.Text.Encoding.ASCII.GetBytes(errmsg, 0, errmsg.Length, bbuf.buildbuf, bbuf.ptr);
	            bbuf.ptr += System.Text.Encoding.ASCII.GetByteCount(errmsg);
	        }

	        SendBTAPacket(bbuf);
	    }

	    /// <summary>
	    /// The setter saves the settings at once, so the choice persists across runs.
	    /// </summary>
	    public static bool enableBTA
	    {
	        get
	        {
	            return Properties.Settings.Default.enableBTA;
	        }
	        set
	        {
	            Properties.Settings.Default.enableBTA = value;
	            Properties.Settings.Default.Save();
	        }
	    }
		/// <summary>
		/// Created on first use by SendBTAPacket when btaChannel is null, and closed by OnBTAexit.
		/// </summary>
		static UdpClient udpc;
		static void OnBTAexit(object sender, EventArgs e)
		{
			udpc.Close();
		}
		/// <summary>
		/// Appends from bbuf's current ptr: type, an 8-byte timestamp, the agent endpoint, a
		/// direction byte (1 sending, 0 receiving), two pad bytes, then the source and destination
		/// endpoints, each preceded by a 6.
		/// </summary>
		public static void CommonSetup(IPEndPoint agentEndpoint, IPEndPoint sourceEndpoint, IPEndPoint destEndpoint, BTApacketType btaType, bool sending, BuildBufferBase bbuf)
		{
			bbuf.AddUInt16((ushort)btaType);
			Timestamp ts = new Timestamp();
			ts.Encode(bbuf);
			myIPEndPoint oep;

			// Only a product whose name contains "Test Client" encodes the real agent endpoint.
			if (Application.ProductName.Contains("Test Client"))
			{
				oep = new myIPEndPoint(agentEndpoint);
				oep.Encode(bbuf);
			} else
			{
				oep = new myIPEndPoint("3.3.3.3:3");
				oep.Encode(bbuf);
			}
			// Pack Code and BACnet parms
			if (sending) { bbuf.AddByte(1); } else { bbuf.AddByte(0); }
			bbuf.AddUInt16(0);      // pad
			oep = new myIPEndPoint(sourceEndpoint);
			bbuf.AddByte(6); oep.Encode(bbuf);
			oep = new myIPEndPoint(destEndpoint);
			bbuf.AddByte(6); oep.Encode(bbuf);

		}
		public static void SendBTAPacketCapture(myIPEndPoint agentEndpoint, myIPEndPoint sourceEndpoint, myIPEndPoint destEndpoint, BTApacketType btaType, bool sending, BuildBufferBase payloadBbuf)
		{
			BuildBufferBase bbuf = new BuildBufferBase();

			CommonSetup(agentEndpoint, sourceEndpoint, destEndpoint, btaType, sending, bbuf);

            // A nonzero ptr gives the payload length; a ptr of 0 takes the whole buffer. For
            // example, a payload built to ptr 40 adds 40 bytes, and a 60-byte buffer left at ptr 0
            // adds all 60.
            if (payloadBbuf.ptr!=0)
			{
				bbuf.AddBytes(payloadBbuf.buildbuf, payloadBbuf.ptr);
			} else
			{
				bbuf.AddBytes(payloadBbuf.buildbuf, payloadBbuf.bbuflen);
			}

			SendBTAPacket(bbuf);
		}
		public static void SendBTAPacketCaptureUDP(IPEndPoint agentEndpoint, IPEndPoint sourceEndpoint, IPEndPoint destEndpoint, BTApacketType btaType,
			bool sending, BuildBufferBase payloadBbuf)
		{
			BuildBufferBase bbuf = new BuildBufferBase();

			CommonSetup(agentEndpoint, sourceEndpoint, destEndpoint, btaType, sending, bbuf);

            if (payloadBbuf.ptr != 0)
			{
				bbuf.AddBytes(payloadBbuf.buildbuf, payloadBbuf.ptr);
			} else
			{
				bbuf.AddBytes(payloadBbuf.buildbuf, payloadBbuf.bbuflen);
			}

			SendBTAPacket(bbuf);
		}
		/// <summary>
		/// OurSocket.OurSendTo calls this for each outgoing datagram while enableBTA is on. It
		/// passes the socket's local endpoint as both agent and source.
		/// </summary>
		public static void SendBTAPacketCaptureUDP(IPEndPoint agentEndpoint, IPEndPoint sourceEndpoint, IPEndPoint destEndpoint, BTApacketType btaType,
			bool sending, byte[]outbuf, int len)
		{
			BuildBufferBase bbuf = new BuildBufferBase();

			CommonSetup(agentEndpoint, sourceEndpoint, destEndpoint, btaType, sending, bbuf);
			bbuf.AddBytes(outbuf, len);

			SendBTAPacket(bbuf);
		}
        public static void BroadcastBTAPacket(BuildBufferBase bbuf, ushort port)
		{
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
			foreach(NetworkInterface ic in nics)
			{
				if (ic.OperationalStatus == OperationalStatus.Up && ic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
				{
					if (ic.Name.Contains("Loopback")) { Reports.MessagePanic("m2351"); continue; }
					IPInterfaceProperties ipIntfrProperties = ic.GetIPProperties();
					UnicastIPAddressInformationCollection uipaic = ipIntfrProperties.UnicastAddresses;
					foreach(UnicastIPAddressInformation uipai in uipaic)
					{
						if (uipai.Address.AddressFamily == AddressFamily.InterNetwork)
						{
						}
					}
				}
			}
		}
        /// <summary>
        /// Sends only the first ptr bytes. Through btaChannel, a null destAddr means broadcast, and
        /// send errors are reported.
        /// </summary>
        public static void SendBTAPacket(BuildBufferBase bbuf, myIPEndPoint destAddr = null)
		{
			if (!enableBTA) return;

			if (btaChannel != null)
			{
                try
                {
                    if (destAddr == null)
                    {
                        btaChannel.Broadcast(bbuf, 41797, true);
                    } else
                    {
                        btaChannel.commChannelSocket.SendTo(bbuf.buildbuf, bbuf.ptr, SocketFlags.None, destAddr);
                    }
                }
                catch (Exception e)
                {
                    Reports.MessagePanic("m2179", e);
                }
            }
            else
            {
                if (udpc == null)
                {
                    // The hook is registered in the same branch that creates udpc, so it is added
                    // only once.
                    AppDomain.CurrentDomain.ProcessExit += OnBTAexit;
                    udpc = new UdpClient();
                }

                // Errors here, including an unparsable btaAddress, are swallowed, and the packet
                // is dropped.
                try
                {
                    Reports.MessageTodo("mxxxx - this is not a satisfactory broadcast - will only b'cast on one of the interfaces", new DateTime(2021, 8, 21));
                    IPAddress addr = IPAddress.Parse(Properties.Settings.Default.btaAddress);
                    udpc.Send(bbuf.buildbuf, bbuf.ptr, new IPEndPoint(addr, 41797));
                }
                catch (Exception)
                {
                }
            }
        }
	}
}
