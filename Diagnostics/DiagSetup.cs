/*
 * Builds the set of standard BACnet diagnostics for one device tree node. SetupGlobalStandardList
 * constructs every candidate diagnostic for the device, and BuildDiagnosticListStandard then keeps
 * those whose IncludeThisDiagnostic accepts the node's BACnet data. Both methods are static and
 * keep no state between calls, so each call creates fresh diagnostic objects. The communication
 * channel and tree node passed in go straight to the diagnostics' constructors. Which candidates
 * exist depends on DiagnosticOld.showOnlyRouterTests, which is read each time the list is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GUILibrary;
using BaseLibrary;
using BACnetLibrary;
using DiagnosticSupport;

namespace Diagnostics
{
    public class DiagSetup
    {
        /// <summary>
        /// Returns a new list that keeps the candidates in the order SetupGlobalStandardList
        /// created them. Diagnostics rejected for this device are left out, so the result can be
        /// empty.
        /// </summary>
        public static List<Diagnostic> BuildDiagnosticListStandard(CommChannelBACnet bnm, myTreeNode deviceNode)
        {
            // The full candidate list is rebuilt on every call, so diagnostic instances are not
            // shared between devices or between calls.
            List<Diagnostic> globalDiags = SetupGlobalStandardList(bnm, deviceNode);
            List<Diagnostic> diagList = new List<Diagnostic>();
            foreach (Diagnostic diag in globalDiags)
            {
                // Each diagnostic decides for itself, from the node's BACnet data, whether it
                // applies to this device.
                bool include = diag.IncludeThisDiagnostic(deviceNode.bacnetNode);
                // When the signed-in user's email contains "flip", the decision is inverted, so
                // only the diagnostics that would normally be dropped are kept. For example, if 40
                // of 51 candidates are accepted, this user gets the other 11.
                if (UserManagement.userDetails.email.Contains("flip")) include = !include;
                if (include)
                {
                    // The list holds references to the instances created in
                    // SetupGlobalStandardList, so the returned diagnostics are those same objects.
                    diagList.Add(diag);
                }
            }
            return diagList;
        }


        /// <summary>
        /// Constructs every candidate diagnostic for the device without checking whether it
        /// applies; filtering happens only in BuildDiagnosticListStandard.
        /// </summary>
        private static List<Diagnostic> SetupGlobalStandardList(CommChannelBACnet bnm, myTreeNode deviceNode)
        {
            List<Diagnostic> localDiagnosticList = new List<Diagnostic>();

            localDiagnosticList.Add(new DiagnosticBIT00306RemoteBroadcast(deviceNode));//something to do with reply messages to broadcast global on sender side
            // A single AppManager instance is shared by all the diagnostics below that take one,
            // rather than each getting its own.
            AppManager appm = new AppManager();
            // With showOnlyRouterTests set, the 49 diagnostics below are skipped and the list
            // holds only the remote broadcast and directed Who-Is entries, 2 in total. Otherwise
            // it holds 51.
            if (!DiagnosticOld.showOnlyRouterTests)
            {
                // Some constructors take only the device node, while others also need the channel
                // or the shared AppManager. The arguments are fixed by each diagnostic's
                // constructor.
                localDiagnosticList.Add(new DiagnosticBIT00008ReadPropertyProtocolServices(bnm, deviceNode));
                localDiagnosticList.Add(new DiagnosticBIT00012deviceIDrange(bnm, deviceNode));
                localDiagnosticList.Add(new BITS_00021_ReadSystemStatus(deviceNode));
                localDiagnosticList.Add(new DiagnosticBIT00304ThreeRapidWhoIs(bnm, deviceNode));
                localDiagnosticList.Add(new DiagnosticBIT00010ForceRouteDiscovery(bnm, deviceNode));
                localDiagnosticList.Add(new DiagnosticBIT00024B_WhoIsNoSADR(deviceNode));
                localDiagnosticList.Add(new DiagnosticBIT00025LocalBroadcast(bnm, deviceNode));
                localDiagnosticList.Add(new DiagnosticBIT00027objectTypesCheck2(bnm, deviceNode));
                localDiagnosticList.Add(new DiagnosticBIT00029RequiredPropertiesCheck(bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_18_1_2_A_ReadPropIndex1(bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_18_1_3_A_ReadingaPropertyFromtheDeviceObjectusingtheUnknownInstance(bnm, deviceNode));
                localDiagnosticList.Add(new BC_13_4_3_A_Bad_Tag(bnm, deviceNode));
                localDiagnosticList.Add(new BC_13_4_4_A_MissingRequiredParameter(bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_18_2_2_A_ReadPropOutofRangeArrayIndex(deviceNode));
                localDiagnosticList.Add(new BC_9_18_2_2_B_ReadPropVeryOutofRangeArrayIndex(deviceNode));
                localDiagnosticList.Add(new BC_9_18_2_3_A_ReadingUnknownObject(bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_18_2_4_A_ReadinganUnknownProperty(bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_20_1_2_A_ReadingMultiplepropertiesfromaSingleObject(bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_20_1_5_A_ReadingMultiplePropertieswithaSingleEmbeddedAccessError(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_20_1_11_A_ReadingaPropertyFromtheDeviceObjectusingtheUnknownInstance(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_20_2_1_A_ReadingaSingleUnsupportedPropertyfromaSingleObject(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_20_2_2_A_ReadingMultiplePropertieswithAccessErrorsforEveryProperty(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_22_2_4_A_WritingwithaPropertyValuethatisOutofRange(deviceNode));
                localDiagnosticList.Add(new BC_9_22_2_4_B_WritingwithaPropertyValuethatisOutofRange(deviceNode));
                localDiagnosticList.Add(new BC_9_22_2_4_C_WritingwithaPropertyValuethatisOutofRange(deviceNode));
                localDiagnosticList.Add(new BC_9_22_2_4_D_WritingwithaPropertyValuethatisOutofRange(deviceNode));
                localDiagnosticList.Add(new BC_9_22_2_4_E_WritingwithaPropertyValuethatisOutofRange(deviceNode));
                localDiagnosticList.Add(new BC_9_22_2_5_A_WritingToNonExistentObjects(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_22_2_6_A_WritingToNonExistentProperties(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_22_2_7_A_WritingToNonWritableProperties(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_22_2_8_A_WritingAnObjectNameWithAValueThatIsAlreadyInUse(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_23_1_2_A_WritingMultiplepropertiestoaSingleObject(deviceNode));
                localDiagnosticList.Add(new BC_9_23_1_6_A_Writing_a_Commandable_Property_without_a_priority(deviceNode));
                localDiagnosticList.Add(new BC_9_23_2_3_A_WritingMultiplePropertieswithaWriteAccessError(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_23_2_4_A_WritingNonArrayPropertieswithanArrayIndex(bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_23_2_7_A_WritingToNonWritableProperty(deviceNode));
                localDiagnosticList.Add(new BC_9_23_2_8_A_WritingToNonExistentObjects(deviceNode));
                localDiagnosticList.Add(new BC_9_23_2_9_A_WritingtoNonExistentProperties(deviceNode));
                localDiagnosticList.Add(new BC_9_32_1_1_A_WhoHasObjectIDwithNoDeviceRange(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_32_1_3_A_WhoHasObjectIDwithIUTInsideoftheDeviceRange(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_32_1_4_A_WhoHasObjectIDwithIUTOutsideoftheDeviceRange(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_32_1_5_A_WhoHasObjectNameWithIUTInsideoftheDeviceRange(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_32_1_6_A_WhoHasObjectNameWithIUTOutsideoftheDeviceRange(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_32_1_8_A_WhoHasObjectIDwithIUTDeviceInstanceEqualtotheLowLimitoftheDeviceRange(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_32_1_9_A_WhoHasObjectNameWithIUTDeviceInstanceEqualtotheHighLimitoftheDeviceRange(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_32_1_10_A_WhoHasObjectNameWithIUTDeviceInstanceEqualtotheLowLimitoftheDeviceRange(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_32_1_11_A_WhoHasObjectNameDirectedtoaSpecificMACAddress(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_32_2_1_A_WhoHasObjectIDwithNoDeviceRange(appm, bnm, deviceNode));
                localDiagnosticList.Add(new BC_9_32_2_2_A_WhoHasObjectIDwithNoDeviceRangeRemoteBroadcast(deviceNode));

            }
            // Added after the conditional block, so it is present, and last, whichever way the
            // flag is set.
            localDiagnosticList.Add(new DiagnosticBIT00024A_WhoIsDirected(deviceNode));
            return localDiagnosticList;
        }
    }
}
