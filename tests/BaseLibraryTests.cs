/*
 * Unit tests for BaseLibrary that run without the site window. They cover the big-endian byte
 * buffer and its end-of-data checks, string decoding that records a meta comment for embedded
 * NULLs, Timestamp arithmetic and encoding, the EtaTimer, and the switch that decides whether
 * packets are copied to the BTA address.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BaseLibrary;
using Xunit;

namespace BACnet_Site_Auditor.Tests
{
    // BTA packets are sent while the global enableBTA is on: no diagnostic may log to the BTA meanwhile
    [Collection("Debug datagrams")]
    public class BaseLibraryTests
    {
        [Fact]
        public void BuildBufferEncodesBigEndianAndStopsAtItsEnd()
        {
            // Writes a mix of values into one growing buffer and checks the first 19 encoded
            // bytes: 0x1234 gives 12 34, -2 gives ff ff ff fe, and the endpoint gives 127 0 0 1
            // followed by port 47808 as ba c0.
            BuildBufferBase bbuf = new BuildBufferBase();
            bbuf.AddUInt16(0x1234);
            bbuf.AddInt32(-2);
            new myIPEndPoint("127.0.0.1:47808").Encode(bbuf);
            bbuf.EncodeString("ab");
            bbuf.EncodeString("abcd");
            Assert.Equal(new byte[] { 0x12, 0x34, 0xff, 0xff, 0xff, 0xfe, 127, 0, 0, 1, 0xba, 0xc0, 3, 0, (byte)'a', (byte)'b', 5, 5, 0 },
                bbuf.ToArray().AsSpan(0, 19).ToArray());

            // The reading buffer is limited to bbuf.ptr, the count of bytes written, so reads stop
            // where the encoded data ends.
            BuildBufferBase rbuf = new BuildBufferBase(bbuf.ToArray(), 0, bbuf.ptr);
            Assert.Equal(0x1234, rbuf.DecodeUInt16());
            // The Int32 -2 reads back unsigned as 0xfffffffe, because only the bit pattern is
            // stored.
            Assert.Equal(0xfffffffeu, rbuf.DecodeUInt32());
            // Skips the endpoint's four address bytes and two port bytes, which are not read back
            // here.
            rbuf.ptr += 6;
            Assert.Equal("ab", rbuf.DecodeString());
            Assert.Equal("abcd", rbuf.DecodeString());
            Assert.Null(rbuf.metaCommentsBuildBuffer);
            // Once both strings are read, every further read finds the end of the data and throws
            // ProtocolException.
            Assert.Throws<ProtocolException>(() => rbuf.GetByte());
            Assert.Throws<ProtocolException>(() => rbuf.CheckByte);
            Assert.Throws<ProtocolException>(() => rbuf.DecodeUInt16());
            // Four bytes are needed for a UInt32, and three bytes are too few.
            Assert.Throws<ProtocolException>(() => BuildBufferBase.DecodeUInt32(new byte[] { 1, 2, 3 }, 0));
            // An endpoint string without a port is rejected.
            Assert.Throws<FormatException>(() => new myIPEndPoint("127.0.0.1"));
        }

        [Fact]
        public void StringWithEmbeddedNullIsDecodedWithAMetaComment()
        {
            // Developer mode is switched on before decoding, and the test then expects the decoder
            // to record comments on the buffer.
            Reporters.Reports.developerMode = true;
            // As in the encoding test above, the length byte is the character count plus one: 4
            // for the three characters 'a', NULL, 'b'.
            BuildBufferBase bbuf = new BuildBufferBase(new byte[] { 4, 0, (byte)'a', 0, (byte)'b' }, 0);
            // The NULL stays in the returned string and is reported through the meta comments.
            Assert.Equal("a\0b", bbuf.DecodeString());
            Assert.Equal(2, bbuf.metaCommentsBuildBuffer.commentList.Count);
            Assert.StartsWith("NULL characters embedded", bbuf.metaCommentsBuildBuffer.commentList[0].text);
        }

        [Fact]
        public void TimestampsOrderAndSubtractAcrossASecond()
        {
            // The times are built in UTC and converted to local time, so the expected difference
            // and text do not depend on the machine's time zone.
            Timestamp t1 = new Timestamp(new DateTime(2024, 1, 1, 0, 0, 0, 900, DateTimeKind.Utc).ToLocalTime());
            Timestamp t2 = new Timestamp(new DateTime(2024, 1, 1, 0, 0, 2, 100, DateTimeKind.Utc).ToLocalTime());
            // From second 0.900 to second 2.100 is 1.2 s, which the subtraction returns as
            // 1,200,000,000 units, that is, nanoseconds.
            Assert.Equal(1200000000ul, t2 - t1);
            Assert.Equal(0ul, t1 - t1);
            Assert.True(t1 <= t2);
            Assert.False(t1 >= t2);
            Assert.Equal(-1, Timestamp.Compare(t1, t2));
            Assert.Equal(0, Timestamp.Compare(t2, t2));
            // The text shows the UTC time of day with six fraction digits, even though the input
            // was local time.
            Assert.Equal("00:00:02.100000", t2.ToString());

            BuildBufferBase bbuf = new BuildBufferBase();
            // Encoding takes 8 bytes: a 4-byte count of whole seconds since the Unix epoch
            // (1704067202), then a 4-byte fraction in nanoseconds (100,000,000 for 0.1 s).
            t2.Encode(bbuf);
            Assert.Equal(8, bbuf.ptr);
            Assert.Equal(1704067202u, BuildBufferBase.DecodeUInt32(bbuf.buildbuf, 0));
            Assert.Equal(100000000u, BuildBufferBase.DecodeUInt32(bbuf.buildbuf, 4));
        }

        [Fact]
        public void EtaTimerNeedsAHandlerAndEstimatesTheRest()
        {
            EtaTimer eta = new EtaTimer(1, 5, "Done");
            // Start throws NotImplementedException until SetEvent has given the timer a tick
            // handler.
            Assert.Throws<NotImplementedException>(() => eta.Start());
            // An estimate for 0 is an empty string.
            Assert.Equal(string.Empty, eta.GetETA(0));
            int ticks = 0;
            // Interlocked is used because the handler runs on the timer's thread while the test
            // thread reads the counter.
            eta.SetEvent((s, e) => Interlocked.Increment(ref ticks));
            eta.SetInterval(20);
            eta.Start();
            Thread.Sleep(300);
            // Allows up to 100 × 50 ms = 5 s more for a first tick on a slow machine before the
            // tick count is asserted.
            for (int i = 0; i < 100 && ticks == 0; i++)
            {
                Thread.Sleep(50);
            }
            eta.Stop();
            Assert.True(ticks > 0);
            Assert.True(eta.Elapsed() >= TimeSpan.FromMilliseconds(250));
            // 100 produces the completion text passed to the constructor, and a lower value
            // produces an estimate.
            Assert.Equal("Done", eta.GetETA(100));
            Assert.StartsWith("Estimated Time Remaining: ", eta.GetETA(1));
        }

        [Fact]
        public void BTAPacketsGoToTheBTAAddressOnlyWhenEnabled()
        {
            // no BTA channel, as in the program: the packets go to the setting btaAddress (this machine), port 41797
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 41797)))
            using (OurSocket socket = new OurSocket("127.0.0.1", 47990))
            {
                // Receive throws after 2 s with no packet, so a missing BTA copy fails the test
                // instead of hanging it.
                listener.Client.ReceiveTimeout = 2000;
                // throttle is static on OurSocket, so this value also holds for every other socket
                // in the process.
                OurSocket.throttle = 0;
                IPEndPoint peer = new IPEndPoint(IPAddress.Loopback, 47990);
                byte[] whoIs = { 0x81, 0x0b, 0x00, 0x08, 0x01, 0x00, 0x10, 0x08 };
                try
                {
                    // Both sends made while disabled must not reach the listener, so the first
                    // datagram received is the startup text sent after enabling.
                    BACnetTrafficAnalyzer.enableBTA = false;
                    BACnetTrafficAnalyzer.SendBTAstartupMessage("not sent");
                    socket.OurSendTo(whoIs, whoIs.Length, peer, null);
                    BACnetTrafficAnalyzer.enableBTA = true;
                    BACnetTrafficAnalyzer.SendBTAstartupMessage("Site Auditor started");
                    socket.OurSendTo(whoIs, whoIs.Length, peer, null);
                    // the first packet that arrives is the one sent when enabled
                    IPEndPoint from = null;
                    byte[] packet = listener.Receive(ref from);
                    Assert.Equal((int)BTApacketType.TextMsgBTCtest, BuildBufferBase.DecodeUInt16(packet, 0));
                    // The message text starts at byte 22 of the BTA packet, after its header.
                    Assert.Equal("Site Auditor started", System.Text.Encoding.ASCII.GetString(packet, 22, packet.Length - 22));
                    packet = listener.Receive(ref from);
                    Assert.Equal((int)BTApacketType.BACstd, BuildBufferBase.DecodeUInt16(packet, 0));
                    // The BACnet packet is carried unchanged at the end of the BTA packet.
                    Assert.Equal(whoIs, packet.AsSpan(packet.Length - whoIs.Length).ToArray());
                }
                finally
                {
                    // Resetting the static flag in finally keeps it from staying on for later
                    // tests even when an assertion fails.
                    BACnetTrafficAnalyzer.enableBTA = false;
                }
            }
        }
    }
}
