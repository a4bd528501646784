/*
 * Sends ReadProperty requests for the BTT transponder's object identifier at four network
 * priorities in turn. After each one it asks the BTT whether the request arrived at the priority
 * it was sent with. ReadAtPriority sends one request, pauses, queries the BTT, marks any failure
 * itself and returns whether the BTT saw it. Execute skips the remaining priorities after the
 * first one that fails and marks success only if all four pass. Without a BTT the diagnostic is
 * skipped.
 */
using BACnetLibrary;
using DiagnosticPrivate;
using DiagnosticSupport;
using GUILibrary;
using System;

namespace Diagnostics
{
    /// <summary>
    /// BC_10_2_6_Network_Layer_Priority_&#x3CC4;_Requires_BTT_Transponder
    /// Require BTT
    /// </summary>
    public class BC_10_2_6_Network_Layer_Priority_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_6_Network_Layer_Priority_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            this.isTransponderTest = true;

            this.approximateDurationSeconds = 4;
        }

        protected override void Execute()
        {
            ushort testDNET = 7005;
            BACnetMACAddressMSTP testMAC = new BACnetMACAddressMSTP(0x06);
            ADR testADR = new ADR(testDNET, testMAC);

            Diagnostic.Log("Check that we have at least one BTT Transponder on the far side of this router...", true);
            BTTforDiagnostics btt = FindUsefulBTT();
            if (btt == null)
            {
                MarkDiagnosticSkippingTest("tpde00733 - Could not find a BTT Transponder anywhere. Set one up to complete this test.");
                return;
            }

            bool finalResult = true;

            // LogStepInPush here and LogStepPop at the end bracket all four reads; the skip return
            // above happens before the push, so it needs no pop.
            Diagnostic.LogStepInPush();

            // The order is life safety, critical equipment, normal, then urgent. Each later call
            // runs only while finalResult is still true.
            if (!ReadAtPriority(btt, NPCI.MESSAGE_PRIORITY.MESSAGE_PRIORITY_LIFE_SAFETY))
            { finalResult = false; }

            if (finalResult)
            {
                if (!ReadAtPriority(btt, NPCI.MESSAGE_PRIORITY.MESSAGE_PRIORITY_CRITICAL_EQUIPMENT))
                { finalResult = false; }
            }

            if (finalResult)
            {
                if (!ReadAtPriority(btt, NPCI.MESSAGE_PRIORITY.MESSAGE_PRIORITY_NORMAL))
                { finalResult = false; }
            }

            if (finalResult)
            {
                if (!ReadAtPriority(btt, NPCI.MESSAGE_PRIORITY.MESSAGE_PRIORITY_URGENT))
                { finalResult = false; }
            }


            if (finalResult)
            { MarkDiagnosticSuccess(); }
            else
            { MarkDiagnosticFailed("See the log to determine actual failure"); }

            Diagnostic.LogStepPop();

        }

        bool ReadAtPriority(BTTforDiagnostics btt, NPCI.MESSAGE_PRIORITY priorty)
        {
            Diagnostic.Log(string.Format("Attempting to read [{0}] of Object [{2}] at a priority of [{1}]", PROPERTY_ID.PROP_OBJECT_IDENTIFIER, priorty, btt.device), true);
            // The read is addressed to the BTT's own device and device object ID, so the BTT
            // itself receives the request it is later asked about.
            BACnetOutPacket opacket = new BACnetOutPacket(btt.device, APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_SERVICE_READ_PROPERTY, btt.bacnetDeviceObject.propObjectID.objectID, PROPERTY_ID.PROP_OBJECT_IDENTIFIER);
            opacket.SetMessagePriority(priorty);
            // No reply to the read is waited for; only the BTT's report decides the outcome.
            opacket.EncodeAndSendPacket();


            Diagnostic.LogStepIn();

            Diagnostic.Log("Read was successful, but now check with the BTT that the priority was right.", true);
            // The pause gives the request time to reach the BTT before the BTT is queried.
            Diagnostic.Sleep(1000);

            bool wasSeen = btt.ConfirmBTTsaw(APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_SERVICE_READ_PROPERTY, priorty);
            if (wasSeen)
            {
                Diagnostic.Log("BTT received read request at the right priority.", true);
            }
            else
            {
                // Failure is marked here, so the caller only needs the false return to stop the
                // remaining priorities.
                MarkDiagnosticFailed(string.Format("tpde00953 - BTT did not see the correct priority [{0}] in the message", priorty));

            }


            Diagnostic.LogStepOut();

            return wasSeen;

        }
    }
}
