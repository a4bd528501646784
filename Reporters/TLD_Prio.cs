using System.Linq;

namespace Reporters
{
    /// <summary>
    /// Numbers are fixed explicitly, so renumbering changes the meaning of any stored or compared
    /// value. 0x0004 and 0x000B are unassigned; casting them gives a value with no name.
    /// </summary>
    public enum TLD_Prio
    {
        TLDP_System_Error = 0x0000,
        TLDP_Configuration_Error = 0x0001,
        TLDP_User_Error = 0x0002,
        TLDP_Protocol_Error = 0x0003,
        // error processing of data processing block
        // example: mismatch of stored in packet and fields in converter
        TLDP_Configuration_Message = 0x0005,
        // message from configuration process to the user
        // example "server did not start up on specified port address"
        TLDP_User_Message = 0x0006,
        // message from main application to user
        // example "packet did not decrypt correctly"
        TLDP_Message_Terminal = 0x0007,
        // message from terminal
        // example "the base 64 used in the sip packet isn't valid"
        TLDP_Trace_1 = 0x0008,
        TLDP_Trace_2 = 0x0009,
        TLDP_Trace_3 = 0x000A,
        TLDP_Todo_priority = 0x000C,
        TLDP_Todo = 0x000D,
        TLDP_Startup = 0x000E,
        TLDP_Shutdown = 0x000F
    };
}
