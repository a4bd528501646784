using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using BACnetLibrary;
using Diagnostics;
using DiagnosticSupport;
using GUILibrary;
using Xunit;
using static BACnetLibrary.BACnetEnums;

namespace BACnet_Site_Auditor.Tests
{
    /// <summary>
    /// The diagnostics host for the write, read-multiple, Who-Is / Who-Has and APDU encoding diagnostics: our channel on 127.0.0.1:47840, the stand-in 440001 on 47841
    /// </summary>
    public sealed class WriteAndReadMultipleFixture : DiagnosticHost
    {
        public const uint StandIn = 440001;

        public WriteAndReadMultipleFixture() : base("WriteAndReadMultipleDiagnosticTests", 47840, StandIn, 47841, 440099)
        {
        }
    }

    /// <summary>
    /// xUnit runs the classes of one collection one after another, so the loopback hosts in this
    /// collection never run at the same time.
    /// </summary>
    [Collection("Loopback site")]
    public class WriteAndReadMultipleDiagnosticTests : IClassFixture<WriteAndReadMultipleFixture>
    {
        readonly WriteAndReadMultipleFixture fx;

        public WriteAndReadMultipleDiagnosticTests(WriteAndReadMultipleFixture fx)
        {
            this.fx = fx;
        }

        /// <summary>
        /// T is the expected notification level. When a reason is given, it must appear as a
        /// substring of at least one text shown for the diagnostic.
        /// </summary>
        void AssertResult<T>(Diagnostic d, string reason = null)
        {
            // On failure, the message lists everything that was shown for the diagnostic.
            Assert.True(d.diagNotificationLevel is T, d + ": " + d.diagNotificationLevel + " - " + string.Join(" | ", fx.Shown(d)));
            if (reason != null)
            {
                Assert.Contains(fx.Shown(d), t => t.Contains(reason));
            }
        }

        [Fact]
        public void ReadPropertyMultipleDiagnosticsCheckTheAck()
        {
            List<Diagnostic> diags = fx.Run(typeof(BC_9_20_1_11_A_ReadingaPropertyFromtheDeviceObjectusingtheUnknownInstance),
                typeof(BC_9_20_2_1_A_ReadingaSingleUnsupportedPropertyfromaSingleObject), typeof(BC_9_20_1_1_A_ReadPropMultSingleObj),
                typeof(BC_9_20_1_4_A_ReadingMultiplePropertiesfromMultipleObjects), typeof(BC_9_20_1_12_A_ReadPropertyMultiple_Maximum_Multiple_Properties));
            // Assert.All passes on an empty list, so this checks only the diagnostics that Run
            // actually returns.
            Assert.All(diags, d => AssertResult<diagNotificationSuccess>(d));
        }

        [Fact]
        public void WriteDiagnosticsStopAtTheLoginCheck()
        {
            List<Diagnostic> diags = fx.Run(typeof(BC_9_22_2_7_A_WritingToNonWritableProperties), typeof(BC_9_23_2_3_A_WritingMultiplePropertieswithaWriteAccessError),
                typeof(BC_9_23_2_5_A_WritingArrayPropertieswithanArrayIndexthatisOutofRange), typeof(BC_9_22_1_1_A_Writing_a_Single_Element_of_an_Array),
                typeof(BC_9_22_2_3_A_Write_Property_with_a_Value_Having_the_Wrong_Datatype), typeof(BC_9_23_1_3_A_Writing_a_single_Property_to_Multiple_Objects),
                typeof(BITS_00201_Loopback_Analog_Float));
            // No login happens in this fixture, so every write diagnostic is expected to stop at
            // the login check rather than send anything.
            Assert.All(diags, d => AssertResult<diagNotificationIgnore>(d, "You need to be logged in"));
        }

        [Fact]
        public void WhoIsAndWhoHasDiagnosticsGetTheirIAmAndIHave()
        {
            // 9.32.1.6 and 9.32.2.1 pass when no I-Have comes: the device is outside the range, or has no such object
            List<Diagnostic> diags = fx.Run(typeof(DiagnosticBIT00024A_WhoIsDirected), typeof(DiagnosticBIT00306RemoteBroadcast),
                typeof(BC_9_32_1_5_A_WhoHasObjectNameWithIUTInsideoftheDeviceRange), typeof(BC_9_32_1_6_A_WhoHasObjectNameWithIUTOutsideoftheDeviceRange),
                typeof(BC_9_32_2_1_A_WhoHasObjectIDwithNoDeviceRange), typeof(BITS_00450_WhoIsRange1), typeof(BITS_00451_WhoIsRangeTargeted),
                typeof(BITS_00420_WhoǂHas_for_unknown_Object_ID));
            Assert.All(diags, d => AssertResult<diagNotificationSuccess>(d));
        }

