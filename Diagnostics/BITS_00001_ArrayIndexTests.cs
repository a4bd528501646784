/*
 * Checks Priority_Array index handling on the first Analog Output of a device. Guard checks on
 * node type, Analog Output support, a found object and a dependency run first, and each ends the
 * run with an ignore or skip mark. It then reads a few properties and reads index 0, requiring a
 * complex ack whose value is 16. Next it reads index 17 with an error PDU expected, and finally
 * reads each index from 1 to 16 in order. A wrong index 0 reply is the only failure this method
 * marks.
 */
namespace Diagnostics
{
    using BaseLibrary;
    using BACnetLibrary;

    using Reporters;
    using DiagnosticSupport;
    using GUILibrary;

    /// <summary>
    /// BITS_00001_ArrayIndexTests.
    /// </summary>
    public class BITS_00001_ArrayIndexTests : DiagnosticOld
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BITS_00001_ArrayIndexTests"/> class.
        /// </summary>
        /// <param name="bnm">bnm.</param>
        public BITS_00001_ArrayIndexTests(CommChannelBACnet bnm, myTreeNode device)
            : base(device)
        {
            this.ConfigureDiagnosticLabels("BITS", "BIT00001", "Priority Array Index Tests" );
            this.approximateDurationSeconds = 12;
        }

        /// <summary>
        /// The execute.
        /// </summary>
        protected override void Execute()
        {
            // Only BACnetDevice nodes are tested. Any other node is marked as ignored rather than
            // failed.
            if (!(this.bacnetNode is BACnetDevice))
            {
                this.MarkDiagnosticIgnore("tpde01230 - The IUT is not a Router or RouterDevice. Ignoring this test.");
                return;
            }

            if (!this.ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.ANALOG_OUTPUT))
            {
                this.MarkDiagnosticIgnore("tpde01571 - This device does not have a support Analog Outputs. Ignoring test.");
                return;
            }

            // A null here means no Analog Output identifier was found, even though the type passed
            // the support check. This is treated as a skip.
            BACnetDatatypeObjectIdentifier analogOutputObjectID = this.FindFirstDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.ANALOG_OUTPUT);
            if (analogOutputObjectID == null)
            {
                this.MarkDiagnosticSkippingTest("tpde00037 - This device does not have a suitable Analog Output object to test against. Ignoring test.");
                Reports.MessageTodo("m1661 - Look for another object with an array?", new System.DateTime(2018, 4, 4));
                return;
            }

            // Runs only if the dependency check against the BITS_00039_PriorityArray0 diagnostic
            // does not fail.
            if (this.DependencyCheckFails("tpde00790", typeof(BITS_00039_PriorityArray0), null))
            {
                this.MarkDiagnosticSkippingTest("Dependency check failed");
                return;
            }

            if (!this.ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.ANALOG_OUTPUT ))
            {
                this.MarkDiagnosticIgnore("tpde00550 - This device does not support Analog Outputs.");
                return;
            }

            this.ConfirmObjectListRead(false);

            // what about data in the queue?
            this.ClearIncomingPacketQueue();
            this.ClearIncomingPacketQueue();

            BO_AnalogOutput ao;
            ao = new BO_AnalogOutput(this.device, analogOutputObjectID);

            this.ReadProperty(ao, PROPERTY_ID.STATUS_FLAGS);
            this.ReadProperty(ao, PROPERTY_ID.PRESENT_VALUE);
            this.ReadProperty(ao, PROPERTY_ID.RELINQUISH_DEFAULT);
            this.ClearIncomingPacketQueue();

            RespType pktIn;
            // In BACnet, reading array index 0 returns the array's length. A complex ack is
            // therefore required before the value can be compared.
            pktIn = ao.ReadPropertyResp(PROPERTY_ID.PRIORITY_ARRAY, 0);
            if (!(pktIn is RespTypeComplexAck))
            {
                this.MarkDiagnosticFailed("tpde00551 - Unexpected Response type: " + pktIn.ToString());
                return;
            }

            // do NOT read or use Prop_Highest_Priority in the writing scheme
            // we're going to test that this IUT does priorities correctly!
            if (pktIn.ToInt() != 16)
            {
                // Any other length, such as 8, fails the test. The run stops before the
                // out-of-range read and the per-index reads.
                this.MarkDiagnosticFailed("tpde00552 - Incorrect Priority Array Length");
                return;
            }

            Diagnostic.Log("Reading illegal Priority Array Index 17, we expect an error PDU in response", true);
            // Index 17 is one past the 16 valid slots, so the read is flagged as expecting an
            // error PDU.
            pktIn = ao.ReadPropertyResp(PROPERTY_ID.PRIORITY_ARRAY, 17, isPDUerrorExpected: true);

            for (int index = 1; index <= 16; index++)
            {
                ao.ReadProperty( PROPERTY_ID.PRIORITY_ARRAY, index );
            }

            this.MarkDiagnosticSuccess();
        }
    }
}
