/*
 * Reads the router's routing table once and passes unless the reply is a RespTypeError. Any other
 * reply, even an unexpected kind, only gets logged and counts as success.
 */
using BACnetLibrary;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// BC_10_2_2_6_1_Query_Routing&#x20;Table
    /// </summary>
    public class BC_10_2_2_6_1_Query_Routing_Table : RouterDiagnostic
    {
        public BC_10_2_2_6_1_Query_Routing_Table(myTreeNode device) : base(device)
        {
            this.isWriteDiagnostic = true;
            requiresDeviceObject = false;
        }

        protected override void Execute()
        {
            Diagnostic.Log("Querying router tables", true);
            ExchangeType et = this.bacnetNode.ReadRoutingTable(true, false);

            // Only RespTypeError results fail, and the error object is appended to the failure
            // text.
            if (et is RespTypeError)
            {
                MarkDiagnosticFailed("tpde00954 - Unexpected response: " + et);
            }
            else
            {
                Diagnostic.Log("Received Response: " + et, true);
                MarkDiagnosticSuccess();
            }

        }
    }
}