        [Fact]
        public void APDUEncodingDiagnosticsSendBadPacketsAndCheckTheReject()
        {
            // a bad tag is rejected; the stand-in rejects a missing parameter as INVALID_TAG, where 13.4.4 wants MISSING_REQUIRED_PARAMETER;
            // a Who-Is with a low limit and no high limit, or with a reversed range, gets no I-Am
            List<Diagnostic> diags = fx.Run(typeof(BC_9_13_4_3_A_InvalidTag), typeof(BC_13_4_4_A_MissingRequiredParameter), typeof(BITS_00460_WhoIsBadMessage1),
                typeof(BITS_00463_WhoǂIs_Bad_Message_3));
            // These indexed checks rely on Run returning results in the same order as the types
            // passed to it.
            AssertResult<diagNotificationSuccess>(diags[0]);
            AssertResult<diagNotificationFail>(diags[1], "but received [INVALID_TAG]");
            AssertResult<diagNotificationSuccess>(diags[2]);
            AssertResult<diagNotificationSuccess>(diags[3]);
        }

        [Fact]
        public void AnUnknownPropertyIsAnErrorNotAValue()
        {
            // Single throws unless Run returns exactly one diagnostic.
            Diagnostic d = fx.Run(typeof(BC_9_18_2_4_A_ReadinganUnknownProperty)).Single();
            AssertResult<diagNotificationSuccess>(d);
        }

        [Fact]
        public void AnRPMAsksForEveryPropertyAndAnUnknownOneInTheMiddleIsAnErrorWithoutAValue()
        {
            List<Diagnostic> diags = fx.Run(typeof(BC_9_20_1_2_A_ReadingMultiplepropertiesfromaSingleObject),
                typeof(BC_9_20_1_5_A_ReadingMultiplePropertieswithaSingleEmbeddedAccessError),
                typeof(BC_9_20_2_2_A_ReadingMultiplePropertieswithAccessErrorsforEveryProperty));
            Assert.All(diags, d => AssertResult<diagNotificationSuccess>(d));
        }

        [Fact]
        public void DiagSetupBuildsTheStandardListForTheStandIn()
        {
            // The list is built through fx.OnUI, so it is created on the UI thread.
            List<Diagnostic> list = fx.OnUI(() => DiagSetup.BuildDiagnosticListStandard(fx.standInNode.bacnetNode.bacnetRoute.commChannel, fx.standInNode));
            Type[] found = { typeof(DiagnosticBIT00306RemoteBroadcast), typeof(DiagnosticBIT00008ReadPropertyProtocolServices), typeof(DiagnosticBIT00012deviceIDrange),
                typeof(DiagnosticBIT00304ThreeRapidWhoIs), typeof(DiagnosticBIT00010ForceRouteDiscovery), typeof(DiagnosticBIT00024A_WhoIsDirected),
                typeof(DiagnosticBIT00024B_WhoIsNoSADR), typeof(DiagnosticBIT00025LocalBroadcast), typeof(BC_13_4_4_A_MissingRequiredParameter),
                typeof(BC_9_18_2_4_A_ReadinganUnknownProperty), typeof(BC_9_32_1_5_A_WhoHasObjectNameWithIUTInsideoftheDeviceRange),
                typeof(BC_9_32_1_6_A_WhoHasObjectNameWithIUTOutsideoftheDeviceRange), typeof(BC_9_32_1_8_A_WhoHasObjectIDwithIUTDeviceInstanceEqualtotheLowLimitoftheDeviceRange),
                typeof(BC_9_32_1_9_A_WhoHasObjectNameWithIUTDeviceInstanceEqualtotheHighLimitoftheDeviceRange), typeof(BC_9_32_2_1_A_WhoHasObjectIDwithNoDeviceRange),
                typeof(BC_9_32_2_2_A_WhoHasObjectIDwithNoDeviceRangeRemoteBroadcast) };
            // The count pins the whole standard list, while found checks only a subset. Adding a
            // diagnostic to the standard list or removing one means updating 51.
            Assert.Equal(51, list.Count);
            Assert.All(found, t => Assert.Contains(list, d => d.GetType() == t));
            // No diagnostic type appears twice, so the 51 entries are 51 distinct types.
            Assert.Equal(list.Count, list.Select(d => d.GetType()).Distinct().Count());
        }
    }
}
