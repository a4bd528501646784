/*
 * Assembles the list of diagnostics offered for one BACnet node in the tree view, and applies any
 * include or exclude filter files to it. AddDiagList finds or creates the node's test-list leaf
 * and refills it through AddDiagnosticsTomyTreeNodeDiagnosticListAll. It then loads whichever
 * filter files the node's parameters name, and sets the leaf's colour and tooltip.
 * AddDiagnosticsTomyTreeNodeDiagnosticListAll merges the list from BuildDiagnosticListPrivate with
 * a standard list, sorts the result and hands it to the tree. BuildDiagnosticListPrivate
 * constructs every candidate diagnostic and passes each through one of the AddConditional helpers.
 * Those helpers decide from global flags, developer mode, licence level, vendor and user email
 * whether the diagnostic joins the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BACnetLibrary;
using BaseLibrary;
using DeviceKnowledgebase;
using GUILibrary;
using Reporters;
using DiagnosticSupport;
using static Reporters.Reports;
using static DiagnosticSupport.DiagnosticOld;

namespace Diagnostics
{
    // Builds diagnostics which are currently ACTIVE
    public class ActiveDiagSetup
    {
        /// <summary>
        /// Callback signature that takes a device tree node and returns the diagnostic-list leaf
        /// built for it.
        /// </summary>
        public delegate myTreeNode AddDiagListDelegate(TreeNodeDevice tnd);

        /// <summary>
        /// Returns the node's test-list leaf after rebuilding its children on every call, so
        /// repeated calls replace the contents rather than append to them. Order matters: the
        /// children are rebuilt first, then the filter lists are loaded, and only then are the
        /// filters applied. When a filter filename is empty, this method leaves the matching list
        /// field on mtnd as it was.
        /// </summary>
        public static myTreeNode AddDiagList(TreeNodeBACnetNode mtnd)
        {
            // A null result means no leaf of this type exists under the node yet, which selects
            // the create branch below.
            myTreeNode mtnDiagnosticList = mtnd.FindmyTreeNodeLeaf(myTreeNode.TREENODE_LEAF_TYPE.DIAGNOSTIC_LIST);
            if (mtnDiagnosticList == null)
            {
                // The leaf is created with an empty header, is not auto-expanded and has an empty
                // tooltip; the real tooltip is assigned once the filter suffixes are known.
                mtnDiagnosticList = mtnd.EstablishMyTreeNodeLeaf(
                    myTreeNode.TREENODE_LEAF_TYPE.DIAGNOSTIC_LIST,
                    "",                        // initial header
                    false,                                       // auto expand when new
                    "");                                          // tool tip
                // The chained assignment gives the normal and the selected image the same key, so
                // the icon does not change when the leaf is clicked.
                mtnDiagnosticList.SelectedImageKey = mtnDiagnosticList.ImageKey = "redCross.png";
                // First population of a newly created leaf, which has no children yet, so nothing
                // needs clearing.
                AddDiagnosticsTomyTreeNodeDiagnosticListAll(mtnd, mtnDiagnosticList);

            }
            else
            {
                // The existing children are removed before refilling, so the leaf shows only the
                // freshly built list and entries from an earlier build do not remain beside the
                // new ones.
                mtnDiagnosticList.Nodes.Clear();
                AddDiagnosticsTomyTreeNodeDiagnosticListAll(mtnd, mtnDiagnosticList);

            }

            // Base tooltip text; each configured filter appends a suffix naming its file, and the
            // finished string is assigned at the end.
            string tooltip =
                "Right Click on 'List of Tests' for this Device for further options";

            // Becomes true if either filter file is configured; it selects both the leaf's
            // background colour and whether the filtering step runs.
            bool includeOrExclude = false;

            // Example: an include filename of "filters/core.flt" gives
            // Path.GetFileNameWithoutExtension the result "core", so the tooltip gains ",
            // Including Filter [core]".
            if (
                !string.IsNullOrEmpty(
                    mtnd.bacnetNode.bacnetNodeParameters
                        .includeFilterFilename)
                    )
            {
                tooltip +=
                    string.Format(", Including Filter [{0}]",
                        Path.GetFileNameWithoutExtension(
                            mtnd.bacnetNode.bacnetNodeParameters
                                .includeFilterFilename));

                // The true argument selects the include list. The loaded list is stored on mtnd,
                // replacing any list from an earlier call, and it is loaded again on every
                // rebuild.
                mtnd.includeFilterList = DiagnosticOld.LoadDiagnosticFilter(mtnd,
                    true);
                includeOrExclude = true;
            }
            // Checked independently of the include filter, so both can apply. With "core" and
            // "slow" configured, the tooltip ends with ", Including Filter [core], Excluding
            // Filter [slow]", always in include-then-exclude order.
            if (
                !string.IsNullOrEmpty(
                    mtnd.bacnetNode.bacnetNodeParameters
                        .excludeFilterFilename)
                    )
            {
                tooltip +=
                    string.Format(", Excluding Filter [{0}]",
                        Path.GetFileNameWithoutExtension(
                            mtnd.bacnetNode.bacnetNodeParameters
                                .excludeFilterFilename));

                // The false argument selects the exclude list, stored on mtnd beside the include
                // list.
                mtnd.excludeFilterList = DiagnosticOld.LoadDiagnosticFilter(mtnd,
                    false);
                includeOrExclude = true;
            }

            // Runs only after the rebuild and after both list fields have been set, so the filter
            // step receives the node with its new children and current lists.
            if (includeOrExclude)
            {
                // The wheat background marks a leaf that has a filter applied.
                mtnDiagnosticList.BackColor = System.Drawing.Color.Wheat;
                // The node passed on is the leaf's parent, cast explicitly; if that parent is not
                // a TreeNodeBACnetNode the cast throws InvalidCastException.
                var mtnd2 = (TreeNodeBACnetNode) mtnDiagnosticList.Parent;
                DiagnosticOld.ApplyIncludeExcludeFiltersToListOfTests(mtnd2);
            }
            else
                mtnDiagnosticList.BackColor = System.Drawing.Color.White;

            // The local tooltip always starts from the base text, so suffixes from earlier calls
            // never accumulate.
            mtnDiagnosticList.ToolTipText = tooltip;

            return mtnDiagnosticList;
        }

        public static void ApplyInvertedFilterToListOfTests(
            TreeNodeBACnetNode treeNodeDevice, List<string> filterList)
        {
            try
            {
                Debugger.Break();
            }
            catch (Exception ex)
            {
                throw new ProgrammingException("m1829", ex);
            }
        }

        /// <summary>
        /// Fills the given leaf with the merged private and standard diagnostics. Within this
        /// class, every caller has either just created the leaf or cleared its children first.
        /// </summary>
        public static void AddDiagnosticsTomyTreeNodeDiagnosticListAll(
            TreeNodeBACnetNode deviceTreeNode,
            myTreeNode mtnDiagnosticList)
        {
            // BuildDiagnosticListPrivate returns a newly allocated list, so appending the standard
            // list below changes no list shared elsewhere.
            List<Diagnostic> diagListPrivate = BuildDiagnosticListPrivate(deviceTreeNode);
            // The standard list is built from the communication channel of the node's route, plus
            // the node itself.
            List<Diagnostic> diagListStandard = DiagSetup.BuildDiagnosticListStandard(
                deviceTreeNode.bacnetNode.bacnetRoute.commChannel, deviceTreeNode);

            // The private entries come first, but this only matters if sorting fails, because a
            // successful sort decides the final order.
            diagListPrivate.AddRange(diagListStandard);
            try
            {
                // List.Sort with no comparer uses Diagnostic's default comparison and throws
                // InvalidOperationException if no default comparer exists or a comparison throws.
                // The sort is also unstable, so diagnostics that compare equal may end up in
                // either order.
                diagListPrivate.Sort();
            }
            catch (Exception ex)
            {
                // The failure is reported and processing continues, so the list is handed to the
                // tree in whatever order the failed sort left it.
                MessagePanic("m1091 - " + ex);
            }

            // do all the ones I want
            // NOTE:  this is just the test portion of the menu
            // I handle the other various UI portions of the menu, 
            // such as sampler, missing parameters, etc. in the "MyTreeNodeMouseDown" method
            if (deviceTreeNode.bacnetNode is BACnetDevice && deviceTreeNode.device?.bacnetDeviceObject?.vendorID != null)
            {
                // The guarding condition ensures the vendor ID property exists. The explicit cast
                // to BACnetPropertyWithSingleValue throws InvalidCastException if the property is
                // a different type. Any integer converts to the VendorID enum, and values with no
                // named member reach the default branch.
                VendorID vendorId =
                    (VendorID)
                    ((BACnetPropertyWithSingleValue)
                     deviceTreeNode.device.bacnetDeviceObject.vendorID).value
                    .ToInt();
                // Every listed vendor case, the default case and the non-device else branch pass
                // the same merged list to AddUniqueDiagnostics, so the vendor ID does not change
                // what is added.
                switch (vendorId)
                {
                    // Stacked case labels share one block; C# allows this fall-through only
                    // because the labels have no statements between them.
                    case VendorID.ASIVendorID:
                    case VendorID.ASIVendorIDPart1:
                    case VendorID.IQPartnersVendorID:
                    case VendorID.Mammoth:
                    case VendorID.McGillUniversity_991:
                    {
                        // put the AHM/ASI tests here
                        DiagSupport.AddUniqueDiagnostics(mtnDiagnosticList, diagListPrivate);
                        break;
                    }

                    // place other vendor parameter settings here
                    default:
                        DiagSupport.AddUniqueDiagnostics(mtnDiagnosticList, diagListPrivate);
                        break;
                }
            }
            else
                DiagSupport.AddUniqueDiagnostics(mtnDiagnosticList, diagListPrivate);
        }

        /// <summary>
        /// Adds the diagnostic only in developer mode or when the user's licence level is at least
        /// UserLevelCChannels. Otherwise it is dropped with no message. futureCControls is set only
        /// on the accepted path, and AddConditional can still reject the diagnostic afterwards.
        /// </summary>
        static void AddConditionalCControls(
            List<Diagnostic> diagListNew, Diagnostic diag)
        {
            // Developer mode is checked first, so it admits the diagnostic whatever the licence
            // level is.
            if (Reports.developerMode)
            {
                diag.futureCControls = true;
                AddConditional(diagListNew, diag);
            }
            else if (UserManagement.singleton.userLicenseLevel >=
                     UserLevel.UserLevelCChannels)
            {
                // Same marking and hand-off as the developer-mode branch, reached only when the
                // licence level meets the threshold.
                diag.futureCControls = true;
                AddConditional(diagListNew, diag);
            }
        }

        /// <summary>
        /// Same gate as AddConditionalCControls, including the same UserLevelCChannels threshold,
        /// but it marks futureKarg instead of futureCControls.
        /// </summary>
        static void AddConditionalKarg(List<Diagnostic> diagListNew,
                                       Diagnostic diag)
        {
            if (Reports.developerMode)
            {
                // The flag is set before AddConditional runs, so it stays set on the object even
                // if AddConditional then rejects the diagnostic.
                diag.futureKarg = true;
                AddConditional(diagListNew, diag);
            }
            else if (UserManagement.singleton.userLicenseLevel >=
                     UserLevel.UserLevelCChannels)
            {
                diag.futureKarg = true;
                AddConditional(diagListNew, diag);
            }
        }

        /// <summary>
        /// Records that the diagnostic needs the platinum level and always passes it on. This
        /// method does not compare the requirement with the current user's level; only
        /// AddConditional's own checks can drop the diagnostic here.
        /// </summary>
        static void AddConditionalPlatinum(List<Diagnostic> diagListNew, Diagnostic diag)
        {
            diag.requiredLicenseLevel = UserLevel.UserLevelPlatinum;
            AddConditional(diagListNew, diag);
        }

        /// <summary>
        /// Applies the checks in a fixed order, and the first one that matches decides the outcome.
        /// The order is: developer-only status, then the global skip flags, then vendor exclusion,
        /// then the user whitelist, and finally an unconditional add. Each diagnostic is
        /// constructed by the caller before this runs, so it is built even when it is then dropped.
        /// </summary>
        static void AddConditional(List<Diagnostic> diagListNew,
                                   Diagnostic diag)
        {
            // A developer-only diagnostic outside developer mode raises a to-do message and is not
            // added. In developer mode it falls through to the remaining checks like any other
            // diagnostic.
            if (diag.isDeveloperOnly && !Reports.developerMode)
                MessageTodo(
                    "m2621 - check why this test is still in develop-only mode");
            else if ((Diagnostic.skipTransponderTests &&
                      diag.isTransponderTest) ||
                     (Diagnostic.skipManualTests && diag.isManualDiagnostic) ||
                     (Diagnostic.skipRestartTests && diag.requiresRestart))
            {
                // skipped
            }
            else if (diag.bacnetNode is BACnetDevice &&
                     diag.device?.bacnetDeviceObject
                        ?.vendorID?.value != null &&
                     diag.excludedVendorList.Contains(
                         (VendorID)
                         diag.device.bacnetDeviceObject.vendorID.value
                            .ToInt()))
            {
                // skipped
            }
            else if (diag.includedUserList.Count > 0)
            {
                // check whether this user name matches list, to make visible
                foreach (string keyValue in diag.includedUserList)
                {
                    // String.Contains is an ordinal, case-sensitive substring match, so an entry
                    // "qa" matches an email containing "qa" but not one containing only "QA".
                    if (UserManagement.userDetails.email.Contains(keyValue))
                    {
                        // The break stops after the first matching entry, so a diagnostic whose
                        // list matches several entries is still added only once.
                        diagListNew.Add(diag);
                        break;
                    }
                }
            }
            else
            {
                // Reached only when no earlier check rejected or handled the diagnostic.
                diagListNew.Add(diag);
            }
        }

        /// <summary>
        /// Builds a new list of the diagnostics that pass their gate for this node, in insertion
        /// order; the caller does the sorting. A large device-level block runs unless router-only
        /// mode is on. It is followed by two diagnostics added for every node, then a block used
        /// only for router tree nodes.
        /// </summary>
        public static List<Diagnostic> BuildDiagnosticListPrivate(
            TreeNodeBACnetNode deviceNode)
        {
            // Fresh on every call, so callers may extend the returned list freely.
            var diagListNew = new List<Diagnostic>();

            // Stays null for non-device nodes or devices without a vendor ID property, which later
            // stops the vendor-specific blocks from running.
            int? vendorId = null;
            // When the node's bacnetNode is a BACnetDevice, deviceNode.device is dereferenced
            // without a null check, so it must be non-null. The vendor ID value must also be
            // non-null for ToInt to be called on it.
            if (deviceNode.bacnetNode is BACnetDevice &&
                deviceNode.device.bacnetDeviceObject != null
                && deviceNode.device.bacnetDeviceObject.vendorID != null)
                vendorId =
                    deviceNode.device.bacnetDeviceObject.vendorID.value
                        .ToInt();

            // Read once and passed only to the constructors that take a channel argument.
            CommChannelBACnet channel =
                deviceNode.bacnetNode.bacnetRoute.commChannel;

            // When the global router-only flag is set, this whole device-level block is skipped,
            // including the vendor-specific blocks at its end. Only the two shared diagnostics and
            // any router diagnostics are then built.
            if (!DiagnosticOld.showOnlyRouterTests)
            {
                // put all tests done once on the device here
                AddConditional(
                    diagListNew,
                    new BITS_00004_BTL_minimum_recommended_version(deviceNode));

                // Some constructors here take the channel as well as the node, while most take
                // only the node, so the signatures of neighbouring entries differ.
                AddConditional(
                    diagListNew,
                    new BITS_00005_ProtocolVersion(channel, deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00001_ArrayIndexTests(channel, deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00020_StructuredObjectRead(channel, deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00022_Required_Device_Properties(channel, deviceNode));
                AddConditional(
                    diagListNew, new
                        BITS_00023_ObjectTypesCheck(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00033_CheckVendorName(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00034_CheckPrioArraysReadOnly(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00035_CheckProductDescription(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00039_PriorityArray0(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00041_DeviceObjectExists(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00042_MaxAPDU_Check(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00043_CheckMSORelinquishDefaultValidType(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00044_Out_Of_Band_WhoIs(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00045_Original_Broadcast(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00046_Check_for_Minimum_Services(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00047_DeviceObjectListExists(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00048_DeviceObjectTypesRead(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00049_ProtocolServicesRead(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00050_ProtocolRevisionRead(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00053_Who_dashnospace_Is_using_Forwarded_Message(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00054_Issuing_WhoǂIs_Using_Forwarded_Message(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00056_Does_each_Object_have_valid_Object_Name(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00057_Does_each_Object_have_unique_Object_Name(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00100_ReadPropertyIndexOversize(deviceNode));
                // The order of these calls does not decide the displayed order, because
                // AddDiagnosticsTomyTreeNodeDiagnosticListAll sorts the merged list afterwards.
                AddConditional(
                    diagListNew,
                    new BITS_00031_All_Possible_Properties(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_1_X3_endRef_Verifying_PropertyǂList_against_the_EPICS(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_2_1_3_A_Characterstring_Attempt_to_write_Zero_Length_Device_Name(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_2_2_A_WriteProperty_Support_Test_Procedure(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_2_2_B_WritePropertyMultiple_Support_Test_Procedure(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_1_1_Out_Of_Service_comma_Status_Flags_comma_and_Reliability_Tests(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_1_2_A_Relinquish___Default_Test(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_1_2_B_Relinquish___Default_Test___Multistate_Range___Low(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_1_2_C_Relinquish___Default_Test___Multistate_Range___High(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_1_15_A_Number___of___States_Range_Test_Low(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_1_15_B_Number___of___States_Range_Test_High(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_1_3_A_Command_Prioritization_AO(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_1_3_B_Command_Prioritization_BO(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_1_3_C_Command_Prioritization_MSO_5(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_1_3_D_Command_Prioritization_AV_5(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_1_3_E_Command_Prioritization_BV_5(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_1_3_F_Command_Prioritization_MSV_5(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_1_3_K_Command_Prioritization_AO_16(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_1_3_L_Command_Prioritization_BO_16(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_1_3_M_Command_Prioritization_MSO_16(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_2_8_1_Calendar_ǂ_Single_Date_Rollover(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_2_8_2_Calendar_ǂ_Date_Range(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_2_8_3_Calendar_ǂ_WeekNDay(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_2_21_3_5_Recipient___List_Property_Supports_Device_Identifier_Recipients(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_2_21_3_6_A_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_directed_comma_confirmed_rbr_(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_2_21_3_6_B_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_directed_comma_unconfirmed_rbr_(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_2_21_3_6_C_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_local_broadcast_comma_unconfirmed_rbr_(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_2_21_3_6_D_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_global_broadcast_comma_unconfirmed_rbr_(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_2_21_3_6_E_Recipient___List_Property_Supports_Network_Address_Recipients_lbr_remote_broadcast_comma_unconfirmed_rbr_(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_2_21_3_X7_A_endRef_Recipient_List_non_dashnospace_volatility_test_comma_using_Write___Property(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_3_2_21_3_X7_B_endRef_Recipient_List_non_dashnospace_volatility_test_comma_using_AddlistElement(
                        deviceNode));
                // Goes through the Karg gate, so it appears only in developer mode or at the
                // UserLevelCChannels licence level or above, and is marked futureKarg when
                // accepted.
                AddConditionalKarg(
                    diagListNew,
                    new BC_7_3_2_23_1_Schedule_ǂ_Effective___Period_Test(deviceNode));
                // MessageTodo calls only report a note on every build. They do not affect whether
                // the neighbouring diagnostic is added.
                MessageTodo("m2044 - complete this test");
                AddConditional(
                    diagListNew,
                    new BC_7_3_2_18_2_MultiStateNumberOfStatesMatch(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_8_21_1_Reading_a_Range_of_Items_Using_Any_Valid_Range(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_22_1_2_A_WritingaCommandablePropertyWithoutaPriority(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_27_1_1_Reǂinitialize_Coldstart_with_no_Password(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_27_1_2_A_Reǂinitialize_Coldstart_with_correct_Password(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_27_1_3_A_Reǂinitialize_Warmstart_with_no_Password(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_27_1_4_A_Reǂinitialize_Warmstart_with_Password(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_27_2_1_A_Reǂinitialize_Coldstart_with_bad_Password(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_27_2_1_B_Reǂinitialize_Coldstart_with_empty_Password(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_27_2_2_A_Reǂinitialize_Warmstart_with_bad_Password(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_27_2_2_B_Reǂinitialize_Warmstart_with_empty_Password(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_27_2_3_A_Reǂinitialize_Coldstart_with_no_Password(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_27_2_4_A_Reǂinitialize_Warmstart_with_no_Password(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_1_2_3_A_ACKnonExistingObject(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_8_6_GetEventInformation_Chaining_Test(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_13_4_3_B_Invalid8BitTag(channel, deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_13_4_3_A_InvalidTag(channel, deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_18_1_4_A_ReadEntireArrayObjectList(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_18_1_4_B_ReadEntireArrayPriorityArray(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_20_1_1_A_ReadPropMultSingleObj(channel, deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_20_1_3_A_ReadingaSinglePropertyfromMultipleObjects(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_20_1_4_A_ReadingMultiplePropertiesfromMultipleObjects(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_20_1_6_A_ReadingMultiplePropertieswithMultipleEmbeddedAccessErrors(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_20_1_7_A_Read_Property_Multiple_ALL(deviceNode));
                // Another to-do note with an opaque text; like the others, it has no effect on the
                // list.
                MessageTodo(
                    "m1970 - cr_aksfhcxvaslkfaslf");
                AddConditional(
                    diagListNew,
                    new BC_9_20_1_8_A_Read_Property_Multiple_OPTIONAL(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_20_1_9_A_Read_Property_Multiple_REQUIRED(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_20_1_12_A_ReadPropertyMultiple_Maximum_Multiple_Properties(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_21_1_1_ReadRange_All_Items_in_the_List(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_21_2_2_Attempting_to_ReadRange_a_Property_that_is_not_a_List(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_21_2_3_Attempting_to_ReadRange_a_nonǂArray_List_Property_with_an_Array_Index(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_22_1_1_A_Writing_a_Single_Element_of_an_Array(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_22_2_3_A_Write_Property_with_a_Value_Having_the_Wrong_Datatype(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_22_2_4_F_Writing_Binary_Objects_with_a_Property_Value_that_is_Out_of_Range(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_23_1_1_A_WritePropertyMultiple_Single_Property_to_a_single_Object(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_23_1_3_A_Writing_a_single_Property_to_Multiple_Objects(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_23_1_4_A_Writing_multiple_Properties_to_Multiple_Objects(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_23_1_4_B_Writing_five_Properties_to_Multiple_Objects(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_23_2_6_WritePropertyMultiple_with_a_Property_Value_having_the_wrong_Datatype(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_24_1_1_A_Indefinite_Duration_Restored_by_DCC(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_24_1_3_CommControlFiniteDuration(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_32_1_2_A_ObjectNameWithNoDeviceRange(channel, deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_32_1_2_B_ObjectNameWithNoDeviceRange(channel, deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_32_1_2_C_ObjectNameWithNoDeviceRange(channel, deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_39_1_A_UnsupportedServices(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_39_1_B_UndefinedService(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_39_2_A_UnsupportedUnconfirmedService(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_39_2_B_UndefinedUnconfirmedService(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_7_1_2_Nonǂdocumented_Property_Test(deviceNode));

                AddConditional(
                    diagListNew,
                    new
                        BITS_00210_Read_all_Properties_listed_in_each_Object_aposs_Property_List(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_00211_Ensure_Optional_Properties_not_implemented_according_to_RPMǂOPTIONAL_respond_as_unknown(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_00212_Ensure_Optional_Properties_not_implemented_according_to_Property_List_respond_as_unknown(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_00220_Read_then_write_all_of_each_Object_aposs_Property_List_aposs_Properties(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00230_Are_Backup_Restore_Properties_consistent
                        (deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00240_Read_and_Write_Object_Names(deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_00241_Commandable_Object_Consistency_Tests(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_00242_Is_Object___List_consistent_with_Protocol___Object___Types___Supported(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00250_Property_Value_Sanity_Checks(deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_00251_Write_dashnospace_check_Properties_which_we_recommend_to_be_Read_dashnospace_only(
                        deviceNode));
                // The first platinum-gated entry in this block; from here on, entries built
                // through AddConditionalPlatinum carry the platinum requirement on the object
                // itself.
                AddConditionalPlatinum(
                    diagListNew,
                    new BITS_00252_Validate_Datatype_of_each_Object_aposs_Properties
                        (deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_00410_WhoǂHas_for_last_BACnet_Object_in_the_list(
                        deviceNode));

                AddConditional(
                    diagListNew,
                    new
                        BITS_00420_WhoǂHas_for_unknown_Object_ID(
                        deviceNode));

                AddConditional(
                    diagListNew,
                    new
                        BITS_00452_WhoǂIs_Wildcard__lbr_4194303_rbr_(deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00450_WhoIsRange1(channel, deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00451_WhoIsRangeTargeted(channel, deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00460_WhoIsBadMessage1(channel, deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00462_WhoIsBadMessage2(channel, deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_00463_WhoǂIs_Bad_Message_3(deviceNode));

                // From here, most entries use the platinum helper, so these diagnostics are stored
                // with that required level set, while their acceptance still depends only on
                // AddConditional's checks.
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BITS_00500_Are_Active_COV_Subscriptions_for_Device_Object_consistent(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BITS_00501_If_Subscribe___COV_allowed_comma_confirm_COV_related_Properties_exist
                        (deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new BITS_00510_Sanity_Check_COV_Increments(deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BITS_00520_The_Monitored_Object_does_not_support_COV_notification_dash_using_Unsubscribe
                        (deviceNode));

                // This to-do note sits between platinum entries and changes nothing about them.
                MessageTodo("m1656");

                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_9_10_1_1_Register_for_Confirmed_COV_Notifications(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_9_10_1_2_Register_for_Unconfirmed_COV_Notifications(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_9_10_1_4_Canceling_COV_Subscriptions(deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_9_10_1_7_A_COV_Finite_Lifetime_Subscription_BI_Present_Value(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_9_10_1_7_B_COV_Finite_Lifetime_Subscription_BV_Present_Value(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_9_10_1_7_C_COV_Finite_Lifetime_Subscription_BO_Present_Value(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_9_10_1_7_D_COV_Finite_Lifetime_Subscription_AI_Present_Value(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_9_10_1_7_E_COV_Finite_Lifetime_Subscription_AV_Present_Value(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_9_10_1_7_F_COV_Finite_Lifetime_Subscription_AO_Present_Value(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_9_10_2_1_The_Monitored_Object_does_not_support_COV_notification(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_1_Confirmed_Change_of_Value_Notification_from_Present_Value_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_1_K_Manual_Confirmed_Change_of_Value_Notification_from_AI_Present_Value_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_1_L_Manual_Confirmed_Change_of_Value_Notification_from_AO_Present_Value_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_1_M_Manual_Confirmed_Change_of_Value_Notification_from_AV_Present_Value_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_2_A_Confirmed_Change_of_Value_Notification_from_AI_Status_Flags_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_2_B_Confirmed_Change_of_Value_Notification_from_AO_Status_Flags_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_2_C_Confirmed_Change_of_Value_Notification_from_AV_Status_Flags_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_2_D_Confirmed_Change_of_Value_Notification_from_IV_PIV_LAV_Status_Flags_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_2_K_Manual_Confirmed_Change_of_Value_Notification_from_AI_Status_Flags_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_2_L_Manual_Confirmed_Change_of_Value_Notification_from_AO_Status_Flags_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_2_M_Manual_Confirmed_Change_of_Value_Notification_from_AV_Status_Flags_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_3_A_Confirmed_Change_of_Value_Notification_from_BI_Present_Value_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_3_B_Confirmed_Change_of_Value_Notification_from_BO_Present_Value_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_3_C_Confirmed_Change_of_Value_Notification_from_BV_Present_Value_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_4_A_Confirmed_Change_of_Value_Notification_from_BI_Status_Flags_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_4_B_Confirmed_Change_of_Value_Notification_from_BO_Status_Flags_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_4_C_Confirmed_Change_of_Value_Notification_from_BV_Status_Flags_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_4_K_Manual_Confirmed_Change_of_Value_Notification_from_BI_Status_Flags_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_4_L_Manual_Confirmed_Change_of_Value_Notification_from_BO_Status_Flags_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_4_M_Manual_Confirmed_Change_of_Value_Notification_from_BV_Status_Flags_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_5_Confirmed_Change_of_Value_Notification_from_MSI_MSO_MSV_LSP_LSV_Present_Value_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_6_Confirmed_Change_of_Value_Notification_from_MSI_MSO_MSV_LSP_LSV_Status_Flags_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_7_Confirmed_Change_of_Value_Notification_from_Loop_Object_Present_Value_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_8_Confirmed_Change_of_Value_Notification_from_Loop_Object_Status_Flags_Property(
                        deviceNode));
                // This entry uses plain AddConditional among platinum neighbours, so this class
                // sets no required licence level on it.
                AddConditional(
                    diagListNew,
                    new
                        BC_8_3_3_B_Unconfirmed_Change_of_Value_Notification_from_BO_Present_Value_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_3_K_Manual_Confirmed_Change_of_Value_Notification_from_BI_Present_Value_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_3_L_Manual_Confirmed_Change_of_Value_Notification_from_BO_Present_Value_Property(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_2_3_M_Manual_Confirmed_Change_of_Value_Notification_from_BV_Present_Value_Property(
                        deviceNode));
                // Returns to the platinum helper after the single plain entry above.
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_9_23_2_1_A_Write_Property_Multiple_ǂ_Multiple_Properties_with_a_Property___Access_Error(
                        deviceNode));

                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_7_3_1_10_1_A_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_T_F_rbr_(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_7_3_1_10_1_D_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_T_F_rbr__ǂ_BI(
                        deviceNode));
                // The note is emitted, and the next diagnostic is still added through the platinum
                // helper, so the note does not hold the diagnostic back.
                MessageTodo("m2214 - BO needs feedback property");
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_7_3_1_10_1_F_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_T_F_rbr__ǂ_BV(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_7_3_1_10_1_K_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_F_T_rbr_(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_7_3_1_10_1_N_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_F_T_rbr__ǂ_BI(
                        deviceNode));
                // Same pattern as above: the note is emitted and the following entry is still
                // added.
                MessageTodo("m2215 - BO needs feedback property");
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_7_3_1_10_1_P_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_F_T_rbr__ǂ_BV(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_4_2_A_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_BI_ǂ_Confirmed(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_4_2_B_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_BV_ǂ_Confirmed(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_4_6_A_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_Confirmed(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_4_6_AA_Manual_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_AI_ǂ_Confirmed(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_4_6_AB_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_AI_ǂ_Confirmed_Using_Addlist(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_5_2_A_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_BI_ǂ_Unconfirmed(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_5_2_B_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_BV_ǂ_Unconfirmed(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_5_6_A_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_AI_ǂ_Unconfirmed(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_5_6_B_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_AO_ǂ_Unconfirmed(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_5_6_C_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_AV_ǂ_Unconfirmed(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BC_8_5_6_D_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_IV_PIV_LAV_ǂ_Unconfirmed(
                        deviceNode));
                // This group of six constructors uses plain AddConditional, so no licence
                // requirement is recorded by this class for any of them.
                AddConditional(
                    diagListNew,
                    new
                        BITS_00600_A_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_AI
                        (deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_00600_B_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_AO
                        (deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_00600_C_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_AV
                        (deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_00600_D_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_BI
                        (deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_00600_E_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_BO
                        (deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_00600_F_Required_Parameters_for_Intrinsic_Alarms_Consistency_Test_ǂ_BV
                        (deviceNode));
                // Three consecutive entries go back to the platinum helper.
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BITS_00700_Write_Effective_Period(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BITS_00701_Write_Weekly_Schedule(
                        deviceNode));
                AddConditionalPlatinum(
                    diagListNew,
                    new
                        BITS_00702_Read_Write_List_of_Object_Property_References(
                        deviceNode));
                // Plain AddConditional again, except for the single CControls-gated entry that
                // follows.
                AddConditional(
                    diagListNew,
                    new
                        BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_14_1_1_B_Adding_a_single_element_to_a_list_by_Addr(
                        deviceNode));
                // Gated by AddConditionalCControls: it is dropped silently unless developer mode
                // is on or the licence level reaches UserLevelCChannels, and it is marked
                // futureCControls when accepted.
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_9_14_1_1_C_Adding_a_single_element_to_a_list_for_all_Object_Type_Property_combinations(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_14_1_1_D_Adding_a_single_element_to_a_list_until_overflow(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_14_1_2_A_Adding_multiple_elements_to_a_list(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_14_1_3_A_Adding_single_redundant_element_to_a_list(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_14_1_3_B_Adding_multiple_redundant_elements_to_a_list(
                        deviceNode));

                AddConditional(
                    diagListNew,
                    new
                        BC_9_14_2_1_A_Adding_a_List_Element_to_a_Property_that_is_not_a_List(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_14_2_1_B_Adding_a_List_Element_to_a_Property_that_is_not_a_List_for_all_Object_Types(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_14_2_2_Adding_a_List_Element_with_an_invalid_Datatype(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_14_2_3_AddlistElement_failure_part_way_through_a_list(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_15_1_1_A_Removing_a_single_element_from_a_list(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_15_1_1_B_Removing_a_single_element_from_a_list_until_empty(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_15_1_1_C_Removing_a_single_element_from_an_empty_list(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_15_1_2_Removing_multiple_elements_from_a_list(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_15_2_1_A_Removing_a_List_Element_from_a_Property_That_is_Not_a_List(
                        deviceNode));

                // A single plain entry between the list-element group and the groups that follow.
                AddConditional(
                    diagListNew,
                    new
                        BC_9_18_1_1_A_Read_Property_with_Index_0(
                        deviceNode));

                AddConditional(
                    diagListNew,
                    new
                        BITS_00800_Removing_an_incorrect_Datatype_from_a_List(deviceNode));

                AddConditional(
                    diagListNew,
                    new
                        BITS_01002_Notification_Objects_Supported(deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_01003_All_Alert_Enrollments_reference_a_Notification_Class(deviceNode));

                AddConditional(
                    diagListNew,
                    new
                        BITS_01100_Simple_OutǂOfǂService_Write_Check(deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_01101_OutǂOfǂService_Write_Check_For_COV(deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_01102_OutǂOfǂService_PV_Write_Check(deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_01103_Negative_OutǂOfǂService_PV_Write_Check
                        (deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_01110_Reliability_EventǂState_StatusǂFlags_Consistency(deviceNode));

                // One of the few constructors in this block that also receives the channel.
                AddConditional(
                    diagListNew,
                    new
                        BITS_01200_Ack_Wrong_Alarm(channel, deviceNode));

                AddConditional(
                    diagListNew,
                    new
                        BC_9_1_1_1_A_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AI_NOTIFY_ALARM(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_1_1_1_B_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AO_NOTIFY_ALARM(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_1_1_1_C_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AV_NOTIFY_ALARM(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_1_1_1_D_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_BI_NOTIFY_ALARM(
                        deviceNode));
                // The note is printed, and the following diagnostic is added in the normal way.
                MessageTodo("m2622 - needs 'command failure' event reporting");
                AddConditional(
                    diagListNew,
                    new
                        BC_9_1_1_1_F_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_BV_NOTIFY_ALARM(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_1_1_1_K_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AI_NOTIFY_EVENT(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_1_1_1_L_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AO_NOTIFY_EVENT(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_1_1_1_M_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AV_NOTIFY_EVENT(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_1_1_1_N_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_BI_NOTIFY_EVENT(
                        deviceNode));
                // Same pattern: the note does not hold back the next diagnostic.
                MessageTodo("m2623 - needs 'command failure' event reporting");
                AddConditional(
                    diagListNew,
                    new
                        BC_9_1_1_1_P_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_BV_NOTIFY_EVENT(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_1_1_10_A_Successful_Alarm_Re_dashnospace_acknowledgment_of_Confirmed_Event_Notifications_AI(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_1_1_10_B_Successful_Alarm_Re_dashnospace_acknowledgment_of_Confirmed_Event_Notifications_AO(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_1_1_10_C_Successful_Alarm_Re_dashnospace_acknowledgment_of_Confirmed_Event_Notifications_AV(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_1_1_10_D_Successful_Alarm_Re_dashnospace_acknowledgment_of_Confirmed_Event_Notifications_BI(
                        deviceNode));
                // The note only reports; the diagnostic after it is still added through
                // AddConditional.
                MessageTodo(
                    "m2624 - needs 'Fix for Bx alarm value' (currently 'true', not Alarm_Value)");
                AddConditional(
                    diagListNew,
                    new
                        BC_9_1_1_10_F_Successful_Alarm_Re_dashnospace_acknowledgment_of_Confirmed_Event_Notifications_BV(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_1_2_5_Unsuccessful_Alarm_Acknowledgment_of_Unconfirmed_Event_Notifications_Because_the__apos_Time_Stamp_apos__is_Too_Old(
                        deviceNode));

                AddConditional(
                    diagListNew,
                    new
                        BC_9_1_2_7_Unsuccessful_Alarm_Acknowledgment_of_Unconfirmed_Event_Notifications_Because_the__apos_Event_State_Acknowledged_apos__is_Invalid(
                        deviceNode));

                // Each of the summary and event-information constructors below takes only the
                // node.
                AddConditional(
                    diagListNew,
                    new
                        BC_9_6_1_Alarm_Summary_with_No_Active_Alarms(deviceNode));

                AddConditional(
                    diagListNew,
                    new
                        BC_9_7_1_1_Enrollment_Summary_with_Zero_Summaries(deviceNode));

                AddConditional(
                    diagListNew,
                    new BC_9_8_1_Event_Information_with_no_Active_Events(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_9_8_2_Event_Information_with_one_Active_Event(deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_8_3_Event_Information_with_Multiple_Active_Events(
                        deviceNode));

                AddConditional(
                    diagListNew,
                    new
                        BITS_01300_Confirm_Broadcast_Distribution_Table_has_Own_IP(
                        deviceNode));

                // These to-do notes run on every build and are independent of the diagnostics that
                // follow them, which are still added.
                MessageTodo(
                    "m1739 - re-enable after successful launch");

                MessageTodo(
                    "Need to resolve high message rates when running against emulation");
                // Added through plain AddConditional despite the notes above, so only
                // AddConditional's checks can remove it.
                AddConditional(
                    diagListNew,
                    new BITS_01400_Queue_Depth(deviceNode));
                MessageTodo(
                    "Implement this properly");
                AddConditional(
                    diagListNew,
                    new
                        BITS_01401_Random_larger_and_larger_RPM_messages_until_Max_APDU(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_01402_Random_RPM_past_known_queue_depth(
                        deviceNode));
                // Another note; the diagnostic after it is still added.
                MessageTodo("m1658");
                AddConditional(
                    diagListNew,
                    new
                        BITS_01403_Estimate_sustained_message_rate(
                        deviceNode));

                // The group of four entries that follows is added through plain AddConditional.
                AddConditional(
                    diagListNew,
                    new
                        BITS_01500_Do_all_BIBBs_Exist_For_Device_Profile(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_01501_BIBB_Check_that_required_Objects_Exist(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new BITS_01502_BIBB_Client_Server_Mode_Sanity(deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_01504_Do_Services_Match_Device_Settings(
                        deviceNode));
                // Plain entries continue to the end of the generic device list.
                AddConditional(
                    diagListNew,
                    new
                        BC_7_3_2_24_13_Log_ǂ_Status_Tests(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_01600_Trendlog_Trigger_Consistency(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_02001_BVLL_message_with_length_zero(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_9_30_1_1_Time_Synch_ǂ_Local_Broadcast(deviceNode));

                AddConditional(
                    diagListNew,
                    new
                        BC_14_1_2_Read_Broadcast_Distribution_Table_Non_BBMD
                        (deviceNode));

                // The last generic device entry; it takes the channel as well as the node.
                AddConditional(
                    diagListNew,
                    new BTL_IG_2_15_A_MAC_Address_LTE_7(channel, deviceNode));

                // The vendor-specific block runs only when vendorId equals the ID returned by the
                // partial-name vendor lookup. A non-null vendorId already implies a device node
                // with a device object, so the repeated checks before it change nothing when
                // vendorId is set.
                if (deviceNode.bacnetNode is BACnetDevice &&
                    deviceNode.device.bacnetDeviceObject != null &&
                    vendorId != null &&
                    vendorId.Value ==
                    Vendors.GetVendorIDpartialName("LanvoRix"))
                {
                    // A device with no model name gets none of the vendor-specific diagnostics
                    // below.
                    if (deviceNode.device.bacnetDeviceObject.modelName != null)
                    {
                        // Either an exact match on one fixed model name, or a fixed substring in
                        // the model name's text, admits the 14 diagnostics in this block. The
                        // model name is compared as stored, and the substring is checked against
                        // its ToString result.
                        if (deviceNode.device.bacnetDeviceObject.modelName
                                .Equals("SSBI01")
                            || deviceNode.device.bacnetDeviceObject.modelName
                                .ToString().Contains("BAClon"))
                        {
                            // The 14 entries from here to the end of this inner block all use
                            // plain AddConditional.
                            AddConditional(
                                diagListNew,
                                new BITS_00201_Loopback_Analog_Float(deviceNode));
                            AddConditional(
                                diagListNew,
                                new BITS_00202_Loopback_Analog_Int8(deviceNode));
                            AddConditional(
                                diagListNew,
                                new BITS_00203_Loopback_Analog_UInt8(deviceNode));
                            AddConditional(
                                diagListNew,
                                new BITS_00204_Loopback_Analog_Int16(deviceNode));
                            AddConditional(
                                diagListNew,
                                new BITS_00205_Loopback_Analog_UInt16(deviceNode));
                            AddConditional(
                                diagListNew,
                                new BITS_00206_Loopback_Analog_Int32(deviceNode));
                            AddConditional(
                                diagListNew,
                                new BITS_00207_Loopback_Analog_UInt32(deviceNode));
                            AddConditional(
                                diagListNew,
                                new BITS_00231_Loopback_Binary(deviceNode));
                            AddConditional(
                                diagListNew,
                                new SmartServer_0101_SNVT_switch_Interaction_Tests(
                                    deviceNode));
                            AddConditional(
                                diagListNew,
                                new SmartServer_0002_SNVT_scene_Field_Tests(deviceNode));
                            AddConditional(
                                diagListNew,
                                new SmartServer_0003_SNVT_environment_Field_Tests(
                                    deviceNode));
                            AddConditional(
                                diagListNew,
                                new SmartServer_0004_SNVT_switch_Field_Tests(deviceNode));
                            AddConditional(
                                diagListNew,
                                new SmartServer_0005_SNVT_setting_Field_Tests(
                                    deviceNode));
                            AddConditional(
                                diagListNew,
                                new SmartServer_0100_Units_Tests(deviceNode));
                        }

                        // Checked independently of the condition above. A model name containing
                        // the substring receives these 2 entries as well as the 14 above, making
                        // 16. A model matching only the exact name receives the 14 alone.
                        if (
                            deviceNode.device.bacnetDeviceObject.modelName
                                .ToString().Contains("BAClon"))
                        {
                            AddConditional(
                                diagListNew,
                                new BITS_00208_Loopback_LocalSetpoint(deviceNode));
                            AddConditional(
                                diagListNew,
                                new BITS_00232_Loopback_Binary_NV_Update(deviceNode));
                        }
                    }
                }

                // A separate vendor check that needs only a device object and a known vendor ID,
                // not a model name.
                if (deviceNode.bacnetNode is BACnetDevice &&
                    deviceNode.device.bacnetDeviceObject != null &&
                    vendorId != null)
                {
                    // Exactly one fixed vendor identifier value adds this single diagnostic, which
                    // also takes the channel.
                    if (vendorId.Value == 162)
                    {
                        AddConditional(
                            diagListNew,
                            new Diagnostic00009ReadPropertyStatusFlagsforDorroTo(channel, deviceNode));
                    }
                }

            }

            // These two entries sit outside both the router-only condition and the router type
            // check, so they are built for every node, subject to AddConditional.
            AddConditional(
                diagListNew,
                new BC_10_2_X2_endRef_Routers_Execute_WhatǂIsǂNetworkǂNumber(
                    deviceNode));
            AddConditional(
                diagListNew,
                new BC_10_8_5_Hop_Count_Protection(deviceNode));

            // The type test is on the tree node itself, not on its bacnetNode, so only router or
            // router-device tree nodes receive this block. It runs whether or not the router-only
            // flag is set.
            if (deviceNode is TreeNodeRouter || deviceNode is TreeNodeRouterDevice)
            {
                // Plain entries open the router block before the transponder group.
                AddConditional(diagListNew,
                    new BITS_00018_Check_Port_ID(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_10_2_1_Router_Startup(deviceNode));
                AddConditional(
                    diagListNew,
                    new BC_10_2_1_B_Router_Startup(deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_10_2_3_6_1_B_Failed_Attempt_To_Locate_Downstream_Routers(
                        deviceNode));

                // The note is emitted before the transponder group, and the group is still built.
                MessageTodo(
                    "m1740 - re-enable after successful launch");
                // The transponder group that follows uses the CControls gate. Without developer
                // mode or the UserLevelCChannels licence level, every entry in it is dropped
                // silently. Even when accepted, AddConditional may still drop entries that are
                // marked as transponder tests while the global transponder-skip flag is set.
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_2_2_2_B_Respond_to_WhoǂIsǂRouterǂToǂNetwork_with_IǂAmǂRouterǂToǂNetwork_with_known_Network_Number_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_2_2_6_Forwarding_a_WhoǂIsǂRouterǂToǂNetwork_from_a_Remote_Network_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_2_2_5_An_Unknown_Network_is_Discovered_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_2_3_Forwarding_a_IǂCouldǂBeǂRouterǂToǂNetwork_from_a_Remote_Network_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_2_4_1_Router_Busy_to_Network_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_2_4_2_Forwarding_Router_Busy_to_Network_Information_to_all_DNETS_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_2_4_3_Receiving_Messages_for_a_busy_Router_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_2_4_4_Test_Busy_Timer_Expires_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_2_5_1_Restoring_specific_DNETS_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_2_5_2_Restoring_all_DNETS_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_2_7_1_Unknown_Network_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_2_7_3_Unknown_Network_Layer_Message_Type_For_Someone_Else_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_3_1_Ignoring_local_message_traffic_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_3_2_Route_Message_from_a_Local_Device_to_a_Local_Device_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_3_3_Route_Message_from_a_Local_Device_to_a_Router_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_3_4_Route_Message_from_One_Router_to_Another_Router_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_3_5_Route_Message_from_a_Router_to_Local_Device_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_3_6_1_Failed_Attempt_To_Locate_Downstream_Routers_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_3_6_2_Successful_Attempt_To_Locate_Router_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_4_1_Ignoring_local_Broadcast_traffic_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_4_2_Global_Broadcast_from_a_Local_Device_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_4_3_Global_Broadcast_from_a_Remote_Device_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_4_4_Local_Broadcast_from_a_Local_Device_to_a_Directly_Connected_Network_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_4_5_Remote_Broadcast_from_a_Local_Device_to_a_nonǂdirectly_Connected_Network_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_4_6_Remote_Broadcast_from_a_Remote_Device_to_a_directly_connected_Network_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_4_7_Remote_Broadcast_from_a_Remote_Device_to_a_Remote_Network_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_4_8_B_Remote_Broadcast_should_be_ignored_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_2_2_4_An_unknown_and_unreachable_Network_Number_is_Specified_and_the_Router_Does_Not_Respond_ǂ_Requires_BTT_Transponder(
                        deviceNode));


                // Back to plain AddConditional for the router queries that do not go through the
                // CControls gate.
                AddConditional(
                    diagListNew,
                    new
                        BC_10_2_2_2_1_Respond_to_WhoǂIsǂRouterǂToǂNetwork_with_IǂAmǂRouterǂToǂNetwork_when_no_Network_Number_specified(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_10_2_2_2_2_A_Respond_to_WhoǂIsǂRouterǂToǂNetwork_with_IǂAmǂRouterǂToǂNetwork_with_known_Network_Number(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_10_2_2_2_3_A_Nearside_Network_Number_is_Specified_and_the_Router_Does_Not_Respond(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_10_2_2_7_2_Unknown_Network_Layer_Message_Type(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_10_2_4_8_Remote_Broadcast_to_local_Network___Number_should_be_ignored(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BC_10_2_2_6_1_Query_Routing_Table(deviceNode));
                // This entry depends on the local system clock. Before a fixed cutoff date it is
                // not even constructed, and after that date it goes through AddConditional like
                // the others.
                if (DateTime.Now > new DateTime(2018, 3, 3))
                    AddConditional(
                        diagListNew,
                        new
                            BC_10_2_2_6_2_Add_Entries_To_Routing_Table(
                            deviceNode));
                // Built unconditionally, unlike the date-gated entry just before it.
                AddConditional(
                    diagListNew,
                    new
                        BC_10_2_2_6_3_Purge_Entries_To_Routing_Table(
                        deviceNode));
                // The note is emitted, and the two CControls-gated entries after it are still
                // built.
                MessageTodo(
                    "m1741 - re-enable after successful launch");
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_5_Hop_Count_Protection_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                AddConditionalCControls(
                    diagListNew,
                    new
                        BC_10_2_6_Network_Layer_Priority_ǂ_Requires_BTT_Transponder(
                        deviceNode));
                // Plain entries resume for the rest of the router block.
                AddConditional(
                    diagListNew,
                    new BC_10_8_2_1_2_Respond_to_WhoǂIsǂRouterǂToǂNetwork_with_IǂAmǂRouterǂToǂNetwork_with_known_Network_Number(deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_00302ǂA_Checking_for_duplicate_Router_Table_entries(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_00302ǂB_Checking_for_duplicate_I_Am_Router_entries(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_00303_One_Entry_Per_Port(deviceNode));

                // The note does not prevent the routing-table entries that follow from being built
                // and added.
                MessageTodo(
                    "m1608 - Restore these tests once routing table issues resolved with BTL");
                AddConditional(
                    diagListNew,
                    new
                        BITS_00305ǂA_Attempt_To_Write_Duplicate_Routing_Entry_with_Init_RT_Table(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_00310_Sanity_check_Routing_Tables(
                        deviceNode));
                AddConditional(
                    diagListNew,
                    new
                        BITS_00306_Directed_Broadcast_Should_Not_Be_Reflected
                        (deviceNode));
                // The last router entry; after it the list holds the accepted diagnostics in
                // insertion order.
                AddConditional(
                    diagListNew,
                    new BITS_00309_Rediscover_all_Devices_via_Remote_Broadcast_WhoǂIs(
                        deviceNode));

            }

            // Returned unsorted; AddDiagnosticsTomyTreeNodeDiagnosticListAll appends the standard
            // list and then sorts the combined result.
            return diagListNew;
        }
    }   
}
