namespace Diagnostics
{
    using System;
    using BACnetLibrary;
    using DiagnosticPrivate;
    using DiagnosticSupport;
    using GUILibrary;
    using Reporters;

    /// <summary>
    /// Reads from a device on a network that nobody routes to. The router under test is expected to
    /// search for that network, then reject the message with Not-Directly-Connected.
    /// </summary>
    public class BC_10_2_3_6_1_Failed_Attempt_To_Locate_Downstream_Routers_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_3_6_1_Failed_Attempt_To_Locate_Downstream_Routers_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            isTransponderTest = true;
            requiresDeviceObject = false;

            approximateDurationSeconds = 14;
        }

        protected override void Execute()
        {
            // Device 38 on an unused network becomes the source, so the request carries a remote
            // source address.
            ushort unusedNetworkNumber = FindUnusedNetworkNumber();
            int unusedDevice = 38;
            ADR sadr = new ADR(unusedNetworkNumber, unusedDevice);
            ExecuteHelper(sadr);
        }

        /// <summary>
        /// Shared by subclasses. A null sadr leaves the packet's source address as built. With
        /// useTransponder false, the BTT lookup and the Who-Is-Router check are skipped, and only
        /// the reject is tested.
        /// </summary>
        protected void ExecuteHelper(ADR sadr = null, bool useTransponder = true)
        {
            BTTforDiagnostics bttDiagnostics = null;

            if (useTransponder)
            {
                bttDiagnostics = FindUsefulBTT();
                if (bttDiagnostics == null)
                {
                    return;
                }
            }

            // A separate call picks the destination network, independent of any network in sadr.
            ushort unusedNetworkNumber = FindUnusedNetworkNumber();

            int unusedDevice = 27;

            ADR dadr = new ADR(unusedNetworkNumber, unusedDevice);
            Log(String.Format("Attempt to read from Dev:{0}, on unknown Network ({1}) Router should a) attempt to find network, b) eventually reject message", unusedDevice, unusedNetworkNumber));

            BACnetRouteDirect direct = new BACnetRouteDirect(bacnetNode.bacnetRoute, dadr);
            // The request is expected to be rejected rather than answered, so the device instance
            // 1 in the object identifier is never looked up by a reply.
            BACnetOutPacket outPacket = new BACnetOutPacket(direct, APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY, new BACnetDatatypeObjectIdentifier(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, 1), PROPERTY_ID.PROP_OBJECT_IDENTIFIER, -1);
            if (sadr != null)
            {
                outPacket.npci.sourceAdr = sadr;
            }
            outPacket.EncodeAndSendPacket();

            // if we are using the BTT, then:
            // a) This will guarantee that the router under test has to look again, as it won't have previously learnt this unknown network
            // b) It will send an I-am-router-to-network in 'response' to the Who-is-router-to-network,
            //    confusing the router under test, hopefully, in to making the attempt.
            if (useTransponder)
            {
                // wait a bit then make sure the BTT saw the apps Who-Is (not the router's initial one)
                Sleep(2000);

                Reports.MessageTodo("m1623 - Allow the BTT to send an update earlier, so that we dont keep on waiting. how about sending reports rather than having to interrogate?", new DateTime(2017, 12, 18));
                // The Who-Is-Router must name the destination network. One for another network
                // does not count.
                bool bttSawWhoIsNetwork = bttDiagnostics.ConfirmBTTsaw(MessageTypeNet.NETWORK_MESSAGE_TYPE.WHO_IS_ROUTER_TO_NETWORK, unusedNetworkNumber);
                if (!bttSawWhoIsNetwork)
                {
                    MarkDiagnosticFailed("tpde01080 - BTT did not see Who-Is-Router-To-Network [" + unusedNetworkNumber + "], test fails");
                    return;
                }
            }

            // wait for a while to make sure the router under test does the retries and eventually rejects the message
            Log("That attempt, by definition, has to fail, and we need to wait for the Reject-Message-To-Network(1) from the router under test");
            // Allows up to 10 s for the router's retries and its reject. Any other exchange, or a
            // timeout, fails.
            ExchangeType exchange = WaitForExchange(10000, true);

            if (exchange is RespTypeNetworkMessageRejectMessageToNetwork)
            {
                RespTypeNetworkMessageRejectMessageToNetwork rejectMessage = (RespTypeNetworkMessageRejectMessageToNetwork)exchange;
                // A reject carrying any other reason still fails.
                if (rejectMessage.rejectReason != NetworkMessageRejectMessageToNetwork.REJECT_REASON.NOT_DIRECTLY_CONNECTED)
                {
                    MarkDiagnosticFailed("tpde01081 - Reject Network message received, but the wrong reject Code is given: " + rejectMessage.rejectReason);
                    return;
                }
                MarkDiagnosticSuccess();
            }
            else
            {
                MarkDiagnosticFailed("Did not see Reject Network Message");
                return;
            }
        }
    }
}
