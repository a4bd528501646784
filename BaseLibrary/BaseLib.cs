/*
 * Shared definitions and static helpers for the BACnet applications: enums for user levels, user
 * queries, network commands, STUN messages and NAT types, ports, packet types and breakpoint
 * flags, plus two delegates and a channel shutdown interface. BaseLib keeps its state in static
 * fields, so every caller in the process shares one saved cursor, one millisecond clock, one set
 * of breakpoint flags and one free-pass flag. The breakpoint helpers form a loop:
 * SetBreakPointTrigger adds flags, and CheckBreakPointFlag or CheckBreakPointTrigger each consume
 * one flag when it is found. The icon and noInternet members forward to static state held in
 * Reporters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using Reporters;

namespace BaseLibrary{

    public enum UserLevel
    {
        Expired,
        Demo,
        Silver,
        Gold,
        Platinum,
        Alpha,
        /// <summary>
        /// These aliases reuse existing values, for example Professional and License3 are both 3,
        /// like Gold, so they compare equal, and turning the value 3 back into a name may give any
        /// one of the aliases.
        /// </summary>
        Professional = Gold, UserLevelCChannels = Platinum, UserLevelPlatinum = Platinum,
        TRIAL = Demo, uBASICS = Silver, licensedProduction = Gold,
        License3 = Gold
    }

    public enum UserQueryTypes
    {
        Undefined,
        DoesUserExist,
        CreateNewUser,
        ValidateUser,
        UpdateUser,
        GetUserDetails,
        UserExists,
        UserDetails,
        UserUpdated,
        UserCreated
    }

    public enum NetworkCommandTypes
    {
        Undefined,
        ServerResponse,
        UserQuery,
    }

    public delegate void UDPPacketArrivedDelegate(CommChannelPacketUDP updPacket);
    public delegate int ThreadCompleteDelegate();

    public enum STUN_MessageType
    {
        BindingRequest = 0x0001,
        BindingResponse = 0x0101,
        BindingErrorResponse = 0x0111,
        SharedSecretRequest = 0x0002,
        SharedSecretResponse = 0x0102,
        SharedSecretErrorResponse = 0x0112,
    }

    public enum STUN_NetType
    {
        UdpBlocked,
        OpenInternet,
        SymmetricUdpFirewall,
        FullCone,
        RestrictedCone,
        PortRestrictedCone,
        Symmetric,
    }

    public enum MyPorts{
        Terminal = 41796,
        /// <summary>
        /// Each of these takes the next value after Terminal, so this one is 41797 and
        /// BTTcommandPort is 41798.
        /// </summary>
        BTAtraffic2listenOnly,
        BTTcommandPort,
    }

    public enum BTApacketType : int
    {
        BACstd = 0x20,
        TextMsg = 0x21,
        PTP_Delay_Req = 0x22,
        PTP_Delay_Resp = 0x23,
        PTP_Follow_Up = 0x24,
        PTP_Sync = 0x25,
        TextMsgStartup = 0x26,
        TextMsgPanic = 0x27,
        MSTPCritStat = 0x28,
        MSTPframe = 0x29,
        MSTPtransition = 0x2a,
        MSTPstateMachine = 0x2b,
        MemoryAllocStat = 0x2c,
        TextMsgLog = 0x2d,
        TextMsgBTCtest = 0x2e,
        Hexdump = 0x2f,
        MSTPstateMachine2 = 0x30,
        BTA_HaveYouSeenApp = 0x3c,
        BTA_HaveYouSeenNet = 0x3d,
        BTT_HaveYouSeenUnconfirmed = 0x3e,
        BTA_IhaveSeen = 0x3f,
        BTA_IhaveNotSeen = 0x40,
        BTA_WhoIs = 0x41,
        BTA_IAm = 0x42,
        ClientAlive = 0x43,
        BTT_ActAsRouterToNetwork = 0x44,
        BTT_Ack = 0x45,
        BTT_SendNetworkMessage = 0x46,
        BCR_Control = 0x47,
        BCR_Payload = 0x48,
        BCR_PingPong = 0x49,
        TextMsgNotice = 0x4a,
        TextMsgWarning = 0x4b,
        TextMsgInfo = 0x4c,
        SimplestPing = 0x4d,
        TextMsgTestServer = 0x4e,
        BTA_PID_DATA_PACKET = 0x4f,
        BTA_PID_ACK = 0x50,

        HelloWorld = 18533,
        PacketLostTest = 18534
    }

    public interface iPhysChannel
    {
        void ShutDown();
    }

    /// <summary>
    /// Each member other than NONE is a single bit, so values can be ORed into one set and tested
    /// one by one with HasFlag.
    /// </summary>
    [Flags]
    public enum BreakType
    {
        NONE                = 0x0000000,
        DECODE              = 0x00000001,
        DECODE_NPDU         = 0x00000002,
        DECODE_APDU         = 0x00000004,
        WAITFORPACKET       = 0x00000008,
        WIP                 = 0x00000010,
        DURATION_TESTS      = 0x00000020,
        ENCODE              = 0x00000040,
        DECODE_COMPLEX_ACK  = 0x00000080,
        DECODE_PROPERTY     = 0x00000100,
        ENCODE_APDU         = 0x00000200,
        BREAK_ON_RETURN     = 0x00000400,
        DECODE_WPM          = 0x00000800,
        UPDATE_TREEVIEW     = 0x00001000,
        DECODE_SIMPLE_ACK   = 0x00002000,
        INCOMING_PACKET     = 0x00004000,
        DiagnosticStart = 0x00008000, Device_Rings_A_Bell = 0x00010000, Test = 0x00020000,
    }
    

    // This file contains classes that are commonly used in all BACnet Stack over Internet
    // applications. The entire collection of classes is referred to as the BACnet "Base Library"
    public class BaseLib
    {
        /// <summary>
        /// Marked volatile so that a write made on one thread is seen by reads on other threads.
        /// </summary>
        public static volatile bool shutDownInitiated;
        /// <summary>
        /// Holds only one saved cursor, so a second push before a pop overwrites the first saved
        /// cursor.
        /// </summary>
        private static Cursor oldCursor;
        private static Stopwatch _stopWatch;
        public static BreakType breakPointTrigger;
        /// <summary>
        /// A one-shot flag: set by BreakPointTriggerSetFreePass and cleared by the first
        /// BreakPointTriggerUseFreePass that reads it.
        /// </summary>
        static bool freePass;

        public static bool noInternet //used when no internet is available, or expected.
        {
            get { return Reporters.Reports.noInternet; }
            set { Reporters.Reports.noInternet = value; }
        }

        /// <summary>
        /// Only the first non-null icon is stored, and later calls leave it unchanged.
        /// </summary>
        public static void SetDefaultIcon(Icon icon)
        {
            //this sets the icon globally for all future Reports/Dialogs etc.
            //USING THIS IS OPTIONAL. but you need to set it before using Reports.
            if (Reporters.staticsForReporters._globalIcon == null)
            {
                Reporters.staticsForReporters._globalIcon = icon;
            }
        }

        public static Icon globalIcon
        {
            get { return Reporters.staticsForReporters._globalIcon; }
            set { SetDefaultIcon(value); }
        }

        // Outputs bytes
        public static String HexDump(byte[] arr, int start, int len)
        {
            string s = "";
            // The end is clipped to the array length. With a 4-byte array, start 2 and len 10,
            // only indexes 2 and 3 are printed. Each byte is written as two lowercase hex digits
            // followed by a space, so the result ends with a space.
            for (int ix = start; ix < Math.Min(arr.Length, start + len); ix++)
            {
                s += String.Format("{0:x2} ", arr[ix]);
            }
            return s;
        }
        public static String HexDump(byte[] arr, int len)
        {
            return HexDump(arr, 0, len);
        }
        public static String HexDump(byte[] arr)
        {
            return HexDump(arr, arr.Length);
        }

        public static void ctPushCusor(Cursor newCursor)
        {
            oldCursor = Cursor.Current;
            Cursor.Current = newCursor;
        }

        public static void ctPopCursor()
        {
            Cursor.Current = oldCursor;
        }

        public static long GetMillisecondTime()
        {
            // The stopwatch is created on the first call, so that call returns 0 and all later
            // times count from it.
            if (_stopWatch == null) _stopWatch = Stopwatch.StartNew();
            return _stopWatch.ElapsedMilliseconds;
        }

        public static bool CheckForMillisecondTimeout(long startTime, long timeoutMS)
        {
            // The test is strictly greater than. With startTime 1000 and timeoutMS 500, this
            // returns true only once the clock reads 1501 or more.
            if (startTime + timeoutMS < GetMillisecondTime())
                return true;
            else
                return false;
        }

        public static String StringifyList<T>(List<T> ourList)
        {
            string s = "";
            // An empty list gives an empty string.
            if (ourList.Count == 0) return s;
            foreach (T anObject in ourList)
            {
                s += anObject.ToString() + ", ";
            }
            // Removes the final ", " separator. It also removes any commas or spaces at the end of
            // the last item's own text.
            return s.TrimEnd(' ', ',');
        }

        public static bool doesValidFileExist(string filename)
        {

            // IsNullOrEmpty is checked first so that IndexOfAny is never called on null. On
            // failure the user sees a dialog, and false is returned.
            bool value = (!String.IsNullOrEmpty(filename) && filename.IndexOfAny(Path.GetInvalidPathChars()) < 0 && File.Exists(filename));
            if (!value)
            {
                MessageBox.Show("The filename you entered does not seem exist, or be valid", "Illegal Filename", MessageBoxButtons.OK);
            }
            return value;
        }

        public static void BreakPointTriggerSetFreePass()
        {
            freePass = true;
        }

        public static bool BreakPointTriggerUseFreePass()
        {
            // Reads the flag and resets it, so only one caller is let through per call to
            // BreakPointTriggerSetFreePass.
            bool isFree = freePass;
            freePass = false;
            return isFree;
        }

        public static void SetBreakPointTrigger(BreakType bt)
        {
            //Or some flags together to create a higher breakpoint set
            breakPointTrigger |= bt;
        }

        public static void ClearBreakPointTrigger(BreakType bt)
        {
            breakPointTrigger = BreakType.NONE;
        }

        /// <summary>
        /// Example: if the trigger holds DECODE|ENCODE (0x41), checking DECODE returns true and
        /// leaves ENCODE (0x40). Checking NONE always returns true, because HasFlag of zero is
        /// always true.
        /// </summary>
        public static bool CheckBreakPointFlag(BreakType bt)
        {
            //this method clears the breakPointTrigger if it is set.
            if (breakPointTrigger.HasFlag(bt))
            {
                //remove this one, but don't wipe out list.
                breakPointTrigger &= ~(bt);
                return true;
            }
            return false;

        }

        public static void CheckBreakPointTrigger(BreakType bt)
        {
            //this method clears the breakPointTrigger if it is set.
            if (breakPointTrigger.HasFlag(bt))
            {
                //remove this one, but don't wipe out list.
                breakPointTrigger &= ~(bt);
                // In developer mode execution stops in the debugger. Otherwise a panic message is
                // reported through Reports, and the flag stays consumed either way.
                if (Reporters.Reports.developerMode)
                {
                    Debugger.Break();
                    return;
                }
                else
                {
                    Reports.MessagePanic("m2727 - Lurking Developer Mode");
                }
            }

        }

    }
}
