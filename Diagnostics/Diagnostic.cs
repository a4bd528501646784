/*
 * Runs one diagnostic test against a BACnet node and records its outcome. RunDiagnostic executes
 * WrappedExecute on a background thread and waits for it. WrappedExecute applies settings,
 * licence, node-type and duration gates, then ExecuteGo opens a PacketQueue for the node around
 * the subclass's Execute; thrown exceptions and meta comments left by received packets are turned
 * into a diagNotification. The read, write and wait helpers encode confirmed requests, wait on
 * that queue by invoke ID and return RespType results, so they work only while a queue is open,
 * normally during Execute. The MarkDiagnostic family stores the result level, logs its text and
 * recolours the tree node and its ancestors on the UI thread, while the cm_ helpers format the
 * message strings. Static fields hold settings and state shared by every diagnostic, such as stop
 * and loopback switches, the duration limit and network numbers already handed out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Media;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.ExceptionServices;
using BaseLibrary;
using GUILibrary;
using Reporters;
using BACnetLibrary;
using static BACnetLibrary.MessageTypeApp;
using static BACnetLibrary.BACnetEnums;

namespace Diagnostics {
	public partial class Diagnostic : IComparable {
		/// <summary>
		/// Communication channel supplied at construction. The tree-node constructor takes it from
		/// the node's BACnetRoute, and every public constructor reaches the channel constructor by
		/// chaining, which is where this field is set.
		/// </summary>
		public CommChannelBACnet _bnm;

		//these members refer to the TreeNodes in the main window
		public myTreeNode displayTreeNode; //the node in the UI. Console output goes in here
		/// <summary>
		/// Tree node of the device under test. CheckDependency copies it onto diagnostics it
		/// creates on the fly, so they report against the same device.
		/// </summary>
		public TreeNodeBACnetNode deviceTreeNode;
		/// <summary>
		/// Node the diagnostic targets. The device accessor casts it to BACnetDevice and refuses
		/// routers, and the gates in WrappedExecute test its runtime type before Execute runs.
		/// </summary>
		public BACnetNode bacnetNode; //the device this test is being run on

		public int responseTimeout = 5000;

		/// <summary>
		/// Shared by every diagnostic: RunDiagnostic() repeats the whole run this many times, so
		/// with zero or a negative value the run loop never executes.
		/// </summary>
		public static int repeatCount = 1;

		/// <summary>
		/// Started immediately before ExecuteGo in WrappedExecute. CalculateExpectedTimeWarnings
		/// divides its elapsed time by objectsProcessed, so it only means something after a run has
		/// started.
		/// </summary>
		public Stopwatch diagnosticRuntime;
		/// <summary>
		/// Estimated run time in seconds, used by ExpectedDuration and compared against
		/// durationLimit before the run. The private constructor sets it to 1.
		/// </summary>
		public int approximateDurationSeconds { get; set; }
		/// <summary>
		/// Optional MSTP estimate. When it is null, ExpectedDuration triples
		/// approximateDurationSeconds for MSTP nodes unless that value is below 3.
		/// </summary>
		public int? approximateDurationSecondsMSTP { get; set; }
		/// <summary>
		/// Per-object estimate read by ExpectedDurationPerObject. At least one of this and the MSTP
		/// variant must be set, or that method raises a panic and falls back to 1 second.
		/// </summary>
		public int? approximateDurationSecondsPerObject { get; set; }
		public int? approximateDurationSecondsPerObjectMSTP { get; set; }
		/// <summary>
		/// Per-type estimate, used by CheckDurationPerType only when
		/// approxDuration_PerType_UnconfRespFailTime_PlusThisOverhead is null. Leaving both null
		/// triggers a panic there.
		/// </summary>
		public int? approximateDurationSecondsPerType { get; set; }
		/// <summary>
		/// Per-test estimate multiplied by the count given to CheckDurationPerTest. A null value
		/// triggers a panic, and the check then lets the diagnostic run.
		/// </summary>
		public int? approximateDurationSecondsPerTest { get; set; }
		/// <summary>
		/// When true, ExpectedDuration returns durationLimit itself, so the 'expected &gt;
		/// durationLimit' gate in WrappedExecute can never skip the diagnostic.
		/// </summary>
		public bool runsToDurationLimit = false;

		/// <summary>
		/// Per-type overhead. CheckDurationPerType adds the device's unconfResponseFailTime to it
		/// before multiplying by the type count, and a non-null value takes precedence over
		/// approximateDurationSecondsPerType.
		/// </summary>
		public int? approxDuration_PerType_UnconfRespFailTime_PlusThisOverhead = null;


		/// <summary>
		///  time to wait after writing, in ms, to allow the IUT to update, particularly if it requests subscriptions, etc.
		/// </summary>
		public const int dwellAfterWrite = 2000;

		/// <summary>
		/// Settings switches shared by all diagnostics. WrappedExecute checks them against
		/// requiresRestart, isManualDiagnostic and isTransponderTest before any packet is sent.
		/// </summary>
		public static bool skipRestartTests;
		public static bool skipManualTests;
		public static bool skipTransponderTests;

		public static OBJECT_TYPE? focusObjectType;

		/// <summary>
		/// Gate flags that WrappedExecute consults, in a fixed order, before ExecuteGo is reached.
		/// </summary>
		protected bool requiresDirectlyConnected;
		public bool requiresRestart;
		protected bool requiresIUTbeRouter;
		protected bool requiresDeviceSettings;
		/// <summary>
		/// Defaults to true, so unless a subclass clears it, a plain router node is ignored and a
		/// device without a Device object fails before Execute is reached.
		/// </summary>
		protected bool requiresDeviceObject = true;
		/// <summary>
		/// Backing field for isWriteDiagnostic. A write diagnostic is ignored in WrappedExecute
		/// when no user is logged in or the licence level is too low, and skipped in ExecuteGo when
		/// writes are disabled.
		/// </summary>
		private bool _isWriteDiagnostic;
		public bool isManualDiagnostic;
		public bool isDeveloperOnly;
		public bool isTransponderTest;

		/// <summary>
		/// Set at the start of RunDiagnostic() before the repeat loop, so it names the most
		/// recently started diagnostic, even one that ends up executing zero times.
		/// </summary>
		public static Diagnostic lastRunDiagnostic;

		public bool futureTorriRia;
		public bool futureLantelix;

		/// <summary>
		/// Meta comments from the most recent received packet that carried any; each wait helper
		/// replaces the previous value rather than merging into it. WrappedExecute clears it before
		/// the run and turns its entries into failures or skips in its finally block.
		/// </summary>
		public MetaComment metaCommentsDiagnostic;

		/// <summary>
		/// Seconds requested by the most recent StartWait call.
		/// </summary>
		private uint timeoutRequested;
		/// <summary>
		/// Set by StartWait and read by EndWait, so EndWait measures from the most recent StartWait
		/// on this instance.
		/// </summary>
		private DateTime timeStarted;
		/// <summary>
		/// Cursor into the device's Object_List, shared by FindFirstDesiredBACnetObject, which
		/// resets it, and FindNextDesiredBACnetObject, which advances it.
		/// </summary>
		private int lastIndexUsed;
		/// <summary>
		/// Object count recorded by CheckDurationPerObject. It is reset to null before each run;
		/// while null, CalculateExpectedTimeWarnings uses its whole-run branch instead of the
		/// per-object one.
		/// </summary>
		private int? objectsProcessed;

		/// <summary>
		/// Tree view used both to marshal UI updates through TreeViewOnUI2.Invoke and to enumerate
		/// known routers. It must be assigned before any diagnostic with a displayTreeNode marks a
		/// result.
		/// </summary>
		public static DeviceTreeView shadowTreeViewDevices;
		/// <summary>
		/// Label showing the current and last test; RunDiagnostic() updates it through
		/// GUIhelp.ctSetControlText.
		/// </summary>
		public static Label labelLastTest;

		/// <summary>
		/// Compared as an integer with the logged-in user's licence level, and only for write
		/// diagnostics.
		/// </summary>
		public UserLevel requiredLicenseLevel = UserLevel.Professional;

		/// <summary>
		/// Single manager shared by all instances, so uniqueUInt values come from one common source
		/// across every diagnostic.
		/// </summary>
		private static UniqueUIntManager _uniqueUint = new UniqueUIntManager();

		public static readonly Color colorDiagnosticTodo = Color.Khaki;
		public static readonly Color colorDiagnosticSuccess = Color.LightGreen;
		public static readonly Color colorDiagnosticEKHtodo = Color.Magenta;
		public static readonly Color colorDiagnosticFail = Color.Red;
		public static readonly Color colorDiagnosticProgrammingError = Color.SkyBlue;
		public static readonly Color colorDiagnosticSkipping = Color.Tan;
		public static readonly Color colorDiagnosticNotBTLrecommended = Color.MediumPurple;
		public static readonly Color colorDiagnosticNotBITSrecommended = Color.Thistle;

		/// <summary>
		/// Resolves the Object_Identifier through the BACnetManager attached to bacnetNode, so it
		/// needs bacnetNode set and that manager's device to hold a Device object.
		/// </summary>
		public BACnetDatatypeObjectIdentifier btcDeviceObjectID {
			get {
				return bacnetNode.bacnetManager.device.bacnetDeviceObject.propObjectID.objectID;
			}
		}

		/// <summary>
		/// Typed view of bacnetNode. Reading it throws a ProgrammingException when the node is a
		/// BACnetRouter, so code that may run against routers must test bacnetNode first. Setting
		/// it replaces bacnetNode.
		/// </summary>
		public BACnetDevice device {
			get {
				if (bacnetNode is BACnetRouter) {
					throw new ProgrammingException("m1666 - who is trying to access a router this way?");
				}
				return (BACnetDevice)bacnetNode;
			}
			set {
				bacnetNode = value;
			}
		}

		/// <summary>
		/// Each read draws a new value from the shared static manager, so reading the property
		/// twice makes two calls to GetUniqueUInt.
		/// </summary>
		public uint uniqueUInt {
			get {
				return _uniqueUint.GetUniqueUInt();
			}
		}

		/// <summary>
		/// Shortcut to the node's manager; needs bacnetNode to be set.
		/// </summary>
		protected BACnetManager bacnetManager {
			get {
				return bacnetNode.bacnetManager;
			}
		}

		/// <summary>
		/// These tests check which diagNotification subclass diagNotificationLevel currently holds.
		/// A note never changes them, because MarkDiagnostic does not store notes.
		/// </summary>
		public bool diagnosticMarkedSuccessful {
			get {
				return diagNotificationLevel is diagNotificationSuccess;
			}
		}

		public bool diagnosticMarkedOptional {
			get {
				return diagNotificationLevel is diagNotificationIgnore;
			}
		}

		public bool diagnosticMarkedFailed {
			get {
				return diagNotificationLevel is diagNotificationFail;
			}
		}

		public bool diagnosticMarkedSkipped {
			get {
				return diagNotificationLevel is diagNotificationSkipping;
			}
		}

		/// <summary>
		/// Uses the priority ordering rather than the subclass, so any level ranked at or above
		/// Success counts as marked.
		/// </summary>
		public bool diagnosticMarked {
			get {
				return diagNotificationLevel.priority >= myTreeNode.DiagPriority.Success;
			}
		}

		/// <summary>
		/// Virtual so subclasses can compute the flag. ExecuteGo and WrappedExecute read it through
		/// this property, not through the backing field.
		/// </summary>
		protected virtual bool isWriteDiagnostic {
			get {
				return _isWriteDiagnostic;
			}
			set {
				_isWriteDiagnostic = value;
			}
		}

		/// <summary>
		/// String read from the application settings. It is separate from the static
		/// focusObjectType field and is not synchronised with it here.
		/// </summary>
		public static string focusObjecttype {
			get {
				return DiagnosticSupport.Properties.Settings.Default.focusObjectType;
			}
		}


		/// <summary>
		/// Every constructor chains here, which gives a default estimate of one second until a
		/// subclass sets its own.
		/// </summary>
		private Diagnostic() {
			approximateDurationSeconds = 1;
		}

		private UInt16 EstablishLocalNetworkNumber() {
			return bacnetNode.EstablishLocalNetworkNumber();
		}

		/// <summary>
		/// debugger breakpoint
		/// </summary>
		/// <param name="bo"></param>
		/// <param name="typ"></param>
		public void Breakpoint(BACnetObject bo, OBJECT_TYPE typ) {
			// Does nothing outside developer mode, so release runs never break into the debugger
			// here.
			if (!Reports.developerMode) return;

			// Each link is checked, so a partially populated object simply does not match instead
			// of throwing.
			if (bo.propObjectID != null && bo.propObjectID.objectID != null && bo.propObjectID.objectID.objectType == typ) {
				Debugger.Break();
			}
		}

		public void Breakpoint(BACnetProperty property, PROPERTY_ID propertyID) {
			if (!Reports.developerMode) return;

			if (property.propertyID == propertyID) {
				Debugger.Break();
			}
		}



		/// <summary>
		/// Preferred constructor. It obtains the channel from the node's BACnetRoute through the
		/// channel constructor, then validates the node and stores both the node and its tree node.
		/// The tree node must really be a TreeNodeBACnetNode, or the cast throws.
		/// </summary>
		public Diagnostic(myTreeNode deviceTreeNode) : this(((BACnetRoute)deviceTreeNode.bacnetNode.bacnetRoute).commChannel) {
			BACnetNode bd = deviceTreeNode.bacnetNode;
			DeviceCheckAndSetup(bd);
			this.bacnetNode = deviceTreeNode.bacnetNode;
			this.deviceTreeNode = (TreeNodeBACnetNode)deviceTreeNode;
		}

		/// <summary>
		/// Rejects a null node, route or channel with a numbered ProgrammingException, so
		/// construction fails early instead of during a run.
		/// </summary>
		private void DeviceCheckAndSetup(BACnetNode device) {
			if (device == null) throw new ProgrammingException("m0367 - No Device object exists");

			if (device.bacnetRoute == null) throw new ProgrammingException("m0368 - No BACnet Route exists");
			if ((device.bacnetRoute as BACnetRoute).commChannel == null) throw new ProgrammingException("m0877 - No Communications Channel exists");
		}

		[Obsolete("Use Diagnosic(myTreeNode deviceNode)")]
		public Diagnostic(CommChannelBACnet bnm) : this() {
			this._bnm = bnm;
		}
		[Obsolete("Use Diagnosic(myTreeNode deviceNode)")]
		public Diagnostic(CommChannelBACnet bnm, myTreeNode deviceTreeNode) : this(bnm) {
			this.deviceTreeNode = (TreeNodeBACnetNode)deviceTreeNode;
			this.bacnetNode = deviceTreeNode.bacnetNode;
		}


		[Obsolete("Use Diagnosic(myTreeNode deviceNode)")]
		public Diagnostic(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode) : this(bnm) {
			this.deviceTreeNode = (TreeNodeBACnetNode)deviceTreeNode;
			this.bacnetNode = deviceTreeNode.bacnetNode;
		}

		/// <summary>
		/// Starts a timed wait. msg is a format string whose {0} receives the seconds: for example
		/// 'Waiting {0} s' with 30 logs 'Waiting 30 s' and returns 30000 milliseconds. Pair it with
		/// EndWait, which measures from the time recorded here.
		/// </summary>
		public UInt32 StartWait(string msg, UInt32 timeInSeconds) {
			if (!String.IsNullOrEmpty(msg)) Log(String.Format(msg, timeInSeconds));
			timeoutRequested = timeInSeconds;
			timeStarted = DateTime.Now;
			return timeInSeconds * 1000;
		}

		public void EndWait() {
			// Updates the notification timing statistics kept on the device parameters, so they
			// accumulate across all diagnostics run against the same device. Requires a prior
			// StartWait and a device node.
			DeviceParameters bnpd = this.device.deviceParameters;

			TimeSpan elapsed = DateTime.Now.Subtract(timeStarted);
			// Truncates to whole seconds, so a 9.8 s wait counts as 9.
			uint elapsedSeconds = (uint)elapsed.TotalSeconds;
			if (elapsedSeconds > bnpd.maxSeenNontificationTime) bnpd.maxSeenNontificationTime = elapsedSeconds;

			bnpd.notifTimeCount = bnpd.notifTimeCount + 1;
			bnpd.notifTimeAcc += elapsedSeconds;


			// Only on the tenth sample: if 70% of the average is below the configured fail time, a
			// note is added. Example: 10 samples totalling 50 s give an average of 5, and 3.5 < a
			// fail time of 10, so the note is raised.
			if (bnpd.notifTimeCount == 10) {
				double avg = (double)bnpd.notifTimeAcc / (double)bnpd.notifTimeCount * 0.7;
				if (((double)bnpd.notifTimeAcc / (double)bnpd.notifTimeCount * 0.7) < bnpd.notificationFailTime) {
					MarkDiagnosticNote($"Average Notification times seem to be {(double)bnpd.notifTimeAcc / (double)bnpd.notifTimeCount:F2}, but you have Notification Fail Time set to {bnpd.notificationFailTime}. We recommend a review.");
				}
			} else if (bnpd.notifTimeCount > 10) {
				// From the eleventh sample on, a maximum above 80% of the fail time produces a
				// recommendation of max/0.8 + 2. Example: a maximum of 9 with a fail time of 10
				// exceeds 8 and recommends (uint)(11.25 + 2) = 13.
				if (bnpd.maxSeenNontificationTime > (bnpd.notificationFailTime * 0.8)) {
					MarkDiagnosticNote($"Observed Notification time of {bnpd.maxSeenNontificationTime} very close to Device->Notification_Fail_Time setting of {bnpd.notificationFailTime}. We recommend this is set to {(uint)(bnpd.maxSeenNontificationTime / 0.8 + 2)}.");
				}
			}
		}


		/// <summary>
		/// Formats a write for the log as 'object.PROPERTY &lt;- value', using the value the
		/// property currently holds.
		/// </summary>
		protected string ShowWritten(BACnetObject testObject, BACnetProperty property) {
			return $"{testObject}.{property.propertyID} <- {property.GetBACnetApplicationData()}";
		}



		/// <summary>
		/// Thin wrapper over the diagnostic's packet queue. It passes no outgoing packet and,
		/// unlike WaitForRequest, takes no service filter.
		/// </summary>
		public ExchangeType WaitForExchange(uint timeout = 5000, bool timeoutTolerated = true, bool badDecodeTolerated = false, bool bacnetErrorsOK = false, BACnetNode filterNode = null, MessageTypeNet.NETWORK_MESSAGE_TYPE? expectedNetworkMessageType = null) {

			var x = pktQueueToDiagnosticApplication.WaitForExchange(timeout, timeoutTolerated, badDecodeTolerated, bacnetErrorsOK, null, filterNode, expectedNetworkMessageType);

			// Only real requests and responses carry an incoming packet to inspect, so timeout
			// results are excluded first.
			if (!(x is ExchangeTypeTimeout) && (x is ReqType || x is RespType)) //weed out the timeouts
				{ 
				if (x.bacnetInPacket.metaComments != null) {
					//accumulate meta comments, WaitForResponse will pick these up
					this.metaCommentsDiagnostic = x.bacnetInPacket.metaComments;
				}
			}

			return x;
		}

		/// <summary>
		/// Throws ExceptionDiagStopOnError only when the static stopOnError setting is on and the
		/// caller reports a failure. WrappedExecute catches it and marks the diagnostic failed.
		/// </summary>
		public void CheckStopOnError(bool failed) {
			if (stopOnError & failed) {
				throw new ExceptionDiagStopOnError();
			}
		}
		public void CheckShutdownRequested() {
			// The stop flag is cleared before throwing, so the cancellation is consumed once.
			// WrappedExecute maps ExceptionUserCancel to a skipped result.
			if (staticsForBaseLib.stopDiagnosticsAndScans) {
				staticsForBaseLib.stopDiagnosticsAndScans = false;
				throw new ExceptionUserCancel();
			}
		}

		public ReqType WaitForRequest(UInt32 timeout = 5000, bool timeoutTolerated = true, bool badDecodeTolerated = false, bool errorsTolerated = false, BACnetNode filterNode = null,
				APDUConfirmedService.CONFIRMED_SERVICE? expectedConfirmedService = null,
				APDUUnconfirmedService.UNCONFIRMED_SERVICE? expectedUnconfirmedService = null,
				MessageTypeNet.NETWORK_MESSAGE_TYPE? expectedNetworkMessageType = null) {
			// I_AM_ROUTER_TO_NETWORK is rejected outright with a ProgrammingException; every other
			// network message type proceeds after a to-do report.
			if (expectedNetworkMessageType != null) {
				switch ((MessageTypeNet.NETWORK_MESSAGE_TYPE)expectedNetworkMessageType) {
				case MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK:
					throw new ProgrammingException("m2748 - " + expectedNetworkMessageType);
				default:
					break;
				}
				Reports.MessageTodo("m2749 - Flesh this out for " + expectedNetworkMessageType);
			}
			// Overall deadline for the loop. Each WaitForExchange call is given the full timeout
			// again, so the total wait can run past timeout by up to one inner wait.
			Stopwatch total = Stopwatch.StartNew();

			while (total.ElapsedMilliseconds < timeout) {

				ExchangeType x = WaitForExchange(timeout, timeoutTolerated, badDecodeTolerated, errorsTolerated, filterNode);
				// A timeout from the inner wait ends the search at once instead of retrying; it
				// returns a ReqTypeTimeout or throws, depending on timeoutTolerated.
				if (x is ExchangeTypeTimeout) {
					if (timeoutTolerated) {
						return new ReqTypeTimeout();
					}
					throw new TimeoutException();
				}

				// Filters are tried in a fixed order: an expected unconfirmed service wins over an
				// expected network message, and only when neither is given are confirmed and
				// unconfirmed requests considered. Anything that does not match is discarded and
				// the loop waits again.
				if (expectedUnconfirmedService != null) {
					if (x is ReqTypeUnconfirmedRequest) {
						APDUUnconfirmedServiceRequest bapdu = x.GetBACnetAPDU() as APDUUnconfirmedServiceRequest;
						if (bapdu?.unconfirmedServiceChoice == expectedUnconfirmedService)
							return ReqTypeUnconfirmedRequest.Factory(x.bacnetInPacket);
					}
				} else if (expectedNetworkMessageType != null) {
					if (x is ReqTypeNetworkMessage) {
						ReqTypeNetworkMessage ntwk = x as ReqTypeNetworkMessage;
						if (ntwk.bacnetInPacket.networkMessage.function == expectedNetworkMessageType) {
							return ReqTypeNetworkMessage.Factory(x.bacnetInPacket);
						}
					}
				} else {
					// A confirmed request is returned when no confirmed service was requested, or
					// when its service choice matches the requested one.
					if (x is ReqTypeConfirmedRequest) {
						if (expectedConfirmedService != null) {
							if (x.bacnetInPacket.messageAPDU.confirmedServiceChoice != null && x.bacnetInPacket.messageAPDU.confirmedServiceChoice.Value == expectedConfirmedService.Value) {
								return ReqTypeConfirmedRequest.Factory(x.bacnetInPacket);
							}
						} else {
							return ReqTypeConfirmedRequest.Factory(x.bacnetInPacket);
						}
					} else if (x is ReqTypeUnconfirmedRequest) {
						if (expectedUnconfirmedService != null) {
							if (x.bacnetInPacket.messageAPDU.unconfirmedServiceChoice != null) {
								if (x.bacnetInPacket.messageAPDU.unconfirmedServiceChoice.Value == expectedUnconfirmedService.Value) {
									return ReqTypeUnconfirmedRequest.Factory(x.bacnetInPacket);
								}
							}
						}
						// An unconfirmed request is accepted here only when no confirmed service
						// was requested; otherwise it is dropped while waiting for the confirmed
						// one.
						if (expectedConfirmedService == null) {
							return ReqTypeUnconfirmedRequest.Factory(x.bacnetInPacket);
						}
					}
				}
			}
			// Reached when the overall deadline expires with only non-matching traffic. This is
			// reported as a timeout even when timeoutTolerated is false.
			return new ReqTypeTimeout();
		}

		public RespType WaitForResponse(UInt32 timeout = 5000, bool timeoutTolerated = true, bool badDecodeTolerated = false, bool bacnetErrorsOK = false, byte? invokeID = null, MessageTypeNet.NETWORK_MESSAGE_TYPE? expectedNetworkMessageType = null, BACnetNode filterBACnetNode = null) {
			// Delegates to the packet queue with optional invoke ID, network message and node
			// filters. A timeout result is returned as is, without touching meta comments.
			RespType x = pktQueueToDiagnosticApplication.WaitForResponse(timeout, timeoutTolerated, badDecodeTolerated, bacnetErrorsOK, invokeID, null, expectedNetworkMessageType, null, filterBACnetNode);
			if (x is RespTypeTimeout == false) {
				if (x?.bacnetInPacket?.metaComments != null) {
					//accumulate meta comments, WaitForResponse will pick these up
					this.metaCommentsDiagnostic = x.bacnetInPacket.metaComments;
				}
			}

			return x;
		}


		/// <summary>
		/// The parameter order differs from the queue method's: invokeID comes second and
		/// badDecodeTolerated before timeoutsTolerated. Positional callers such as
		/// WaitAndExtractResponse pass (timeout, invokeID) and rely on the remaining defaults, with
		/// timeouts not tolerated and error returns tolerated.
		/// </summary>
		public BACnetInPacket WaitForPacket(UInt32 timeout = 5000, byte? invokeID = null, bool badDecodeTolerated = false, bool timeoutsTolerated = false, bool errorReturnsTolerated = true, APDUUnconfirmedService.UNCONFIRMED_SERVICE? unconfirmedService = null, BACnetDevice filterDevice = null, BACnetNode filterBACnetNode = null) {
			BACnetInPacket p = pktQueueToDiagnosticApplication.WaitForPacket(timeout, timeoutsTolerated, badDecodeTolerated, errorReturnsTolerated, null, invokeID, filterBACnetNode, unconfirmedService);
			// When a packet carries meta comments, they replace metaCommentsDiagnostic, which
			// WrappedExecute evaluates after the run.
			if (p != null) {
				if (p.metaComments != null) {
					metaCommentsDiagnostic = p.metaComments;
				}
			}

			return p;
		}
		/// <summary>
		/// Variant tied to an outgoing packet, with a fixed 5000 ms wait, bad decodes not tolerated
		/// and error returns tolerated. The outgoing packet is handed to the queue together with
		/// the invoke ID.
		/// </summary>
		protected BACnetInPacket WaitForPacket(BACnetOutPacket oPkt, byte? invokeID = null, bool timeoutsTolerated = false) {
			BACnetInPacket p = pktQueueToDiagnosticApplication.WaitForPacket(5000, timeoutsTolerated, false, true, oPkt, invokeID);
			if (p != null) {
				if (p.metaComments != null) {
					metaCommentsDiagnostic = p.metaComments;
				}
			}

			return p;
		}

		/// <summary>
		/// generates the lines in the diagnostic reports
		/// diagnosticNumber looks like this "m987 - meterpipe dump"
		/// </summary>
		/// <param name="diagnosticSource">m</param>
		/// <param name="diagnosticNumber">987</param>
		/// <param name="diagnosticDescription"> - meterpipe dump</param>
		/// <param name="helpStr"></param>
		public void ConfigureDiagnosticLabels(string diagnosticSource, string diagnosticNumber, string diagnosticDescription, string helpStr = null) {
			// Pads the parts into aligned columns, with the source padded to 8 characters and the
			// number to 15: ('BC', '135.1.2', 'Read') becomes 'BC      : 135.1.2         - Read'.
			// This name drives ToString, sorting and thread naming.
			this.diagnosticName = $"{diagnosticSource,-8}: {diagnosticNumber,-15} - {diagnosticDescription}";

			// Without an explicit help string, the help link is built by appending
			// diagnosticNumber to a fixed base address.
			if (helpStr != null) {
				this._helpString = helpStr;
			} else {
				this._helpString = "http://www.diagtool.example/wiki/index.php?title=" + diagnosticNumber;
			}
		}

		/// <summary>
		/// check write enabled in settings to proceed
		/// </summary>
		/// <returns></returns>
		public bool CheckWriteEnabled() {
			// An unset isWriteDiagnostic flag only raises a to-do. The real gate is the global
			// write setting, and when it is disabled the diagnostic is marked skipped.
			if (!this.isWriteDiagnostic) {
				Reports.MessageTodo("m1071 - set write diagnostic flag in constructor");
			}
			if (!staticsForBACnetLibrary.writeEnabled) {
				MarkDiagnosticSkippingTest("Cannot complete this test because 'Enable Write Diagnostics' has not been checked in the 'Settings' dialog");
				return false;
			}
			return true;
		}

		public bool CheckLoopbackEnabled() {
			// Loopback tests are optional, so a disabled setting marks the diagnostic ignored
			// rather than skipped.
			if (!loopbackEnabled) {
				MarkDiagnosticIgnore("Ignoring this test because 'Allow Loopback Tests' has not been checked in the 'Settings' dialog");
				return false;
			}
			return true;
		}
		/// <summary>
		/// returns the value we have recorded.  if we don't have it we read it. see also 
		/// device.EstablishProtocolRevision
		/// </summary>
		/// <returns></returns>
		public uint ConfirmProtocolRevisionRead(bool exceptionIfBelow4 = false) {
			// Delegates entirely to the device, which returns its recorded revision or reads it.
			return device.EstablishProtocolRevision(exceptionIfBelow4);
		}
		/// <summary>
		/// consolidating pattern: establishes / re-establishes this value
		/// fails or panics if the read fails
		/// </summary>
		public bool ConfirmObjectListRead(bool log = false) {
			//assert this is not called inappropriately.  Client should never read objects, but could store them to reduce effort.

			if (device.concreteDevice) //not a panic, to cater for release
				throw new ProgrammingException("m1304 - Concrete devices should never be read..");

			// Concrete devices are refused before this point. The device establishes the
			// Object_List here, and a failed read is logged only when log is true.
			bool goodRead = device.ConfirmObjectListRead();
			if (!goodRead) {
				if (log)
					Log("tpde00616 - Could not read Object List");
			}
			return goodRead;
		}

		/// <summary>
		/// consolidating pattern: establishes / re-establishes this value
		/// </summary>
		public bool ConfirmObjectTypesSupportedRead() {
			return device.ConfirmObjectTypesSupportedRead(false);
		}
		/// <summary>
		/// Unlike ConfirmObjectTypeSupportedWithMessage, an unreadable Object_Types_Supported list
		/// throws ExceptionDiagFail here, and an unsupported type marks the diagnostic ignored only
		/// when log is true.
		/// </summary>
		public bool ConfirmObjectTypesSupported(OBJECT_TYPE ot, bool log = false) {
			Log("Confirming if Object Type [" + ot.ToString() + "] is supported", log);
			if (!device.ConfirmObjectTypesSupportedRead(false))
				throw new ExceptionDiagFail("tpde01474 - Could not read Object Types Supported list from Device");
			bool is_supported = device.propertyObjectTypesSupported.GetObjectType(ot);
			if (is_supported)
				Log("[" + ot.ToString() + "] is supported.", log);
			else {
				Log("[" + ot.ToString() + "] is NOT supported.", log);
				if (log) {
					MarkDiagnosticIgnore($"tpde00472 - Ignoring Object Type [{ot}] because type is not supported");
				}
			}
			return is_supported;
		}

		/// <summary>
		/// confirms Object Type Supported, returns false and 'cleanly' marks diagnostic as ignored, if not 
		/// </summary>
		/// <param name="ot"></param>
		/// <returns></returns>
		public bool ConfirmObjectTypeSupportedWithMessage(OBJECT_TYPE ot) {
			// Does not throw: an unreadable list marks the diagnostic failed and an unsupported
			// type marks it ignored, both returning false so the caller can return at once.
			if (!device.ConfirmObjectTypesSupportedRead(false)) {
				MarkDiagnosticFailed($"tpde00113 - Could not read Object Types supported");
				return false;
			} else {
				if (device.propertyObjectTypesSupported.GetObjectType(ot) == false) {
					MarkDiagnosticIgnore($"tpde00592 - This test requires support for Object Type [{ot.ToString()}], which is not supported. Ignoring test");
					return false;
				}
			}
			return true;
		}
		public bool EnsurePropertyRead(PROPERTY_ID propertyID, bool log = false) {
			if (log) Log("Reading Model Name");
			bool is_read = device.EnsurePropertyRead(propertyID);
			if (log && !is_read) {
				Log("Failed to read Model Name");
			}
			return is_read;
		}

		public bool ConfirmProtocolServicesSupportedRead() {
			return device.ConfirmProtocolServicesSupportedRead(false);
		}
		/// <summary>
		/// Maps the confirmed-service enum to the SERVICES_SUPPORTED bit for the five services
		/// listed. Any other service throws a ProgrammingException rather than guessing a mapping.
		/// </summary>
		public bool ConfirmProtocolServiceSupported(APDUConfirmedService.CONFIRMED_SERVICE svc, bool withMessage = false) {

			switch (svc) {
			case APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY:
				return this.ConfirmProtocolServiceSupported(SERVICES_SUPPORTED.WRITE_PROPERTY, withMessage);
			case APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY_MULTIPLE:
				return this.ConfirmProtocolServiceSupported(SERVICES_SUPPORTED.WRITE_PROPERTY_MULTIPLE, withMessage);
			case APDUConfirmedService.CONFIRMED_SERVICE.REINITIALIZE_DEVICE:
				return this.ConfirmProtocolServiceSupported(SERVICES_SUPPORTED.REINITIALIZE_DEVICE, withMessage);
			case APDUConfirmedService.CONFIRMED_SERVICE.READ_RANGE:
				return this.ConfirmProtocolServiceSupported(SERVICES_SUPPORTED.READ_RANGE, withMessage);
			case APDUConfirmedService.CONFIRMED_SERVICE.SUBSCRIBE_COV:
				return ConfirmProtocolServiceSupported(SERVICES_SUPPORTED.SUBSCRIBE_COV, withMessage);
			default:
				throw new ProgrammingException("m1841 -  Implement a proper crossings table" + svc.ToString());
			}
		}


		/// <summary>
		/// confirms device supports service with optional screen display message
		/// </summary>
		/// <param name="svcToConfirm">service to consider</param>
		/// <param name="withMessage">display a message if not</param>
		/// <param name="reconfirm">requests a force re-read service</param>
		/// <returns></returns>
		public bool ConfirmProtocolServiceSupported(SERVICES_SUPPORTED svcToConfirm, bool withMessage = false, bool reconfirm = false) {
			// The device answers from Protocol_Services_Supported, re-reading it when reconfirm is
			// set. A false result is reported on the tree only when withMessage is set.
			bool ret = device.ConfirmProtocolServiceSupported(svcToConfirm, reconfirm);
			if (withMessage) {
				if (ret == false) {
					MarkDiagnosticIgnore("Device does not support the " + svcToConfirm.ToString() + " so this diagnostic will not be executed.");
				}
			}
			return ret;
		}
		/// <summary>
		/// forces service support check
		/// </summary>
		/// <param name="svcToConfirm"></param>
		/// <param name="withMessage"></param>
		/// <returns></returns>
		public bool ReConfirmProtocolServiceSupported(SERVICES_SUPPORTED svcToConfirm, bool withMessage = false) {
			return ConfirmProtocolServiceSupported(svcToConfirm, withMessage, reconfirm: true);
		}

		public bool RestartDevice() {
			// The service support result only triggers a to-do; the restart itself is always left
			// to the user.
			bool supported = ConfirmProtocolServiceSupported(APDUConfirmedService.CONFIRMED_SERVICE.REINITIALIZE_DEVICE);
			if (supported) {
				Reports.MessageTodo("m1926 - Implement thoughtful restart, bearing in mind passwords, etc.");
			}
			Log("Wait for user to restart IUT");
			Wrapper<ExchangeType> iAmResult = new Wrapper<ExchangeType>(null);
			// Blocks on a modal dialog for up to 120 s while waiting for an I-Am through this
			// diagnostic's packet queue, so the queue must be open, which normally means the call
			// happens during Execute.
			FormDialogWait x = new FormDialogWait(pktQueueToDiagnosticApplication, "Restart the IUT", 120 * 1000, iAmResult, null, null, typeof(ReqTypeIAm));
			DialogResult dr = x.ShowDialog();
			// Cancel marks the diagnostic skipped; any other result that is not OK is treated as a
			// timeout and marks it failed.
			if (dr != DialogResult.OK) {
				if (dr == DialogResult.Cancel) {
					MarkDiagnosticSkippingTest("User canceled test");
				} else {
					MarkDiagnosticFailed("tpde01622 - Timeout - Test fails");
				}
				//restore orig values
				Log("Restoring original NC Recipient_Lists");
				Reports.MessageTodo("m1927 - need to normalize restore across multiple methods, and restore here too.");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reads the Object_Name, does not cache
		/// </summary>
		public BACnetDatatypeCharacterString ConfirmDeviceName() {
			// Forces a read of Object_Name, empties the packet queue, then returns the value now
			// held in the Device object's Object_Name property.
			device.ReadPropertyResp(PROPERTY_ID.OBJECT_NAME, -1, true);
			ClearIncomingPacketQueue();
			return device.bacnetDeviceObject.propObjectName.GetBACnetApplicationData() as BACnetDatatypeCharacterString;
		}

		/// <summary>
		/// to distinguish between diagnostics that can run at any time (the default)
		/// or those that are sometimes not applicable
		/// </summary>
		/// <param name="dev">the BACnet node</param>
		/// <returns>bool indicating whether the diagnostic is to be executed</returns>
		public virtual bool IncludeThisDiagnostic(BACnetNode dev) {
			// The default includes every node; subclasses override this to report that a
			// diagnostic does not apply.
			return true;
		}

		/// <summary>
		/// The default never excludes; subclasses override it when the decision does not depend on
		/// a node.
		/// </summary>
		public virtual bool ExcludeThisDiagnostic() {
			return false;
		}

		//*********************************************************************************************************
		//
		// DIAGNOSTIC ROUTINES BELOW HERE

		//searches a device for an OID that can be used for testing in the exposed OID (AI, BI, OS etc..)
		public BACnetDatatypeObjectIdentifier FindFirstDesiredBACnetObject(OBJECT_TYPE ot) {
			// Resets the shared cursor so that FindNextDesiredBACnetObject continues from the
			// match returned here. The Object_List read comes first, and a failed read returns
			// null.
			lastIndexUsed = 0;
			if (!ConfirmObjectListRead()) {
				return null;
			}
			ClearIncomingPacketQueue();
			// Linear scan in Object_List order; lastIndexUsed ends on the index of the match. For
			// example, searching [Device, AI-1, AI-2] for ANALOG_INPUT stops with lastIndexUsed =
			// 1.
			foreach (BACnetDatatype adt in device.propertyObjectList.values) {
				BACnetDatatypeObjectIdentifier oid = adt as BACnetDatatypeObjectIdentifier;

				//find the first value of interest
				if (oid.objectType == ot)
					return oid;
				lastIndexUsed++;
			}

			return null;
		}

		/// <summary>
		/// Tries the types in list order and returns the first hit, so a type earlier in otList
		/// wins even if a later type appears earlier in the Object_List. The cursor is left where
		/// the last searched type put it.
		/// </summary>
		public BACnetDatatypeObjectIdentifier FindFirstDesiredBACnetObject(List<OBJECT_TYPE> otList) {
			foreach (var ot in otList) {
				var oid = FindFirstDesiredBACnetObject(ot);
				if (oid != null)
					return oid;
			}
			return null;
		}

		///<summary>
		/// the test infrastructure requires this Diagnostic class object to be comparable so that it can be sorted to
		/// run in a certain order.
		///</summary>
		int IComparable.CompareTo(object dd) {
			// Sorting is by diagnosticName using String.Compare, which is culture-sensitive.
			// Comparing against anything that is not a Diagnostic throws ProtocolException.
			Diagnostic diag = dd as Diagnostic;
			if (diag == null)
				throw new ProtocolException();
			return String.Compare(diagnosticName, diag.diagnosticName);
		}

		/// <summary>
		/// Looks at the list of Object IDs and finds one that is typically suitable for testing
		/// with this diagnostic.
		/// </summary>
		public BACnetDatatypeObjectIdentifier FindSuitableObjectIDtoTest(OBJECT_TYPE objectType) {
			//tpde00115 Do not read this here.  Has to be done in the caller, so that the exit
			//path contemplates no target objects to test

			if (!this.ConfirmObjectTypesSupported(objectType))
				throw new DiagnosticNotSupported("tpde00359 - Unsupported Object Type " + objectType.ToString());

			// An unsupported type raises DiagnosticNotSupported just above, which WrappedExecute
			// maps to ignored. A supported type with no instance raises ExceptionDiagSkip, which
			// maps to skipped.
			BACnetDatatypeObjectIdentifier o1 = this.FindFirstDesiredBACnetObject(objectType);
			if (o1 == null)
				throw new ExceptionDiagSkip("tpde00360 - Cannot find a suitable object to test with: " + objectType.ToString());
			return o1;
		}

		/// <summary>
		/// finds a network number not used by any known router, and not handed out before
		/// </summary>
		/// <returns></returns>
		protected UInt16 FindUnusedNetworkNumber() {
			// Gathers every network number in every known router's routing table into the static
			// list, so numbers seen in earlier calls stay reserved even if the routers change.
			foreach (TreeNodeBACnetNode rn in shadowTreeViewDevices.AllTreeNodeRouters()) {
				if (rn.bacnetNode.routingFeatures.routingTableEntries == null) continue;

				foreach (RoutingTableEntry rte in rn.bacnetNode.routingFeatures.routingTableEntries) {
					if (!alreadyUsedList.Contains(rte.networkNumber))
						alreadyUsedList.Add(rte.networkNumber);
				}
			}

			// Counts down from 65534, so 65535 is never handed out and the highest free numbers
			// are used first. The chosen number is recorded, so later calls in the same process
			// get a different one.
			for (UInt16 i = 65534; i > 0; i--) {
				if (!alreadyUsedList.Contains(i)) {
					Log(string.Format("Found unused Network Number [{0}] to use for our test", i));
					alreadyUsedList.Add(i);
					return i;
				}
			}

			throw new ProgrammingException("m1501 - No more unused network numbers available");
		}

		/// <summary>
		/// Static and never cleared in this class, so it grows for the life of the process and is
		/// shared by all diagnostics.
		/// </summary>
		private static List<ushort> alreadyUsedList = new List<ushort>();
		/// <summary>
		/// back into the device property List Of Object Identifiers to find the next object. 
		/// This method assumes that this class has already requested the list of Object Identifiers
		/// and Find is being called to enumerate in order all the items of a certain object type.
		/// returns null if there is no more object of this type
		/// </summary>
		public BACnetDatatypeObjectIdentifier FindNextDesiredBACnetObject(OBJECT_TYPE ot) {
			// Advances the cursor left by FindFirstDesiredBACnetObject or by a previous call. It
			// returns null at the first entry of another type, so it only walks the run of
			// same-type entries directly after the first match: [AI-1, AI-2, BI-1, AI-3] yields
			// AI-1, AI-2, then null.
			lastIndexUsed++;
			if (lastIndexUsed >= device.propertyObjectList.values.Length) //fell off the end of the list
				return null;
			//find the first value of interest

			if ((device.propertyObjectList.values[lastIndexUsed] as BACnetDatatypeObjectIdentifier).objectType != ot)
				return null;
			else
				return device.propertyObjectList.values[lastIndexUsed] as BACnetDatatypeObjectIdentifier;
		}

		/// test if two floats are close enough to be to be equal within supplied resolution
		public static bool FloatAccurate(double a, double b, double resolution) {
			// The tolerance is inclusive and symmetric: 20.0 and 20.05 with resolution 0.1 are
			// equal, while 20.0 and 20.25 are not.
			if (Math.Abs(a - b) > resolution) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// takes the caller's type, translates it into the test name and reference
		/// also unencodes the class name coming from the editor compiler
		/// </summary>
		/// <param name="diag"></param>
		/// <returns></returns>
		public static string GetDiagnosticName(Type diag) {
			// Builds 'source reference description' from a diagnostic type's full name through
			// ClassToString. For example, the BC class in the ClassToString example becomes 'BC
			// 135.1 135.1.9.1.2-A Read Property ', keeping the trailing space.
			string reference;
			string source;
			string friendlyname;
			ClassToString(diag.ToString(), out source, out reference, out friendlyname);
			return source + " " + reference + " " + friendlyname;
		}

		/// <summary>
		/// Recognises a sub-case suffix such as 'A' or 'ZZ'. Strings longer than two are rejected.
		/// The patterns have no anchors, but with the length check a one-character string must be
		/// an uppercase letter and a two-character string two uppercase letters. The empty string
		/// fails.
		/// </summary>
		public static bool is_A_to_ZZ(string s) {
			if (s.Length > 2) return false;
			if (s.Length == 2) {
				System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"[A-Z]{2,2}");
				return r.IsMatch(s);
			} else {
				System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"[A-Z]{1,1}");
				return r.IsMatch(s);
			}
		}

		/// <summary>
		/// Get source descriptions from full class name, and is central to naming in the tree control.
		/// </summary>
		/// <param name="className"></param>
		/// <param name="source"></param>
		/// <param name="reference"></param>
		/// <param name="description"></param>
		public static void ClassToString(string className, out string source, out string reference, out string description) {
			// Reverses the encoding that makes descriptions legal as class names, then splits on
			// underscores. Example: 'Diagnostics.BC_135_1_9_1_2_A_Read_Property' gives source 'BC
			// 135.1', reference '135.1.9.1.2-A' and description 'Read Property '.
			var d = className;
			// reverse back the class names that are translated to comma space and dash
			d = d.Replace("_comma_", ",_");
			d = d.Replace("_dash_", " - ");
			d = d.Replace("_dashnospace_", "-");
			d = d.Replace("_aposs_", "'s ");
			d = d.Replace("_lbr_", "(");
			d = d.Replace("_rbr_", ")");
			d = d.Replace("_apos_", "'");
			// Literal 'ǂ' characters become dashes before triple underscores are turned into 'ǂ',
			// so after the split only encoded underscores survive as 'ǂ', and the last line of the
			// method turns them back into single underscores.
			d = d.Replace('ǂ', '-');
			d = d.Replace("___", "ǂ");
			// The split tokens drive all parsing below; the first token is the namespace-qualified
			// prefix that selects the branch.
			var b = d.Split(new char[] { '_' });
			var list = new List<string>(b);
			source = "BITS";
			reference = "BIT";
			description = "";
			switch (b[0]) {
			case "Diagnostics.BITS":
				// BITS names append the second token to 'BIT', then an optional one- or two-letter
				// suffix. Example: 'Diagnostics.BITS_12_B_Check_Value' gives reference 'BIT12-B'
				// and description 'Check Value '.
				reference += b[1];
				int j = 2;
				if (j < b.Length && is_A_to_ZZ(b[j])) {
					reference += "-" + b[j];
					j++;
				}
				for (int i = j; i < b.Length; i++) {
					description += b[i] + " ";
				}
				break;
			case "Diagnostics.BC": {
					source = "BC 135.1";
					reference = b[1];
					int i = 2;
					// An explicit 'endRef' token ends the reference, which lets non-numeric parts
					// belong to it. Each token before the marker is joined with a dot, and the
					// marker itself is skipped.
					if (list.Contains("endRef")) {
						for (; i < b.Length; i++) {
							if (b[i].Equals("endRef")) {
								i++;
								break;
							}
							reference += "." + b[i];
						}

					} else {
						// Without the marker, the reference takes consecutive integer tokens, then
						// at most one uppercase suffix of up to two letters.
						for (; i < b.Length; i++) {
							if (!int.TryParse(b[i], out int result)) break;
							reference += "." + b[i];
						}
						if (i < b.Length && is_A_to_ZZ(b[i])) {
							reference += "-" + b[i];
							i++;
						}
					}
					for (; i < b.Length; i++) {
						description += b[i] + " ";
					}
					break;
				}
			// These names use the second token as the reference verbatim, with source 'CE'.
			case "Diagnostics.SmartServer":
				source = "CE";
				reference = b[1];
				for (int i = 2; i < b.Length; i++) {
					description += b[i] + " ";
				}
				break;
			default:
				// Any other prefix gives an empty source and reference; the description is the
				// simple class name with underscores turned into spaces.
				source = ""; reference = ""; description = d.Substring(d.LastIndexOf('.') + 1).Replace('_', ' ') + " "; break;
			}
			// translating back the translation of spaces and underscores in the editor 
			description = description.Replace('ǂ', '_');
		}

		/// <summary>
		/// returns the descriptor portion of the class name of this diagnostic
		/// </summary>
		public string GetDiagnosticName() {
			// Returns only the description part for this instance's runtime type, including the
			// trailing space from ClassToString.
			string reference;
			string source;
			string friendlyname;
			Diagnostic.ClassToString(this.GetType().ToString(), out source, out reference, out friendlyname);
			return friendlyname;
		}

		/// <summary>
		/// Finds a usable object of the type specified in the DOO, depending on filters.
		/// Returns the first such object found from the object list, or null if none.
		/// </summary>
		public BACnetDatatypeObjectIdentifier FindCandidateObject(DesiredOverwriteableObject doo) {
			// Walks the Object_List for the requested type. Each candidate costs one READ_PROPERTY
			// of Status_Flags, plus a Relinquish_Default read when NotCommandable is requested, so
			// the cost grows with the number of objects of that type.
			if (!ConfirmObjectListRead())
				return null;

			ClearIncomingPacketQueue();

			foreach (BACnetDatatype adt in device.propertyObjectList.values) {
				BACnetDatatypeObjectIdentifier oid = adt as BACnetDatatypeObjectIdentifier;

				if (oid.objectType == doo.type) {
					//we have the right object type, now check filters

					//out of service flag
					RespType resp = ReadBACnetProperty(oid, PROPERTY_ID.STATUS_FLAGS);
					// Objects whose Status_Flags cannot be read are passed over rather than
					// failing the diagnostic.
					if (resp is RespTypeError)
						continue;
					BACnetPropertyStatusFlags oflags = resp.GetBACnetProperty() as BACnetPropertyStatusFlags;

					// Each option flag is tested with a bitwise mask, so several filters can be
					// combined in one request.
					if ((doo.options & DesiredOverwriteableObject.OptionFlags.NotOutOfService) == DesiredOverwriteableObject.OptionFlags.NotOutOfService) {
						if (oflags.Value.outOfService)
							continue; //reject
					}

					//overridden flag
					if ((doo.options & DesiredOverwriteableObject.OptionFlags.NotOverridden) == DesiredOverwriteableObject.OptionFlags.NotOverridden) {
						if (oflags.Value.overridden)
							continue; //reject
					}

					//commandable flag
					if ((doo.options & DesiredOverwriteableObject.OptionFlags.NotCommandable) == DesiredOverwriteableObject.OptionFlags.NotCommandable) {
						resp = ReadBACnetProperty(oid, PROPERTY_ID.RELINQUISH_DEFAULT);
						// Any reply to Relinquish_Default that is not an error is taken as proof
						// that the object is commandable, which rejects it.
						if (!(resp is RespTypeError))
							continue; //success reading relinquish default, so it's commandable - reject

					}

					//passed all filters, return it
					return oid;
				}

			}

			return null;
		}

		/// <summary>
		/// Returns the configured diagnosticName, used for sorting, log banners and thread names.
		/// </summary>
		public override string ToString() {
			return diagnosticName;
		}

		/// <summary>
		/// Runs the diagnostic repeatCount times, stopping early on shutdown or a stop request.
		/// Each pass runs WrappedExecute on a fresh thread that is marked as a background thread,
		/// so it does not keep the process alive.
		/// </summary>
		public void RunDiagnostic() {
			lastRunDiagnostic = this;
			for (int i = 0; i < repeatCount && !staticsForBACnetLibrary.shutDownInitiated && !staticsForBaseLib.stopDiagnosticsAndScans; i++) {
				staticsForBACnetLibrary.diagnosticRunning = true;
				Reports.recentCheckpoint = ToString();
				MarkDiagnosticBusy();
				GUIhelp.ctSetControlText(labelLastTest, "This Test: " + ToString());
				Thread executeThread = new Thread(new ThreadStart(WrappedExecute));
				executeThread.IsBackground = true;
				executeThread.Name = ToString();
				Stopwatch runtime = Stopwatch.StartNew();
				executeThread.Start();
				// Join makes each pass synchronous for the caller, even though the work happens on
				// another thread.
				executeThread.Join();
				staticsForBACnetLibrary.diagnosticRunning = false;
				GUIhelp.ctSetControlText(labelLastTest, "Last Test: " + ToString() + ",   Duration:" + runtime.Elapsed.ToString());
			}
		}

		/// <summary>
		/// Finds a sibling diagnostic of the given type under the same parent tree node and runs it
		/// in full; the log step pushed on entry is popped before that run. Throws a
		/// ProgrammingException when no sibling matches.
		/// </summary>
		public diagNotification RunDiagnostic(Type diagToCheck) {
			LogStepInPush();
			TreeNode pt = displayTreeNode.Parent;
			foreach (myTreeNode mtn in pt.Nodes) {
				TreeNodeDiagnostic tnd = mtn as TreeNodeDiagnostic;
				if (tnd.diagnostic.GetType() == diagToCheck) {
					LogStepPop();
					tnd.diagnostic.RunDiagnostic();
					return tnd.diagnostic.diagNotificationLevel;
				}
			}
			throw new ProgrammingException("m1460");
		}



		/// User display name, which also acts as the test class name
		///<summary>
		///see also <see cref="repeatCount"/> 
		///</summary>
		public String diagnosticName = "tpde00003 - Diagnostic name not specified";

		///<summary>
		///<c>excludedVendorList</c> is used to exclude vendorIDs from the Diagnostic.
		///This applies to diagnostics that do not adhere perfectly to the protocol.
		///</summary>
		public List<VendorID> excludedVendorList = new List<VendorID>();

		public List<String> includedUserList = new List<String>();

		/// <summary>
		/// the help link for this diagnostic
		/// </summary>
		public String _helpString = "http://www.diagtool.example/wiki";

		public virtual void RunDiagnosticHelp() {
			try {
				Reports.MessageTodo("m1842 - Restore the damn wiki");
				MessageBox.Show("The FenlaRa Wiki is temporarily unavailable. Please report this to info@diagtool.example");
			} catch {
				Reports.MessageTodoBecauseSomeoneInTheFieldGotHere("m0765");
			}
		}

		public static void Sleep(int ms) {
			try {
				int timeRem = ms;
				while ((timeRem > 0) && (!staticsForBaseLib.stopDiagnosticsAndScans)) {
					int singleSleep = Math.Min(100, timeRem);
					timeRem = timeRem - singleSleep;
					Thread.Sleep(singleSleep);
				}
			} catch {
			}
		}

		public BACnetInPacket WaitForPacket(UInt32 timeout, MessageTypeNet.NETWORK_MESSAGE_TYPE netMessage) {
			long startStamp = BaseLib.GetMillisecondTime();

			while (!BaseLib.CheckForMillisecondTimeout(startStamp, timeout)) {
				BACnetInPacket pkt = WaitForPacket(timeout);
				if (pkt.networkMessage != null) {
					if (pkt.networkMessage.function == netMessage) {
						return pkt;
					}
				}
			}
			throw new TimeoutException();
		}

		/// <summary>
		/// Read-only counterpart: returns the sibling's current level without running it, or null
		/// when no sibling of that type exists.
		/// </summary>
		public diagNotification GetDiagnotificationLevel(Type diagToCheck) {
			TreeNode pt = displayTreeNode.Parent;
			foreach (myTreeNode mtn in pt.Nodes) {
				TreeNodeDiagnostic tnd = mtn as TreeNodeDiagnostic;
				if (tnd.diagnostic.GetType() == diagToCheck) {
					return tnd.diagnostic.diagNotificationLevel;
				}
			}
			return null;
		}


		public delegate void AddMyDiagnosticDelegate(object parentnode, object newnode);
		/// <summary>
		/// Runs on the UI thread through Invoke from CheckDependency; both arguments must be
		/// TreeNodes.
		/// </summary>
		private void AddMyDiagnostic(object parentnode, object newnode) {
			TreeNode tnnew = newnode as TreeNode;
			TreeNode tnparent = parentnode as TreeNode;
			tnparent.Nodes.Add(tnnew);
		}


		/// <summary>
		/// used for lazy, probably erroneous or in-edit dependency checking, so if this runs down to the dependent
		/// diagnostic, simply run that one
		/// </summary>
		/// <param name="diagToCheck"></param>
		/// <returns></returns>
		public diagNotification CheckDependency(Type diagToCheck) {
			// Gets the result of another diagnostic that this one relies on. A sibling that is not
			// tested, skipped or ignored is run again first; any other level is reused as is.
			LogStepInPush();

			Log($"Checking Dependency [ {GetDiagnosticName(diagToCheck)} ]");
			TreeNode pt = displayTreeNode.Parent;
			foreach (myTreeNode mtn in pt.Nodes) {
				TreeNodeDiagnostic tnd = mtn as TreeNodeDiagnostic;
				if (tnd.diagnostic.GetType() == diagToCheck) {
					if (tnd.diagnostic.diagNotificationLevel is diagNotificationNotTested ||
						tnd.diagnostic.diagNotificationLevel is diagNotificationSkipping ||
						tnd.diagnostic.diagNotificationLevel is diagNotificationIgnore
						) { 
						tnd.diagnostic.RunDiagnostic();
						LogStepPop();
						return tnd.diagnostic.diagNotificationLevel;
					} else {
						LogStepPop();
						return tnd.diagnostic.diagNotificationLevel;
					}
				}
			}

			//if we didn't find it, we need to dynamically create it
			TreeNodeBACnetNode rtn = new TreeNodeBACnetNode(this.bacnetNode);
			// No sibling exists, so the dependency is created through its tree-node constructor
			// against this node. The type needs a public constructor taking one argument
			// compatible with a TreeNodeBACnetNode, or Activator throws.
			Diagnostic d2 = (Diagnostic)Activator.CreateInstance(diagToCheck, new Object[] { rtn });

			TreeNodeDiagnostic ntn = new TreeNodeDiagnostic(d2.ToString());
			ntn.ImageKey = ntn.SelectedImageKey = "questionRed.ico";
			ntn.diagnostic = d2;
			d2.displayTreeNode = ntn;
			d2.deviceTreeNode = this.deviceTreeNode;
			// Tree nodes must be added on the UI thread, hence the Invoke on the parent's
			// TreeView.
			pt.TreeView.Invoke(new AddMyDiagnosticDelegate(AddMyDiagnostic), pt, ntn);

			// The created diagnostic gets its own packet queue for Execute, because ExecuteGo,
			// which normally creates one, is bypassed. The queue is disposed right afterwards.
			d2.pktQueueToDiagnosticApplication = new PacketQueue(this.bacnetNode.bacnetManager, "m1630 " + ToString(), null, this.bacnetNode, null, false);
			d2.Execute(); //don't call RunDiagnostic to avoid recursion and also to avoid the extra log then statements
			d2.pktQueueToDiagnosticApplication.Dispose();
			LogStepPop();
			return d2.diagNotificationLevel;
		}

		/// <summary>
		/// checks if a given test has failed, and, if so, write a message and not execute this test
		/// </summary>
		/// <param name="errorMsgIfFails"></param>
		/// <param name="diagType"></param>
		/// <returns></returns>
		public bool DependencyCheckFails(string errorMsgIfFails, Type diagType, Type minLev = null) {
			// Returns true, after marking this diagnostic with the dependency's own notification,
			// when the dependency did not succeed. Returns false when it succeeded, or when minLev
			// is given and the dependency's level compares at or below a new instance of minLev.
			diagNotification dn = this.CheckDependency(diagType);
			if (!(dn is diagNotificationSuccess)) {
				if (minLev != null) {
					// minLev must be a diagNotification type with a parameterless constructor; the
					// instance is created here only for the comparison.
					diagNotification minLevObj = (diagNotification)Activator.CreateInstance(minLev);
					if (dn <= minLevObj) {
						return false;
					}
				}

				string depName = GetDiagnosticName(diagType);

				// Reuses the dependency's notification object, so this diagnostic ends at the same
				// level (fail, skip or ignore), followed by an explanation line.
				MarkDiagnostic(dn, $"{errorMsgIfFails} - This diagnostic not executed because it is dependent on [{depName}]");
				if (dn is diagNotificationIgnore) {
					MarkDiagnostic(dn, "Which has been ignored. Please resolve reasons for the dependency being ignored and try again.");
				} else if (dn is diagNotificationSkipping) {
					MarkDiagnostic(dn, "Which has been skipped. Please resolve reasons for the dependency being skipped and try again.");
				} else {
					MarkDiagnostic(dn, "Which failed. Please resolve reasons for the failure and try again.");
				}

				return true;
			}
			return false;
		}

		/// <summary>
		/// checks that the Error Code is legal for the Error Class
		/// </summary>
		public static bool CheckErrorClassErrorCodeConsistency(ERROR_CLASS errorClass, ERROR_CODE errorCode, bool throwIfError = true) {
			// Table of permitted Error Class/Error Code pairs, rebuilt on every call. A code may
			// appear under several classes; CHARACTER_SET_NOT_SUPPORTED, for example, is listed
			// under PROPERTY, SECURITY and SERVICES.
			List<BACnetError> legalCombinations = new List<BACnetError> {
				new BACnetError(ERROR_CLASS.ERROR_CLASS_DEVICE, ERROR_CODE.ERROR_CODE_DEVICE_BUSY),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_DEVICE, ERROR_CODE.ERROR_CODE_CONFIGURATION_IN_PROGRESS),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_DEVICE, ERROR_CODE.ERROR_CODE_OPERATIONAL_PROBLEM),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_DEVICE, ERROR_CODE.ERROR_CODE_OTHER),

				new BACnetError(ERROR_CLASS.ERROR_CLASS_OBJECT, ERROR_CODE.ERROR_CODE_DYNAMIC_CREATION_NOT_SUPPORTED),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_OBJECT, ERROR_CODE.ERROR_CODE_NO_OBJECTS_OF_SPECIFIED_TYPE),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_OBJECT, ERROR_CODE.ERROR_CODE_OBJECT_DELETION_NOT_PERMITTED),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_OBJECT, ERROR_CODE.ERROR_CODE_OBJECT_IDENTIFIER_ALREADY_EXISTS),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_OBJECT, ERROR_CODE.ERROR_CODE_READ_ACCESS_DENIED),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_OBJECT, ERROR_CODE.ERROR_CODE_UNKNOWN_OBJECT),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_OBJECT, ERROR_CODE.ERROR_CODE_UNSUPPORTED_OBJECT_TYPE),

				new BACnetError(ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_VALUE_OUT_OF_RANGE),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_WRITE_ACCESS_DENIED),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_CHARACTER_SET_NOT_SUPPORTED),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_DATATYPE_NOT_SUPPORTED),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_INCONSISTENT_SELECTION_CRITERION),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_INVALID_ARRAY_INDEX),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_INVALID_DATA_TYPE),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_NOT_COV_PROPERTY),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_PROPERTY_IS_NOT_AN_ARRAY),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_READ_ACCESS_DENIED),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_UNKNOWN_PROPERTY),

				new BACnetError(ERROR_CLASS.ERROR_CLASS_RESOURCES, ERROR_CODE.ERROR_CODE_NO_SPACE_FOR_OBJECT),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_RESOURCES, ERROR_CODE.ERROR_CODE_NO_SPACE_TO_ADD_LIST_ELEMENT),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_RESOURCES, ERROR_CODE.ERROR_CODE_NO_SPACE_TO_WRITE_PROPERTY),

				new BACnetError(ERROR_CLASS.ERROR_CLASS_SECURITY, ERROR_CODE.ERROR_CODE_AUTHENTICATION_FAILED),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SECURITY, ERROR_CODE.ERROR_CODE_CHARACTER_SET_NOT_SUPPORTED),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SECURITY, ERROR_CODE.ERROR_CODE_INCOMPATIBLE_SECURITY_LEVELS),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SECURITY, ERROR_CODE.ERROR_CODE_INVALID_OPERATOR_NAME),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SECURITY, ERROR_CODE.ERROR_CODE_KEY_GENERATION_ERROR),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SECURITY, ERROR_CODE.ERROR_CODE_PASSWORD_FAILURE),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SECURITY, ERROR_CODE.ERROR_CODE_SECURITY_NOT_SUPPORTED),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SECURITY, ERROR_CODE.ERROR_CODE_TIMEOUT),

				new BACnetError(ERROR_CLASS.ERROR_CLASS_SERVICES, ERROR_CODE.ERROR_CODE_CHARACTER_SET_NOT_SUPPORTED),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SERVICES, ERROR_CODE.ERROR_CODE_COV_SUBSCRIPTION_FAILED),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SERVICES, ERROR_CODE.ERROR_CODE_DUPLICATE_NAME),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SERVICES, ERROR_CODE.ERROR_CODE_DUPLICATE_OBJECT_ID),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SERVICES, ERROR_CODE.ERROR_CODE_FILE_ACCESS_DENIED),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SERVICES, ERROR_CODE.ERROR_CODE_INCONSISTENT_PARAMETERS),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SERVICES, ERROR_CODE.ERROR_CODE_INVALID_CONFIGURATION_DATA),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SERVICES, ERROR_CODE.ERROR_CODE_INVALID_FILE_ACCESS_METHOD),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SERVICES, ERROR_CODE.ERROR_CODE_INVALID_TIME_STAMP),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SERVICES, ERROR_CODE.ERROR_CODE_MISSING_REQUIRED_PARAMETER),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SERVICES, ERROR_CODE.ERROR_CODE_OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SERVICES, ERROR_CODE.ERROR_CODE_PROPERTY_IS_NOT_A_LIST),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_SERVICES, ERROR_CODE.ERROR_CODE_PROPERTY_IS_NOT_AN_ARRAY),

				new BACnetError(ERROR_CLASS.ERROR_CLASS_VT, ERROR_CODE.ERROR_CODE_UNKNOWN_VT_CLASS),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_VT, ERROR_CODE.ERROR_CODE_UNKNOWN_VT_SESSION),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_VT, ERROR_CODE.ERROR_CODE_NO_VT_SESSIONS_AVAILABLE),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_VT, ERROR_CODE.ERROR_CODE_VT_SESSION_ALREADY_CLOSED),
				new BACnetError(ERROR_CLASS.ERROR_CLASS_VT, ERROR_CODE.ERROR_CODE_VT_SESSION_TERMINATION_FAILURE),
			};

			BACnetError ecTest = new BACnetError(errorClass, errorCode);
			// Any pair not in the table is illegal. With throwIfError it raises ExceptionDiagFail,
			// which WrappedExecute reports as a failure; otherwise it returns false.
			if (legalCombinations.Find(x => x.errorClass == ecTest.errorClass && x.errorCode == ecTest.errorCode) == null) {
				if (throwIfError) {
					throw new ExceptionDiagFail(string.Format("m0718 - Illegal Combination: Error Code [{0}] for Error Class [{1}]", errorCode, errorClass));
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Waits 5000 ms for the reply to origPkt, with timeouts and bad decodes not tolerated.
		/// </summary>
		public BACnetInPacket WaitForPacketErrorsNotTolerated(BACnetOutPacket origPkt, byte? invokeID = null) {
			return pktQueueToDiagnosticApplication.WaitForPacket(5000, false, false, true, origPkt, invokeID);
		}

		[Obsolete("Use the ReadProperty Method of the BACnetObject itself")]
		public void ReadProperty(BACnetObject bObj, PROPERTY_ID pid) {
			bObj.ReadPropertyResp(pid, -1, false, false, 3, 5000, null);
		}

		public BACnetInPacket ReadProperty(BACnetPropertyObjectIdentifier pboi, PROPERTY_ID pid, int index = -1, bool timeoutsTolerated = false, uint retries = 3) {
			return ReadProperty(pboi.objectID, pid, index, timeoutsTolerated, retries);
		}

		/// <summary>
		/// Sends a READ_PROPERTY and retries when no reply comes: attempts = retries + 1, so the
		/// default of 3 gives four sends. With retries 0 a single attempt is made, and
		/// uint.MaxValue wraps retries + 1 to 0, which Math.Max lifts back to one attempt.
		/// </summary>
		public BACnetInPacket ReadProperty(BACnetDatatypeObjectIdentifier oid, PROPERTY_ID pid, int index = -1, bool timeoutsTolerated = false, uint retries = 3) {
			bool retriesTolerated = false;
			if (retries != 0) retriesTolerated = true;
			int attempts = (int)Math.Max(1u, retries + 1u);
			while (attempts-- > 0) {
				BACnetOutPacket opkt = new BACnetOutPacket(device, oid, pid, index);
				opkt.SetIndex(index);
				byte invokeID = opkt.EncodeAndSendConfirmedServicePacket();
				// The queue tolerates timeouts only when retries are allowed, and then a null
				// reply makes the loop send a fresh request. With retries 0 the queue is told not
				// to tolerate a timeout.
				BACnetInPacket ipkt = WaitForPacket(opkt, invokeID, retriesTolerated);
				if (ipkt == null) {
					if (!retriesTolerated) return null;
				} else {
					return ipkt;
				}
			}
			return null;
		}

		/// <summary>
		/// The same read with three retries. A null after all attempts becomes a RespTypeTimeout,
		/// and any reply is classified by ResponseAllocator.
		/// </summary>
		public RespType ReadPropertyResp(BACnetPropertyObjectIdentifier pboi, PROPERTY_ID pid, int index = -1, bool timeoutsTolerated = false) {
			BACnetInPacket ipkt = ReadProperty(pboi.objectID, pid, index, timeoutsTolerated, 3);
			if (ipkt == null) return new RespTypeTimeout();
			return ipkt.ResponseAllocator();
		}

		public RespType ReadPropertyResp(BACnetDatatypeObjectIdentifier oid, PROPERTY_ID pid, int index = -1, bool timeoutsTolerated = false) {
			BACnetInPacket ipkt = ReadProperty(oid, pid, index, timeoutsTolerated, 3);
			if (ipkt == null) return new RespTypeTimeout();
			return ipkt.ResponseAllocator();
		}

		public BACnetDatatype ReadBACnetApplicationData_dep(BACnetDatatypeObjectIdentifier oid, PROPERTY_ID pid) {
			BACnetOutPacket opkt = new BACnetOutPacket(device, oid, pid, -1);
			byte invokeID = opkt.EncodeAndSendConfirmedServicePacket();
			BACnetInPacket ipkt = WaitForPacketErrorsNotTolerated(opkt, invokeID);
			return (ipkt.messageAPDU as APDUConfirmedServiceComplexAck).GetBacnetProperty().GetBACnetApplicationData();
		}

		/// <summary>
		/// Unlike ReadBACnetProperty, anything other than a RespTypeRead, including a timeout or an
		/// error PDU, is raised as an EncoderFallbackException; WrappedExecute's general handler
		/// then marks the diagnostic failed.
		/// </summary>
		public RespTypeRead ReadBACnetPropertyWithoutFail(BACnetPropertyObjectIdentifier bObj, PROPERTY_ID pid) {
			BACnetOutPacket opkt = new BACnetOutPacket(device);
			opkt.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
			opkt.SetObjectID(bObj);
			opkt.SetPropertyID(pid);
			byte invokeID = opkt.EncodeAndSendConfirmedServicePacket();
			RespType resp = WaitAndExtractResponse(invokeID);
			RespTypeRead readResp = resp as RespTypeRead;
			if (readResp != null) {
				return readResp;
			}
			throw new EncoderFallbackException("tpde00362 - Did not receive a valid response to a read");
		}

		public RespTypeRead ReadBACnetPropertyIndexedWithoutFail(BACnetPropertyObjectIdentifier bObj, PROPERTY_ID pid, int index) {
			BACnetOutPacket opkt = new BACnetOutPacket(device);
			opkt.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
			opkt.SetObjectID(bObj);
			opkt.SetPropertyID(pid);
			opkt.SetIndex(index);
			byte invokeID = opkt.EncodeAndSendConfirmedServicePacket();
			RespType resp = WaitAndExtractResponse(invokeID);
			RespTypeRead readResp = resp as RespTypeRead;
			if (readResp != null) {
				return readResp;
			}
			throw new EncoderFallbackException("tpde00363 - Did not receive a valid response to a read");
		}

		/// <summary>
		/// Sends GetEventInformation to the given device, which can differ from this diagnostic's
		/// own device, and waits 5000 ms for the reply. An error PDU or an unexpected APDU marks
		/// the diagnostic failed and returns null.
		/// </summary>
		public APDUComplexAckGetEventInformation ReadEvents(BACnetDevice device) {
			BACnetOutPacket opkt = new BACnetOutPacket(device);
			APDUconfirmedServiceGetEventInformation getEventInformation = new APDUconfirmedServiceGetEventInformation(opkt);
			byte invokeID = opkt.EncodeAndSendConfirmedServicePacket();
			RespType resp = pktQueueToDiagnosticApplication.WaitForResponse(5000, false, false, false, invokeID, null, null, null, null);
			if (resp is RespTypeErrorPDU) {
				MarkDiagnosticFailed("tpde01178 - Bad Response: " + resp?.ToString());
				return null;
			}
			APDUComplexAckGetEventInformation eventInfo = resp.bacnetInPacket.bacnetMessage as APDUComplexAckGetEventInformation;
			if (eventInfo == null) {
				MarkDiagnosticFailed("tpde01623 - Returned APDU was not a ComplexAckGetEventInformation. Received:" + resp?.ToString());
				return null;
			}
			return eventInfo;
		}

		/// <summary>
		/// Plain READ_PROPERTY without an array index. Timeouts come back as RespTypeTimeout
		/// through WaitAndExtractResponse instead of throwing.
		/// </summary>
		public RespType ReadBACnetProperty(BACnetDatatypeObjectIdentifier bObj, PROPERTY_ID pid) {
			BACnetOutPacket opkt = new BACnetOutPacket(device);
			opkt.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
			opkt.SetObjectID(bObj);
			opkt.SetPropertyID(pid);
			byte invokeID = opkt.EncodeAndSendConfirmedServicePacket();
			return WaitAndExtractResponse(invokeID);
		}

		public RespType ReadBACnetProperty(BACnetDatatypeObjectIdentifier bObj, PROPERTY_ID pid, int index) {
			return ReadPropertyFlexible(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY, bObj, pid, index);
		}

		public RespType ReadBACnetPropertyMultiple(BACnetDatatypeObjectIdentifier bObj, PROPERTY_ID pid, int index) {
			return ReadPropertyFlexible(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY_MULTIPLE, bObj, pid, index);
		}

		/// <summary>
		/// Shared body for indexed READ_PROPERTY and READ_PROPERTY_MULTIPLE. Only the service
		/// choice differs; the packet encoder builds the service-specific body.
		/// </summary>
		private RespType ReadPropertyFlexible(APDUConfirmedService.CONFIRMED_SERVICE svc, BACnetDatatypeObjectIdentifier bObj, PROPERTY_ID pid, int index) {
			BACnetOutPacket opkt = new BACnetOutPacket(device);
			opkt.SetApplicationMessageFunction(svc);
			opkt.SetObjectID(bObj);
			opkt.SetPropertyID(pid);
			opkt.SetIndex(index);
			byte invokeID = opkt.EncodeAndSendConfirmedServicePacket();
			return WaitAndExtractResponse(invokeID);
		}

		/// <summary>
		/// Waits 5000 ms for the reply with the given invoke ID. A TimeoutException from the wait
		/// becomes a RespTypeTimeout, and any packet is classified by ResponseAllocator.
		/// </summary>
		private RespType WaitAndExtractResponse(byte? invokeID = null) {
			BACnetInPacket ipkt;
			try {
				ipkt = WaitForPacket(5000, invokeID);
			} catch (TimeoutException) {
				return new RespTypeTimeout();
			}
			return ipkt.ResponseAllocator();
		}

		/// <summary>
		/// Tolerates bad decodes and error returns but not timeouts, so a malformed reply is still
		/// returned to the caller.
		/// </summary>
		protected BACnetInPacket ReadPropertyAttempt(BACnetDatatypeObjectIdentifier oid, PROPERTY_ID pid) {
			BACnetOutPacket opkt = new BACnetOutPacket(device, oid, pid, -1);
			byte invokeID = opkt.EncodeAndSendConfirmedServicePacket();
			return pktQueueToDiagnosticApplication.WaitForPacket(5000, false, true, true, null, invokeID);
		}

		protected BACnetProperty ReadBACnetPropertyAttempt(BACnetDatatypeObjectIdentifier oid, PROPERTY_ID pid) {
			BACnetInPacket ipkt = ReadPropertyAttempt(oid, pid);
			return ipkt.bacnetProperty;
		}

		/// <summary>
		/// Reads an indexed property and stores the returned property back onto the object, so
		/// later uses of that object see the new value.
		/// </summary>
		protected BACnetInPacket ReadProperty(BACnetObject bObj, PROPERTY_ID pid, int index) {
			BACnetOutPacket opkt = new BACnetOutPacket(device, bObj.propObjectID, pid, index);
			byte invokeID = opkt.EncodeAndSendConfirmedServicePacket();
			BACnetInPacket ipkt = WaitForPacketErrorsNotTolerated(opkt, invokeID);
			bObj.StoreProperty(pid, ipkt.bacnetProperty);
			return ipkt;
		}

		/// <summary>
		/// Refuses to run when writes are disabled. The same packet object is encoded and sent
		/// again on each attempt, with retries + 1 attempts as in ReadProperty.
		/// </summary>
		public BACnetInPacket WritePresentValue(BACnetPropertyObjectIdentifier oid, BACnetDatatype val, int? priority = null, uint retries = 3) {
			if (!staticsForBACnetLibrary.writeEnabled) throw new ProgrammingException("m1981 - Attempting to write when writes are disabled");
			bool retriesTolerated = false;
			if (retries != 0) retriesTolerated = true;
			BACnetOutPacket opkt = new BACnetOutPacket(device);
			opkt.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY);
			opkt.SetObjectID(oid);
			opkt.SetPropertyID(PROPERTY_ID.PRESENT_VALUE);
			// A null priority compares false under lifted comparison, so no priority is set, just
			// as for zero or negative values.
			if (priority > 0) opkt.SetPriority(priority);
			opkt.SetBACnetPropertyToWrite(val);
			int attempts = (int)Math.Max(1u, retries + 1u);
			while (attempts-- > 0) {
				byte invokeID = opkt.EncodeAndSendConfirmedServicePacket();
				BACnetInPacket ipkt = WaitForPacket(opkt, invokeID, retriesTolerated);
				if (ipkt != null) return ipkt;
				if (!retriesTolerated) return null;
			}
			return null;
		}

		public RespType WriteBACnetPropertyResp(BACnetObject bo, PROPERTY_ID pid, BACnetDatatype adt, int index = -1) {
			return WriteBACnetPropertyResp(bo.propObjectID.objectID, pid, adt, index);
		}

		public RespType WriteBACnetPropertyResp(BACnetObject bo, PROPERTY_ID pid, BACnetProperty prop, int index = -1) {
			return WriteBACnetPropertyResp(bo.propObjectID.objectID, pid, prop, index);
		}

		public RespType WriteBACnetPropertyResp(BACnetPropertyObjectIdentifier pboi, PROPERTY_ID pid, BACnetDatatype adt, int index = -1) {
			return WriteBACnetPropertyRespHelper(APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY, pboi.objectID, pid, adt, index);
		}

		public RespType WriteBACnetPropertyResp(BACnetDatatypeObjectIdentifier bObj, PROPERTY_ID pid, BACnetProperty prop, int index = -1) {
			return WriteBACnetPropertyRespHelper(APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY, bObj, pid, prop, index);
		}

		public RespType WriteBACnetPropertyResp(BACnetDatatypeObjectIdentifier bObj, PROPERTY_ID pid, BACnetDatatype adt, int index = -1) {
			return WriteBACnetPropertyRespHelper(APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY, bObj, pid, adt, index);
		}

		public RespType WriteBACnetPropertyMultipleResp(BACnetDatatypeObjectIdentifier pboi, BACnetProperty property, int index = -1) {
			return WriteBACnetPropertyMultipleRespHelper(pboi, property.propertyID.Value, property.GetBACnetApplicationData(), index);
		}

		public RespType WriteBACnetPropertyMultipleResp(BACnetDatatypeObjectIdentifier pboi, PROPERTY_ID pid, BACnetDatatype adt, int index = -1) {
			return WriteBACnetPropertyMultipleRespHelper(pboi, pid, adt, index);
		}

		/// <summary>
		/// Write helper for a property value. It throws a ProgrammingException when writes are
		/// disabled, and turns a TimeoutException from the wait into a RespTypeTimeout, so callers
		/// inspect the result instead of catching.
		/// </summary>
		private RespType WriteBACnetPropertyRespHelper(APDUConfirmedService.CONFIRMED_SERVICE svc, BACnetDatatypeObjectIdentifier bObj, PROPERTY_ID pid, BACnetProperty adt, int index) {
			if (!staticsForBACnetLibrary.writeEnabled) throw new ProgrammingException("m1982 - Attempting to write when writes are disabled");
			BACnetOutPacket opkt = new BACnetOutPacket(device);
			opkt.SetApplicationMessageFunction(svc);
			opkt.SetObjectID(bObj);
			opkt.SetPropertyID(pid);
			opkt.SetIndex(index);
			opkt.SetBACnetPropertyToWrite(adt);
			byte invokeID = opkt.EncodeAndSendConfirmedServicePacket();
			BACnetInPacket ipkt;
			try {
				ipkt = WaitForPacket(5000, invokeID);
			} catch (TimeoutException) {
				return new RespTypeTimeout();
			}
			return ipkt.ResponseAllocator();
		}

		/// <summary>
		/// Datatype overload of the helper above; only the value passed to SetBACnetPropertyToWrite
		/// differs.
		/// </summary>
		private RespType WriteBACnetPropertyRespHelper(APDUConfirmedService.CONFIRMED_SERVICE svc, BACnetDatatypeObjectIdentifier bObj, PROPERTY_ID pid, BACnetDatatype adt, int index) {
			if (!staticsForBACnetLibrary.writeEnabled) throw new ProgrammingException("m1983 - Attempting to write when writes are disabled");
			BACnetOutPacket opkt = new BACnetOutPacket(device);
			opkt.SetApplicationMessageFunction(svc);
			opkt.SetObjectID(bObj);
			opkt.SetPropertyID(pid);
			opkt.SetIndex(index);
			opkt.SetBACnetPropertyToWrite(adt);
			byte invokeID = opkt.EncodeAndSendConfirmedServicePacket();
			BACnetInPacket ipkt;
			try {
				ipkt = WaitForPacket(5000, invokeID);
			} catch (TimeoutException) {
				return new RespTypeTimeout();
			}
			return ipkt.ResponseAllocator();
		}

		private RespType WriteBACnetPropertyMultipleRespHelper(BACnetDatatypeObjectIdentifier bObj, PROPERTY_ID pid, BACnetDatatype adt, int index) {
			if (!staticsForBACnetLibrary.writeEnabled) throw new ProgrammingException("m1984 - Attempting to write when writes are disabled");
			BACnetOutPacket opkt = new BACnetOutPacket(device);
			opkt.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY_MULTIPLE);
			Reports.MessagePanic("m2681 - todo");
			BACnetPropertyValue propertyValue = null;
			WriteAccessSpecification was = new WriteAccessSpecification(bObj);
			was.propertyReferenceList.Add(propertyValue);
			APDUconfirmedServiceRequestWritePropertyMultiple wpm = new APDUconfirmedServiceRequestWritePropertyMultiple(opkt);
			wpm.listOfWriteAccessSpecifications.Add(was);
			byte invokeID = opkt.EncodeAndSendConfirmedServicePacket();
			BACnetInPacket ipkt;
			try {
				ipkt = WaitForPacket(5000, invokeID);
			} catch (TimeoutException) {
				return new RespTypeTimeout();
			}
			return ipkt.ResponseAllocator();
		}

		/// <summary>
		/// Writes Present_Value at the given priority and waits for the reply, which is discarded,
		/// so the outcome is not visible to the caller.
		/// </summary>
		public void WriteBACnetPropertyPrioritized(BACnetDatatypeObjectIdentifier bObj, int priority, BACnetDatatype bacnetPropertyToWrite, APDUConfirmedService.CONFIRMED_SERVICE svc = APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY) {
			if (!staticsForBACnetLibrary.writeEnabled) throw new ProgrammingException("m1985 - Attempting to write when writes are disabled");
			BACnetOutPacket opkt = new BACnetOutPacket(device);
			opkt.SetApplicationMessageFunction(svc);
			opkt.SetObjectID(bObj);
			opkt.SetPriority(priority);
			opkt.SetPropertyID(PROPERTY_ID.PRESENT_VALUE);
			opkt.SetBACnetPropertyToWrite(bacnetPropertyToWrite);
			byte invokeID = opkt.EncodeAndSendConfirmedServicePacket();
			WaitForPacketErrorsNotTolerated(opkt, invokeID);
		}

		public RespType WriteBACnetPropertyIndexed(BACnetDatatypeObjectIdentifier bObj, PROPERTY_ID pid, int index, BACnetProperty bacnetPropertyToWrite) {
			return WriteBACnetPropertyResp(bObj, pid, bacnetPropertyToWrite, index);
		}

		public RespType WriteBACnetPropertyIndexed(BACnetDatatypeObjectIdentifier bObj, PROPERTY_ID pid, int index, BACnetDatatype appdata) {
			return WriteBACnetPropertyResp(bObj, pid, appdata, index);
		}

		/// <summary>
		/// Subclasses must override this. The base version throws ExceptionNeedsAnOverrideMethod,
		/// which WrappedExecute reports as a failure together with a panic.
		/// </summary>
		protected virtual void Execute() {
			throw new ExceptionNeedsAnOverrideMethod("m1317", this);
		}

		/// <summary>
		/// Owns the diagnostic's packet queue for exactly the duration of Execute: it is created
		/// before and disposed in finally, so the wait helpers only work while Execute is running.
		/// </summary>
		public void ExecuteGo() {
			// A write diagnostic with writes disabled is skipped without creating the queue or
			// calling Execute.
			if (!staticsForBACnetLibrary.writeEnabled && isWriteDiagnostic) {
				MarkDiagnosticSkippingTest("This test will attempt to write, and write tests are not enabled in device settings. Skipping test.");
			} else {
				try {
					pktQueueToDiagnosticApplication = new PacketQueue(bacnetNode.bacnetManager, "D66 " + ToString(), null, bacnetNode, null, false);
				} catch {
					// Any failure creating the queue is rethrown as a ProgrammingException, which
					// WrappedExecute marks as a programming error.
					throw new ProgrammingException("m0556");
				}
				try {
					// Announces the test to the traffic analyzer and fires the diagnostic-start
					// break trigger before Execute.
					BACnetTrafficAnalyzer.SendBTAstartupMessage(ToString());
					BaseLib.SetBreakPointTrigger(BreakType.DiagnosticStart);
					Execute();
				} finally {
					pktQueueToDiagnosticApplication.Dispose();
				}
			}
		}

		/// <summary>
		/// Appends one CSV line per call to a file named after the current UTC date, in a 'Reports
		/// - Summary' folder under the application directory. Write errors are swallowed, but the
		/// folder creation sits outside the try.
		/// </summary>
		internal void LogToResultSummaryCSV() {
			string folder = Path.Combine(Reports.applicationFileDirectory, "Reports - Summary");
			Directory.CreateDirectory(folder);
			string filename = Path.Combine(folder, string.Format("Result Summary - {0:yyyy.MM.dd}.csv", DateTime.UtcNow));
			try {
				using (StreamWriter sw = new StreamWriter(filename, true)) {
					string result = "\"" + ToString() + "\",";
					result += diagNotificationLevel.status;
					// Line layout: UTC timestamp, quoted diagnostic name, then the notification's
					// status.
					string line = string.Format("{0:G},{1}", DateTime.UtcNow, result);
					sw.WriteLine(line);
				}
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Chooses the per-object estimate. MSTP nodes use the MSTP value, or four times the plain
		/// value; other nodes use the plain value, or fall back to the MSTP value. Example: a plain
		/// value of 2 with no MSTP value gives 8 on MSTP. If neither is set, a panic is raised and
		/// 1 is returned.
		/// </summary>
		public int ExpectedDurationPerObject() {
			if (!approximateDurationSecondsPerObject.HasValue && !approximateDurationSecondsPerObjectMSTP.HasValue) {
				Reports.MessagePanic("m1770 - Set 'approximateDurationSecondsPerObject' in " + ToString());
				return 1;
			}
			int expected;
			if (device.isMSTP) {
				if (approximateDurationSecondsPerObjectMSTP.HasValue) {
					expected = approximateDurationSecondsPerObjectMSTP.Value;
				} else {
					expected = approximateDurationSecondsPerObject.Value * 4;
				}
			} else {
				expected = approximateDurationSecondsPerObject ?? approximateDurationSecondsPerObjectMSTP.Value;
			}
			return expected;
		}

		/// <summary>
		/// Total estimate for count objects; 2 s per object over 50 objects gives 100.
		/// </summary>
		public int ExpectedDurationForAllObjects(int count) {
			return ExpectedDurationPerObject() * count;
		}

		/// <summary>
		/// Whole-run estimate: returns durationLimit when runsToDurationLimit is set. For MSTP
		/// nodes it uses the MSTP value, or else keeps estimates under 3 s unchanged and triples
		/// larger ones. Example: 10 s becomes 30 on MSTP, while 2 s stays 2.
		/// </summary>
		public int ExpectedDuration() {
			if (runsToDurationLimit) return durationLimit;
			int expected;
			if (bacnetNode.isMSTP) {
				if (approximateDurationSecondsMSTP.HasValue) {
					expected = approximateDurationSecondsMSTP.Value;
				} else if (approximateDurationSeconds < 3) {
					expected = approximateDurationSeconds;
				} else {
					expected = approximateDurationSeconds * 3;
				}
			} else {
				expected = approximateDurationSeconds;
			}
			return expected;
		}

		/// <summary>
		/// Returns true when the diagnostic was skipped because count objects would exceed
		/// durationLimit; otherwise it records count for the per-object timing warnings after the
		/// run.
		/// </summary>
		public bool CheckDurationPerObject(int count) {
			int expected = ExpectedDurationForAllObjects(count);
			if (expected > durationLimit) {
				MarkDiagnosticSkippingTest(string.Format("This diagnostic with {1} objects, takes about {0} seconds, longer than the duration limit {2} set in Menu->Settings. Skipping.", expected, count, durationLimit));
				LogToResultSummaryCSV();
				return true;
			}
			objectsProcessed = count;
			return false;
		}

		public bool CheckDurationPerType(int count) {
			if (approxDuration_PerType_UnconfRespFailTime_PlusThisOverhead.HasValue) {
				// Computed as a long: (overhead + unconfResponseFailTime) * count, for example (2
				// + 10) * 5 = 60, then compared with durationLimit.
				long expected = (approxDuration_PerType_UnconfRespFailTime_PlusThisOverhead.Value + device.deviceParameters.unconfResponseFailTime) * count;
				if (expected > durationLimit) {
					MarkDiagnosticSkippingTest(string.Format("This diagnostic with {1} Object_Types, takes about {0} seconds, longer than the duration limit {2} set in Menu->Settings. Skipping.", expected, count, durationLimit));
					LogToResultSummaryCSV();
					return true;
				}
				return false;
			}
			// Without an overhead value the per-type estimate is required; if it is absent, a
			// panic is raised and the diagnostic runs.
			if (!approximateDurationSecondsPerType.HasValue) {
				Reports.MessagePanic("m1968 - " + ToString());
				return false;
			}
			if (approximateDurationSecondsPerType.Value * count > durationLimit) {
				MarkDiagnosticSkippingTest(string.Format("This diagnostic with {1} Object_Types, takes about {0} seconds, longer than the duration limit {2} set in Menu->Settings. Skipping.", approximateDurationSecondsPerType.Value * count, count, durationLimit));
				LogToResultSummaryCSV();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns true and marks the diagnostic skipped when the per-test estimate times count
		/// exceeds durationLimit; with no estimate set, a panic is raised and the diagnostic runs.
		/// </summary>
		public bool CheckDurationPerTest(int count) {
			if (!approximateDurationSecondsPerTest.HasValue) {
				Reports.MessagePanic("m1798 - " + ToString());
				return false;
			}
			if (approximateDurationSecondsPerTest.Value * count > durationLimit) {
				MarkDiagnosticSkippingTest(string.Format("This diagnostic with {1} Object_Types, takes about {0} seconds, longer than the duration limit {2} set in Menu->Settings. Skipping.", approximateDurationSecondsPerTest.Value * count, count, durationLimit));
				LogToResultSummaryCSV();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Thread body for one run. Gates come in a fixed order: licence and login for writes,
		/// manual, transponder and restart settings, router requirement, Device object, device
		/// settings, duration limit, direct connection. ExecuteGo then runs, its exceptions become
		/// results, and once the gates pass the finally block folds in meta comments, logs, writes
		/// the CSV line and optionally performs a sanity read.
		/// </summary>
		protected void WrappedExecute() {
			try {
				// Cleared so that meta comments from an earlier run cannot fail this one.
				metaCommentsDiagnostic = null;
				if (isWriteDiagnostic) {
					// Write diagnostics need a logged-in user whose licence level is at least
					// requiredLicenseLevel. When no user is logged in, the method returns without
					// writing a CSV line, unlike the licence case.
					if (UserManagement.loggedIn) {
						if ((int)requiredLicenseLevel > (int)UserManagement.singleton.userLicenseLevel) {
							MarkDiagnosticIgnore("This diagnostic will not run at the current license level. Contact sales@diagtool.example");
							LogToResultSummaryCSV();
							return;
						}
					} else {
						MarkDiagnosticIgnore("You need to be logged in to complete 'write' diagnostics");
						return;
					}
				}
				// Each early exit below marks the result and, in most cases, writes a CSV line
				// before returning; Execute is not reached.
				if (isManualDiagnostic && skipManualTests) {
					MarkDiagnosticSkippingTest("This diagnostic requires manual intervention, so skipping test. Modify 'Settings' to run this test.");
					LogToResultSummaryCSV();
					return;
				}
				if (skipTransponderTests && isTransponderTest) {
					MarkDiagnosticIgnore("This diagnostic has been disabled under settings. Modify 'Settings' to run this test.");
					LogToResultSummaryCSV();
					return;
				}
				if (requiresRestart && skipRestartTests) {
					Reports.MessageTodo("m1375 - sort out settings", ReleaseTarget.Developer);
					MarkDiagnosticSkippingTest("This diagnostic requires (or may require) a restart, so skipping test. Modify 'Settings' to run this test.");
					LogToResultSummaryCSV();
					return;
				}
				// The router requirement is met by either a BACnetRouter or a BACnetRouterDevice
				// node.
				if (requiresIUTbeRouter && !(bacnetNode is BACnetRouter) && !(bacnetNode is BACnetRouterDevice)) {
					MarkDiagnosticIgnore("tpde01672 - This diagnostic requires that the IUT be a BACnet Router. Skipping test.");
					LogToResultSummaryCSV();
					return;
				}
				// Resets the log indentation so each run's banner starts at the left, then writes
				// the title between two rules of '=' as long as the title.
				LogStepReset();
				string title = "Running Test: " + ToString();
				string underline = new string('=', title.Length);
				Log(underline);
				Log(title);
				Log(underline);
				// A plain BACnetRouter is ignored, a BACnetDevice without a Device object fails
				// with a profile hint, and a node of any other type is ignored as not yet
				// established.
				if (requiresDeviceObject) {
					if (bacnetNode is BACnetRouter) {
						MarkDiagnosticIgnore("tpde01673 - Ignoring test - Device is a BACnet Router with no 'Application Entity' homed on the local network");
						return;
					}
					if (bacnetNode is BACnetDevice) {
						if (device.bacnetDeviceObject == null) {
							MarkDiagnosticFailed("Cannot run this diagnostic because Device (or RouterDevice) does not have a Device Object (Does not respond to Who-Is messages)");
							MarkDiagnosticRightClick();
							LogToResultSummaryCSV();
							return;
						}
					} else {
						MarkDiagnosticIgnore("Ignoring test - Device type (Router/Device) not established. Note, this may be due to the fact that the BACnet Device Application exists on one of the 'far side' Network Numbers");
						return;
					}
				}
				// Requires settingsConfiguredByUser on the node's parameters; otherwise the
				// diagnostic is skipped with a right-click hint.
				if (requiresDeviceSettings) {
					if (!bacnetNode.bacnetNodeParameters.settingsConfiguredByUser) {
						MarkDiagnosticSkippingTest("Cannot run this diagnostic because Device Settings have not been set up (Right click the device and set them up)");
						MarkDiagnosticRightClick();
						LogToResultSummaryCSV();
						return;
					}
				}
				// Whole-run duration gate. Diagnostics with runsToDurationLimit always pass,
				// because ExpectedDuration then equals durationLimit.
				int expectedDuration = ExpectedDuration();
				if (expectedDuration > durationLimit) {
					MarkDiagnosticSkippingTest(string.Format("This diagnostic takes about {0} seconds, longer than the duration limit ({1}s) set in Menu->Settings. Skipping.", expectedDuration, durationLimit));
					LogToResultSummaryCSV();
					return;
				}
				// Direct connection is judged by whether the node's route is on the local BACnet
				// network.
				if (requiresDirectlyConnected && !((BACnetRoute)bacnetNode.bacnetRoute).isOnLocalBACnetNetwork) {
					MarkDiagnosticIgnore("This test requires the IUT to be directly connected (on the local network)");
					LogToResultSummaryCSV();
					return;
				}
				try {
					try {
						try {
							// The running label is shown only outside regression runs, and any
							// failure while toggling it is swallowed so it cannot stop the
							// diagnostic.
							if (!UserManagement.regressionRunning) {
								staticsForBACnetLibrary.labelRunningShadow.Invoke(new SetLabelVisibleCallback(SetLabelVisible), new object[] { staticsForBACnetLibrary.labelRunningShadow, true });
							}
							staticsForBACnetLibrary.diagnosticRunning = true;
						} catch {
						}
						LogStepIn();
						diagnosticRuntime = Stopwatch.StartNew();
						objectsProcessed = null;
						// ExecuteGo creates and disposes the packet queue around Execute, so
						// exceptions from Execute reach the handlers below after the queue has
						// been disposed.
						ExecuteGo();
						// Timing warnings are developer-only and follow only a successful result.
						if (diagnosticMarkedSuccessful && Reports.developerMode) {
							CalculateExpectedTimeWarnings();
						}
						if (diagnosticMarkedSuccessful && Reports.developerMode && futureTorriRia) {
							MarkDiagnosticEKHmustTodo("m2658 - This diag failed TorriRia, revisit");
						}
						if (diagnosticMarkedSuccessful && Reports.developerMode && futureLantelix) {
							MarkDiagnosticEKHmustTodo("m2659 - This diag failed Lantelix, revisit");
						}
					} catch (ExceptionUserCancel) {
						MarkDiagnosticSkippingTest("User canceled this test");
					} catch (TimeoutException) {
						// A timeout marks failure and returns, but the finally block below still
						// runs.
						MarkDiagnosticFailed("tpde01023 - Timeout");
						return;
					} catch (BACnetErrorException ex) {
						MarkDiagnosticFailed(ex.ToString());
					} catch (ExceptionDiagFail ex) {
						MarkDiagnosticFailed(ex.Message);
					} catch (ProgrammingException ex) {
						MarkDiagnosticProgramError(ex.ToString());
					} catch (ExceptionDiagStopOnError) {
						MarkDiagnosticFailed("Stopping because 'Settings->Stop Test on Error' option is set");
					} catch (ExceptionDiagBTL ex) {
						MarkDiagnosticNotBTLrecommended(ex.Message);
					} catch (ExceptionDiagIgnore ex) {
						MarkDiagnosticIgnore(ex.Message);
					} catch (ProtocolException ex) {
						// Protocol errors with cosmetic messages are split. When both are set, the
						// first (showing the approximate error position) is added as a note and
						// the second becomes the failure; when only the first is set, it alone is
						// the failure.
						if (ex.cosmeticMessage1 != null) {
							if (ex.cosmeticMessage2 != null) {
								MarkDiagnosticNote(string.Format("tpde00593 - Protocol error in response, position approximately at the [ ] below: {0}", ex.cosmeticMessage1));
								MarkDiagnosticFailed(ex.cosmeticMessage2);
							} else {
								MarkDiagnosticFailed(string.Format("tpde01276  - Protocol error in response: {0}", ex.cosmeticMessage1));
							}
						} else {
							MarkDiagnosticFailed(ex.ToString());
						}
					} catch (ExceptionDiagSkip ex) {
						MarkDiagnosticSkippingTest(ex.Message + ". Skipping.");
					} catch (DiagnosticNotSupported ex) {
						MarkDiagnosticIgnore(ex.Message);
					} catch (ExceptionTodo ex) {
						MarkDiagnosticEKHmustTodo(ex.ToString());
					} catch (ExceptionFailedToWrite ex) {
						MarkDiagnosticFailed(cm_WriteErrorResponse("tpde01599", "Failed to write", ex.bacnetObject, ex.pid, ex.property, ex.response));
					} catch (ExceptionFailedToRead ex) {
						MarkDiagnosticFailed(cm_GenErrorResponse(ex.tpde, "Failed to read", ex.bacnetObject, ex.pid, ex.response));
					} catch (Exception ex) {
						// Any unexpected exception fails the diagnostic and, with stopOnError set,
						// halts further diagnostics and packet waits.
						if (stopOnError) {
							staticsForBaseLib.stopDiagnosticsAndScans = true;
							staticsForBaseLib.stopWaitingForPackets = true;
						}
						MarkDiagnosticFailed(ex.ToString());
						if (ex is ExceptionNeedsAnOverrideMethod) {
							Reports.MessagePanic(ex.Message);
						} else {
							Reports.MessagePanic(ex.ToString());
						}
					}
				} finally {
					// Meta comments left by the last received packet add further results. An empty
					// list is itself treated as a protocol error, warnings mark the diagnostic
					// skipped, and other entries mark it failed. Each later mark overwrites the
					// level set by the earlier ones.
					if (metaCommentsDiagnostic != null) {
						if (metaCommentsDiagnostic.commentList.Count == 0) {
							string msg = "tpde00590 - Protocol Error Detected";
							MarkDiagnosticFailed(msg);
							Log(msg);
						}
						LogStepIn();
						foreach (MetaCommentEntry mce in metaCommentsDiagnostic.commentList) {
							if (mce.justWarning) {
								Reports.MessageTodo("m2220 - This can result in warning overwriting and error. Resolve");
								MarkDiagnosticSkippingTest(mce.text);
							} else {
								MarkDiagnosticFailed(mce.text);
							}
							Log(mce.text);
						}
					}
					// Whatever message the final notification carries is logged once more after
					// all the marks.
					if (diagNotificationLevel.message != null) {
						Log(diagNotificationLevel.message);
					}
					try {
						if (!UserManagement.regressionRunning) {
							staticsForBACnetLibrary.labelRunningShadow.Invoke(new SetLabelVisibleCallback(SetLabelVisible), new object[] { staticsForBACnetLibrary.labelRunningShadow, false });
						}
						staticsForBACnetLibrary.diagnosticRunning = false;
					} catch {
					}
					Reports.LogUserMessageToFile(null);
					LogToResultSummaryCSV();
					// With sanityRead set, a device node is asked for its own Object_Identifier
					// after every diagnostic. No answer marks this diagnostic failed and stops all
					// further diagnostics and packet waits. Router and other non-device nodes skip
					// the read.
					if (sanityRead) {
						if (!(bacnetNode is BACnetDevice)) {
							if (!bacnetNode.isRouter) {
								Log("Skipping readback test because there is no Device Application Entity, and is not a router");
							}
						} else {
							BACnetProperty sanityProperty = device.ReadProperty(PROPERTY_ID.OBJECT_IDENTIFIER, true, 3, null);
							if (sanityProperty == null) {
								MarkDiagnosticFailed(string.Format("tpde01693 - Device Sanity Read of {0} fails - has the IUT crashed?", cm_ObjectPropertyPair(device.bacnetDeviceObject, PROPERTY_ID.OBJECT_IDENTIFIER)));
								staticsForBaseLib.stopDiagnosticsAndScans = true;
								staticsForBaseLib.stopWaitingForPackets = true;
							} else {
								Log("Device Sanity Read OK");
							}
						}
					}
					Log("");
				}
			} catch (TimeoutException) {
			} catch (Exception ex) {
				// Outer handler: exceptions escaping the gates or the finally block become a panic
				// and a programming-error mark, while a TimeoutException escaping them is ignored.
				Reports.MessagePanic("m1671", ex);
				MarkDiagnosticProgramError("m2055 - " + ex.ToString());
			}
		}

		/// <summary>
		/// Developer-only comparison of the actual run time with the estimates. It produces to-do
		/// reports and log lines and never changes the result.
		/// </summary>
		private void CalculateExpectedTimeWarnings() {
			long elapsedSeconds = diagnosticRuntime.ElapsedMilliseconds / 1000;
			if (objectsProcessed.HasValue && objectsProcessed.Value > 0) {
				// Integer division truncates: 95000 ms over 10 objects gives 9 s per object.
				long secondsPerObject = diagnosticRuntime.ElapsedMilliseconds / objectsProcessed.Value / 1000;
				int expectedPerObject = ExpectedDurationPerObject();
				if (secondsPerObject > expectedPerObject) {
					string msg = string.Format("Warning, this diagnostic [{2}] ended up taking {0} seconds PER OBJECT, longer than the {1} second per object duration limit set in Menu->Settings", secondsPerObject, expectedPerObject, this);
					Reports.MessageTodo("m1969 - " + msg);
				}
				// Flags runs longer than 3.5 times the per-object estimate. With an estimate of 2,
				// the excess over 2 must exceed 5, so 8 s per object triggers it and 7 does not.
				if (secondsPerObject - expectedPerObject > expectedPerObject * 2.5) {
					string msg = string.Format("Warning, this diagnostic ended up taking {0} seconds per object, quite different to the {1} second approximateDurationSecondsPerObject set in Class", secondsPerObject, expectedPerObject);
					Log(msg);
					Reports.MessageTodo("m1900 - Approximate duration problem: " + msg + Environment.NewLine + ToString() + ".  See the source at this comment for a quick way to update");
				}
			} else {
				if (elapsedSeconds > durationLimit) {
					string msg = string.Format("Warning, this diagnostic [{2}] ended up taking {0} seconds, longer than the {1} second duration limit set in Menu->Settings", elapsedSeconds, durationLimit, this);
					Reports.MessageTodo("m1992 - " + msg);
				}
				int expected = ExpectedDuration();
				// Also flags runs that finished in under half of a long estimate: with an expected
				// 30 s, a run of 1 to 14 s triggers it. Estimates of 12 s or less and zero-second
				// runs are never flagged.
				if (elapsedSeconds > 0 && expected > 12 && elapsedSeconds < expected / 2) {
					string msg = string.Format("Warning, [{0}] ended up taking {1} seconds, quite different to the {2} second 'approximateDurationSeconds' set in diagnostic's constructor.", ToString(), elapsedSeconds, ExpectedDuration());
					Log(msg);
					Reports.MessageTodo("m1993 - " + msg);
				}
			}
		}

		public delegate void SetLabelVisibleCallback(Label targetLabel, bool state);

		/// <summary>
		/// Callback target for Invoke on the label's thread; a null label is a programming error.
		/// </summary>
		public void SetLabelVisible(Label targetLabel, bool state) {
			if (targetLabel == null) throw new ProgrammingException("m0727 - targetLabel not set");
			targetLabel.Visible = state;
		}



		/// <summary>
		/// don't call this unless you are expecting a packet to definitely arrive
		/// in the queue.
		/// </summary>
		public void ClearIncomingPacketQueue() {
			// Discards everything queued for this diagnostic, so a reply that has not yet arrived
			// will still appear afterwards. The queue exists only while it is open, normally
			// during Execute.
			pktQueueToDiagnosticApplication.Clear();
		}

		///<summary>
		///Primary diagnostic receiver of responses to this IUT's Client services.
		///See BACnetLibrary.CommChannelBACnet.In_GetPacket.
		///See Diagnostics.WaitForResponse.
		///for semantics.			
		/// </summary>
		protected PacketQueue pktQueueToDiagnosticApplication;


		/// <summary>
		/// all diagnostics have a notification, all begin with not_tested
		/// </summary>
		public diagNotification diagNotificationLevel = new diagNotificationNotTested();


		/// <summary>
		/// Read by CheckLoopbackEnabled; while false, loopback tests mark themselves ignored.
		/// </summary>
		public static bool loopbackEnabled = false;

		/// <summary>
		/// When set, every failure or programming-error mark raises the global stop flags.
		/// soundOnError plays the exclamation sound on those same marks.
		/// </summary>
		public static bool stopOnError = false;
		public static bool soundOnError = false;
		public static bool soundWhenComplete = false;
		/// <summary>
		/// signal to read the device object identifier after each diagnostic
		/// </summary>
		public static bool sanityRead = false;
		public static bool testEveryObject = false;

		/// <summary>
		/// Classifies the packet with ResponseAllocator and applies the marking check, which throws
		/// ExceptionDiagFail on a mismatch unless throwException is false.
		/// </summary>
		public bool CheckErrorPDU(BACnetInPacket pkt, ERROR_CLASS eclass, ERROR_CODE ecode, bool throwException = true) {
			return CheckErrorPDUandMarkDiagnosticOnFail(pkt.ResponseAllocator(), eclass, ecode, throwException);
		}

		/// <summary>
		/// Passes when the response is an error PDU matching any class/code pair in eccArray.
		/// Otherwise message lists the received pair and every expected pair, and the method
		/// returns false without marking anything.
		/// </summary>
		public bool CheckErrorPDUagainstList(RespType pkt, BACnetError[] eccArray, out string message) {
			RespTypeErrorPDU errPkt = pkt as RespTypeErrorPDU;
			if (errPkt == null) {
				message = "We are expecting an ErrorPDU, not a " + pkt.ToString();
				return false;
			}

			foreach (BACnetError ecc in eccArray) {
				string m2;
				if (errPkt.CheckErrorPDU(ecc.errorClass, ecc.errorCode, out m2)) {
					message = "OK";
					return true;
				}
			}
			message = string.Format("Unexpected Class [{0}]/[{1}] received, but expected one of the following: ", (pkt as RespTypeErrorPDU).errorClass, (pkt as RespTypeErrorPDU).errorCode);
			foreach (BACnetError ecc in eccArray) {
				message += " " + ecc.errorClass.ToString() + "/" + ecc.errorCode.ToString();
			}

			return false;
		}

		/// <summary>
		/// Tests if supplied BACnetLibrary.RespType matches the required error class and error code.
		/// The method also gets the error codes directly out of the RespType, so that in the event of these methods
		/// being used in future subsystems, their responses are correctly interpreted.
		/// </summary>
		/// <param name="response"></param>
		/// <param name="eclass"></param>
		/// <param name="ecode"></param>
		/// <returns></returns>
		public bool CheckPropertyAccessError(RespType response, ERROR_CLASS eclass, ERROR_CODE ecode, bool throwException = true) {
			// A null response or packet only raises a to-do and returns false, without marking the
			// diagnostic.
			if (response == null) {
				Reports.MessageTodo("m1341 - How on earth did we get this 1?");
				return false;
			}
			if (response.bacnetInPacket == null) {
				Reports.MessageTodo("m1342 - How on earth did we get this 2?");
				return false;
			}
			
			// Examines only the first ReadAccessResult and its first property result, which fits
			// single-property ReadPropertyMultiple replies. A successful read throws
			// ExceptionDiagFail, because an error was required.
			ListReadAccessResultList a = response.bacnetInPacket.GetReadAccessResultList();
			ReadAccessResult a2 = a.results[0];

			//keep a local copy to conform to nullable checkers.
			ReadAccessPropertyResult rar2 = a2.listOfResults[0];

			BACnetError localerror = rar2.error;

			if (localerror == null) {
				throw new ExceptionDiagFail("tpde00269 - No Property Access Error");
			}

			bool retValue = true;

			// A mismatch adds three failure lines (summary, expected, received), then throws
			// unless throwException is false.
			if (localerror.errorClass != eclass || localerror.errorCode != ecode) {
				MarkDiagnosticFailed("tpde01024 - Read Access Error received, but Error Class or Error Code not what is expected");
				MarkDiagnosticFailed($"Expected [{eclass.ToString()}/{ecode.ToString()}]");
				MarkDiagnosticFailed($"Received [{localerror.errorClass.ToString()}/{localerror.errorCode.ToString()}]");
				retValue = false;
			}
			if (retValue == false && throwException) {
				throw new ExceptionDiagFail("Error PDU incorrect");
			}
			return retValue;
		}

		/// <summary>
		/// used to map possible reject to confirmed service not supported within protocol
		/// services supported
		/// returns true if so
		/// </summary>
		public bool CheckPossibleRejectPDU(RespType response, APDUConfirmedService.CONFIRMED_SERVICE svc) {
			// A null response counts as a programming error, not a protocol failure.
			if (response == null)
				throw new ProgrammingException("m0663");
			if (response is RespTypeRejectPDU) {
				RespTypeRejectPDU r = response as RespTypeRejectPDU;
				// Only an Unrecognized Service reject is interpreted. For READ_PROPERTY_MULTIPLE
				// the reject is correct when the device does not list that service, which marks
				// success and returns true; if the device lists it, false is returned for the
				// caller to fail. Any other service with this reject throws a
				// ProgrammingException.
				if (r._rejectReason == APDURejectPDU.REJECT_REASON.REJECT_REASON_UNRECOGNIZED_SERVICE) {
					switch (svc) {
					case APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY_MULTIPLE:
						if (this.device.ConfirmProtocolServiceSupported(SERVICES_SUPPORTED.READ_PROPERTY_MULTIPLE) == false) { //if we think it is supported, it will drop through to the Fail
							Log("Reject PDU received, not supporting service, and device does not claim to support service, so all is OK");
							this.MarkDiagnosticSuccess();
							return true;
						}
						break;
					default:
						throw new ProgrammingException("m0664");
					}
				}
			}
			return false;
		}
		/// <summary>
		/// used to map possible reject to confirmed service not supported within protocol services supported
		/// returns true if so
		/// </summary>
		public bool CheckPossibleRejectPDU(BACnetInPacket pkt, APDUConfirmedService.CONFIRMED_SERVICE svc) {
			if (pkt == null)
				throw new ProgrammingException("m0665");
			// Classifies the raw packet first; a null packet is a programming error.
			RespType response = pkt.ResponseAllocator();
			return CheckPossibleRejectPDU(response, svc);
		}

		/// <summary>
		/// checks supplied information against:
		/// respPkt.GetReadAccessResult_temp(rarObj).GetReadAccessPropertyResult(rarProp)
		/// </summary>
		/// <param name="respPkt">pkt to read from</param>
		/// <param name="rarObj">object number to read from</param>
		/// <param name="rarProp">property number to read from</param>
		/// <param name="oid">expected object identifier</param>
		/// <param name="prop">expected property id</param>
		/// <returns></returns>
		public bool CheckRAR(BACnetInPacket respPkt, int rarObj, int rarProp, BACnetDatatypeObjectIdentifier oid, PROPERTY_ID prop) {
			// Checks one entry of a ReadPropertyMultiple reply by index. An error result, a wrong
			// object identifier or a wrong property ID each marks the diagnostic failed and
			// returns false, checked in that order.
			ReadAccessResult rar = respPkt.GetReadAccessResult_temp(rarObj);
			ReadAccessPropertyResult rapr = rar.GetReadAccessPropertyResult(rarProp);
			if (rapr.error != null) {
				MarkDiagnosticFailed(string.Format("tpde01025 - Expecting a Read Access Response, when reading [{0}], but got error [{1}] instead: ", oid.ToString(), rapr.error.ToString()));
				return false;
			}
			if (!rar.objectIdentifier.Equals(oid)) {
				MarkDiagnosticFailed(string.Format("tpde00104 - Wrong Object ID in response, expected [{0}] but received [{1}]", oid, rar.objectIdentifier));
				return false;
			}

			if (rapr.property.propertyID != prop) {
				MarkDiagnosticFailed(string.Format("tpde00105 - Wrong Property ID in response, expected [{0}] but received [{1}]", prop, rapr.property.propertyID));
				return false;
			}
			return true;
		}
		/// <summary>
		/// see CheckPropertyAccessError for throw semantics
		/// </summary>
		/// <param name="rPDU"></param>
		/// <param name="rreason"></param>
		/// <param name="throwException"></param>
		/// <returns></returns>
		public bool CheckRejectPDU(RespType rPDU, APDURejectPDU.REJECT_REASON rreason, bool throwException = true) {
			// The checks are chained through retValue, so only the first problem is marked: null
			// response, timeout, not a reject, then wrong reason. A mismatch throws
			// ExceptionDiagFail after marking unless throwException is false.
			bool retValue = true;

			if (rPDU == null) {
				MarkDiagnosticProgramError("tpde00451 - Not any type of valid response");
				retValue = false;
			}
			if (retValue && rPDU is RespTypeTimeout) {
				MarkDiagnosticFailed("tpde00452 - Expected Error PDU not received because there was a timeout");
				retValue = false;
			}
			if (retValue) {
				RespTypeRejectPDU v2 = rPDU as RespTypeRejectPDU;
				if (v2 == null) {
					MarkDiagnosticFailed("tpde00487 - Reject PDU expected, but not received. Received a " + rPDU.GetType().ToString());
					retValue = false;
				} else {
					if (v2._rejectReason != rreason) {
						MarkDiagnosticFailed("tpde01026 - Reject PDU received, but Reject_Reason is not what is expected");
						MarkDiagnosticFailed($"Expected [{rreason.ToString()}]");
						MarkDiagnosticFailed($"Received [{v2.ToString()}]");
						retValue = false;
					} else {
						retValue = true;
					}
				}
			}
			if (retValue == false && throwException) {
				throw new ExceptionDiagFail("Reject PDU incorrect");
			}
			return retValue;
		}

		/// <summary>
		/// Every path returns false or throws. Null, timeout and non-reject responses are marked
		/// and return false, or throw with throwException. An Unrecognized Service reject throws if
		/// the device lists Write Property Multiple and otherwise marks the test ignored. Any other
		/// reject reason throws.
		/// </summary>
		public bool CheckRejectPDUforWPM(RespType rPDU, bool throwException = true) {
			bool retValue = true;

			if (rPDU == null) {
				MarkDiagnosticProgramError("tpde00453 - Not any type of valid response");
				retValue = false;
			}
			if (retValue && rPDU is RespTypeTimeout) {
				MarkDiagnosticFailed("tpde00454 - Expected Error PDU not received because there was a timeout");
				retValue = false;
			}
			if (retValue) {
				RespTypeRejectPDU v2 = rPDU as RespTypeRejectPDU;
				if (v2 == null) {
					MarkDiagnosticFailed("tpde00488 - Error PDU expected, but not received. Received a " + rPDU.GetType().ToString());
					retValue = false;
				} else {
					if (v2._rejectReason == APDURejectPDU.REJECT_REASON.REJECT_REASON_UNRECOGNIZED_SERVICE) {
						this.ConfirmProtocolServicesSupportedRead();
						if (device.propertyProtocolServices.GetService(SERVICES_SUPPORTED.WRITE_PROPERTY_MULTIPLE)) {
							//if we think the device supports WPM, we fail it, since this reject purports not
							throw new ExceptionDiagFail("tpde00283 - Error: " + v2.ToString());
						} else {
							MarkDiagnosticIgnore("tpde00284 - Device does not support Write Property Multiple, ignoring test");
							return false;
						}
					} else {
						throw new ExceptionDiagFail("tpde00285 - Invalid Error Response (Expecting Reject Reason Unrecognized Service : " + v2.ToString());
					}
				}
			}
			if (retValue == false && throwException) {
				throw new ExceptionDiagFail("Reject PDU incorrect");
			}
			return retValue;
		}
		//------------------------------------------------------------------------------
		/// <summary>Accepts a Reject PDU with "Unrecognized Service" if the device does not claim
		/// Write Property Multiple support, otherwise requires a Write Access Denied error.
		/// </summary>
		/// <param name="response">RespType expected to meet above critiera</param>
		public void CheckResponseUnrecognizedServiceOrWriteAccessDenied(RespType response) {
			// Accepts an Unrecognized Service reject only when the device does not list Write
			// Property Multiple, and throws if it does. Every other response, including other
			// rejects, must be a Property/Write Access Denied error or the marking check throws.
			if (response is RespTypeError) {
				if (response is RespTypeRejectPDU) {
					RespTypeRejectPDU v2 = response as RespTypeRejectPDU;
					if (v2._rejectReason == APDURejectPDU.REJECT_REASON.REJECT_REASON_UNRECOGNIZED_SERVICE) {
						this.ConfirmProtocolServicesSupportedRead();
						if (this.device.propertyProtocolServices.GetService(SERVICES_SUPPORTED.WRITE_PROPERTY_MULTIPLE)) {
							throw new ExceptionDiagFail("tpde00271 - Error: " + v2.ToString());
						}
						return;
					}
				}
				CheckErrorPDUandMarkDiagnosticOnFail(response, ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_WRITE_ACCESS_DENIED);
			} else {
				CheckErrorPDUandMarkDiagnosticOnFail(response, ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_WRITE_ACCESS_DENIED);
			}
		}

		/// <summary>
		/// Checks a BACnet ExchangeType packet to see if it is a valid BACnet error packet
		/// matching the supplied Error Class and Error Code values.
		/// </summary>
		/// <param name="ePDU"></param>
		/// <param name="eclass"></param>
		/// <param name="ecode"></param>
		/// <returns></returns>
		public bool CheckErrorPDU(RespType ePDU, ERROR_CLASS eclass, ERROR_CODE ecode) {
			// Silent check. Apart from a null response, which is marked as a programming error,
			// mismatches, timeouts and non-error responses simply return false without marking the
			// diagnostic.
			bool retValue = true;

			if (ePDU == null) {
				MarkDiagnosticProgramError("tpde00761 - Not any type of valid response");
				retValue = false;
			}
			if (retValue && ePDU is RespTypeTimeout) {
				retValue = false;
			}
			if (retValue) {
				RespTypeErrorPDU v2 = ePDU as RespTypeErrorPDU;
				if (v2 == null) {
					retValue = false;
				} else {
					string cem;
					if (!v2.CheckErrorPDU(eclass, ecode, out cem)) {
						retValue = false;
					}
				}
			}
			return retValue;
		}
		/// <summary>
		/// Marking variant. Null is a programming error, a timeout or a non-error PDU is marked
		/// failed, and a wrong class or code marks the explanation text returned by the error PDU.
		/// With throwException, any of these failures then throws ExceptionDiagFail.
		/// </summary>
		public bool CheckErrorPDUandMarkDiagnosticOnFail(RespType ePDU, ERROR_CLASS eclass, ERROR_CODE ecode, bool throwException = true) {
			bool retValue = true;

			if (ePDU == null) {
				MarkDiagnosticProgramError("tpde00441 - Not any type of valid response");
				retValue = false;
			}
			if (retValue && ePDU is RespTypeTimeout) {
				MarkDiagnosticFailed("tpde00442 - Expected Error PDU not received because there was a timeout");
				retValue = false;
			}
			if (retValue) {
				RespTypeErrorPDU v2 = ePDU as RespTypeErrorPDU;
				if (v2 == null) {
					MarkDiagnosticFailed(string.Format("tpde00489 - Error PDU expected, but received [{0}]", ePDU));
					retValue = false;
				} else {
					string cem;
					if (!v2.CheckErrorPDU(eclass, ecode, out cem)) {
						MarkDiagnosticFailed(cem);
						retValue = false;
					}
				}
			}
			if (retValue == false && throwException) {
				throw new ExceptionDiagFail("tpde01027 - Error PDU incorrect");
			}
			return retValue;
		}

		/// <summary>
		/// Builds the explanation for an unexpected abort: the received reason, followed by the
		/// acceptable reasons with the trailing comma and space trimmed. A response that is not an
		/// abort raises a panic and returns a fixed text.
		/// </summary>
		public static string cm_FormatExpectedAborts(RespType resp, List<ABORT_REASON> acceptableAborts) {
			RespTypeAbortPDU abort = resp as RespTypeAbortPDU;
			if (abort == null) {
				Reports.MessagePanic("m2323 - " + resp?.ToString());
				return "m2324 - This is not an Abort PDU";
			}
			string msg = string.Format("Received Abort_Reason = [{0}], but were expecting ", BACnetEnums.EnumToDescription(abort.abortReason));
			foreach (ABORT_REASON ar in acceptableAborts) {
				msg += ar.ToString() + ", ";
			}
			return msg.TrimEnd(new char[] { ',', ' ' });
		}

		public static string cm_FormatError(ERROR_CLASS okClass, ERROR_CODE okErr) {
			return string.Format("ErrClass/Code=[{0}/{1}]", okClass, okErr);
		}

		/// <summary>
		/// Error PDUs become 'ErrClass/Code=[class/code]'; any other response uses its own
		/// ToString, and null gives 'UnknownResp'.
		/// </summary>
		public static string cm_FormatError(RespType response) {
			if (response is RespTypeErrorPDU) {
				return cm_FormatError((response as RespTypeErrorPDU).errorClass, (response as RespTypeErrorPDU).errorCode);
			}
			if (response == null) return "UnknownResp";
			return response.ToString();
		}

		public static string cm_ObjectPropertyPair(BACnetProperty prop) {
			return cm_ObjectPropertyPair(prop.parentBACnetObject, prop.propertyID.Value, -1);
		}

		/// <summary>
		/// Appends '[index]' only for an index of 0 or above, so -1 means no index:
		/// 'oid.PRESENT_VALUE' versus 'oid.PRIORITY_ARRAY[8]'.
		/// </summary>
		public static string cm_ObjectPropertyPair(BACnetDatatypeObjectIdentifier testObjectID, PROPERTY_ID pid, int index = -1) {
			if (index >= 0) {
				return string.Format("{0}.{1}[{2}]", testObjectID, pid, index);
			}
			return string.Format("{0}.{1}", testObjectID, pid);
		}

		public static string cm_ObjectPropertyPair(BACnetObject testObject, PROPERTY_ID pid, int index = -1) {
			// A null object gives a null identifier, which string.Format renders as empty text
			// before the property name.
			return cm_ObjectPropertyPair(testObject?.propObjectID.objectID, pid, index);
		}

		public static string cm_ObjectPropertyPair(BACnetObject testObject, BACnetProperty prop) {
			// Array properties show their index when one is set; non-array properties never show
			// an index.
			if (prop.isArrayType) {
				BACnetPropertyTypeArray arrayProp = prop as BACnetPropertyTypeArray;
				if (arrayProp.arrayIndex.HasValue) return cm_ObjectPropertyPair(testObject, prop.propertyID.Value, (int)arrayProp.arrayIndex.Value);
				return cm_ObjectPropertyPair(testObject, prop.propertyID.Value, -1);
			}
			return cm_ObjectPropertyPair(testObject.propObjectID.objectID, prop.propertyID.Value, -1);
		}

		public static string cm_ObjectPropertyValue(BACnetObject testObject, PROPERTY_ID pid, object value) {
			return string.Format("{0}=[{1}]", cm_ObjectPropertyPair(testObject.propObjectID.objectID, pid, -1), value.ToString());
		}

		public static string cm_ObjectPropertyValue(BACnetProperty testProp) {
			return string.Format("{0}=[{1}]", cm_ObjectPropertyPair(testProp.parentBACnetObject, testProp.propertyID.Value, -1), testProp);
		}

		public static string cm_ObjectPropertyValue(BACnetObject obj, BACnetProperty testProp) {
			return string.Format("{0}=[{1}]", cm_ObjectPropertyPair(obj, testProp), testProp);
		}

		public static string cm_ReadValue(string text, BACnetObject obj, BACnetProperty prop) {
			return string.Format("{0}: {1}", text, cm_ObjectPropertyValue(obj, prop));
		}

		public static string cm_ReadValue(string text, BACnetObject obj, PROPERTY_ID prop, object val) {
			return string.Format("{0}: {1}", text, cm_ObjectPropertyValue(obj, prop, val));
		}

		public static string cm_ReadValue(string text, BACnetProperty prop) {
			// A null property gives 'Read Failed' and any formatting exception gives a fixed text,
			// so this helper does not throw.
			if (prop == null) {
				return "Read Failed";
			}
			try {
				return string.Format("{0}: {1}", text, cm_ObjectPropertyValue(prop.parentBACnetObject, prop.propertyID.Value, (object)prop));
			} catch {
				return "m1961 - Please report";
			}
		}

		public static string cm_ObjectPropertyValueWrite(BACnetDatatypeObjectIdentifier testObjectID, PROPERTY_ID pid, object value, int index = -1) {
			return string.Format("{0}<-[{1}]", cm_ObjectPropertyPair(testObjectID, pid, index), value.ToString());
		}

		public static string cm_PropertyValueWrite(PROPERTY_ID pid, object value, int index = -1) {
			return string.Format("{0}<-[{1}]", pid.ToString(), value.ToString());
		}

		public static string cm_ObjectPropertyValueWrite(BACnetObject testObject, PROPERTY_ID pid, object value, int index = -1) {
			// A null object falls back to the form with the property only.
			if (testObject == null) {
				return cm_PropertyValueWrite(pid, value, index);
			}
			return cm_ObjectPropertyValueWrite(testObject.propObjectID.objectID, pid, value, index);
		}

		public static string cm_ObjectPropertyValueWrite(BACnetObject testObject, BACnetProperty prop) {
			return cm_ObjectPropertyValueWrite(testObject.propObjectID.objectID, prop.propertyID.Value, prop.GetBACnetApplicationData(), -1);
		}

		public static string cm_ObjectPropertyValueWrite(BACnetProperty prop) {
			return cm_ObjectPropertyValueWrite(prop.parentBACnetObject, prop.propertyID.Value, (object)prop, -1);
		}

		public static string cm_ObjectPropertyValue(BACnetDatatypeObjectIdentifier testObjectID, PROPERTY_ID pid, object value) {
			return string.Format("{0}=[{1}]", cm_ObjectPropertyPair(testObjectID, pid, -1), value.ToString());
		}

		public static string cm_WriteTextObjectPropertyValue(string text, BACnetProperty prop) {
			return string.Format("{0}: {1}", text, cm_ObjectPropertyValueWrite(prop.parentBACnetObject, prop.propertyID.Value, (object)prop, -1));
		}

		public static string cm_WriteTextObjectPropertyValue(string text, BACnetObject testObject, PROPERTY_ID pid, object value) {
			return string.Format("{0}: {1}", text, cm_ObjectPropertyValueWrite(testObject, pid, value, -1));
		}

		public static string cm_WriteError(string tpde, string text, BACnetObject testObject, PROPERTY_ID pid, object value) {
			string msg = cm_GenError(tpde, text, testObject.propObjectID.objectID, pid);
			msg += string.Format("<-[{0}].", value);
			return msg;
		}

		/// <summary>
		/// The response is added to the message only when one is given; an index adds '[index]' to
		/// the object/property pair.
		/// </summary>
		public static string cm_WriteErrorResponse(string tpde, string text, BACnetObject testObject, PROPERTY_ID pid, object value, RespType response = null, int? index = null) {
			string msg = cm_GenError(tpde, text, testObject.propObjectID.objectID, pid, index);
			if (response == null) {
				msg += string.Format("<-[{0}].", value);
			} else {
				msg += string.Format("<-[{0}], response is [{1}]. Test fails.", value, response);
			}
			return msg;
		}

		public static string cm_WriteErrorResponseExpected(string tpde, string text, BACnetObject testObject, PROPERTY_ID pid, object value, RespType response, ERROR_CLASS expClass, ERROR_CODE expCode) {
			string msg = cm_GenError(tpde, text, testObject.propObjectID.objectID, pid);
			msg += string.Format("<-[{0}], response is [{1}], expecting [{2}]. Test fails.", value, response, cm_FormatError(expClass, expCode));
			return msg;
		}

		public static string cm_WriteErrorResponse(string tpde, string text, BACnetObject testObject, BACnetProperty prop, RespType response) {
			string msg = cm_GenError(tpde, text, testObject.propObjectID.objectID, prop.propertyID.Value);
			msg += string.Format("<-[{0}], response is [{1}]. Test fails.", prop.GetBACnetApplicationData(), response);
			return msg;
		}

		public static string cm_ReadbackError(string tpde, BACnetDatatypeObjectIdentifier objectID, PROPERTY_ID pid, RespType response) {
			string msg = cm_GenError(tpde, "Unexpected error on readback", objectID, pid);
			msg += string.Format(", [{0}]. Test fails.", cm_FormatError(response));
			return msg;
		}

		public static string cm_ReadbackError(string tpde, BACnetObject testObject, PROPERTY_ID pid, RespType response) {
			string msg = cm_GenError(tpde, "Unexpected error on readback", testObject.propObjectID.objectID, pid);
			if (response != null) {
				msg += string.Format(", [{0}]. Test fails.", cm_FormatError(response));
			}
			return msg;
		}

		public static string cm_ReadbackError(string tpde, BACnetObject testObject, PROPERTY_ID pid, object readbackValue, object expectedValue) {
			string msg = cm_GenError(tpde, "Unexpected readback value", testObject.propObjectID.objectID, pid);
			msg += string.Format("=[{0}], expected [{1}]. Test fails.", readbackValue, expectedValue);
			return msg;
		}

		/// <summary>
		/// Common prefix for failure text: 'tpde - text object.PROPERTY', with '[index]' appended
		/// when index has a value.
		/// </summary>
		public static string cm_GenError(string tpde, string text, BACnetDatatypeObjectIdentifier testObject, PROPERTY_ID pid, int? index = null) {
			string msg;
			if (index.HasValue) {
				msg = string.Format("{0} - {1} {2}.{3}[{4}]", tpde, text, testObject, pid, index.Value);
			} else {
				msg = string.Format("{0} - {1} {2}.{3}", tpde, text, testObject, pid);
			}
			return msg;
		}

		public static string cm_GenError(string tpde, string text, BACnetObject testObject, PROPERTY_ID pid) {
			return cm_GenError(tpde, text, testObject.propObjectID.objectID, pid);
		}

		public static string cm_GenErrorResponse(string tpde, string text, BACnetDatatypeObjectIdentifier testObjectID, PROPERTY_ID pid, RespType response) {
			return string.Format("{0}, response is [{1}]. Test fails.", cm_GenError(tpde, text, testObjectID, pid), cm_FormatError(response));
		}

		public static string cm_GenErrorResponse(string tpde, string text, BACnetDatatypeObjectIdentifier testObject, PROPERTY_ID pid, RespType response, ERROR_CLASS okClass, ERROR_CODE okErr) {
			string msg = cm_GenError(tpde, text, testObject, pid);
			msg += ", received [" + cm_FormatError(response);
			msg += "], expecting [" + cm_FormatError(okClass, okErr);
			msg += "]. Test fails.";
			return msg;
		}

		public static string cm_GenErrorResponse(string tpde, string text, BACnetObject testObject, PROPERTY_ID pid, RespType response, ERROR_CLASS okClass, ERROR_CODE okErr) {
			return cm_GenErrorResponse(tpde, text, testObject.propObjectID.objectID, pid, response, okClass, okErr);
		}

		protected static string cm_GenErrorResponse(string tpde, string text, BACnetObject testObject, PROPERTY_ID pid, RespType response) {
			return cm_GenErrorResponse(tpde, text, testObject.propObjectID.objectID, pid, response);
		}

		protected static string cm_GenErrorResponse(string tpde, string text, BACnetObject testObject, PROPERTY_ID pid, MetaCommentEntry metacommentEntry) {
			return string.Format("{0}, detected error is {1}. Test fails.", cm_GenError(tpde, text, testObject.propObjectID.objectID, pid), metacommentEntry);
		}


		//------------------------------------------------------------------------------
		public void MarkDiagnosticFailed() {
			// Failure mark without a comment that also hides the running label. Unlike the
			// overload that takes a comment, it does not set the regression result, the stop flags
			// or the sound, and any error only raises a panic.
			try {
				MarkDiagnostic(new diagNotificationFail(), null);
				staticsForBACnetLibrary.labelRunningShadow.Invoke(new SetLabelVisibleCallback(this.SetLabelVisible), new object[] { staticsForBACnetLibrary.labelRunningShadow, false });
			} catch (Exception ex) {
				Reports.MessagePanic("m0878", ex);
			}
		}


		private delegate void AddNewMyTreeNodeCallback(myTreeNode mtn, string text, diagNotification notif);

		/// <summary>
		/// Caps the message lines under a result node. Once there are more than 15 children, the
		/// oldest are removed down to 15, two marker lines are inserted at the top and the new line
		/// is added. Example: 16 children become 15, then 17 with the markers, then 18; the next
		/// call removes the three oldest, markers included, and reinserts the markers.
		/// </summary>
		private void AddnewMyTreeNodeText(myTreeNode mtn, string text) {
			//too many, too fast, hangs the UI; also too many messages for bigger projects
			int maxNodes = 15;
			if (mtn.Nodes.Count > maxNodes) {
				while (mtn.Nodes.Count > maxNodes) {
					mtn.Nodes.RemoveAt(0);
				}
				mtn.Nodes.Insert(0, " ");
				mtn.Nodes.Insert(0, ".... earlier messages removed. ....");
			}
			myTreeNode mtn2 = new myTreeNode(myTreeNode.TREENODE_LEAF_TYPE.USER_TEXT, text);
			mtn.Nodes.Add(mtn2);
		}

		private delegate void AddnewMyTreenodeTextCallback(myTreeNode mtn, string text);

		/// <summary>
		/// Runs on the UI thread. Notes only add text; other notifications recolour the node and
		/// change its icon, clearing the selection if this node is selected. The parent and
		/// grandparent take the new colour only when the notification's priority exceeds the
		/// grandparent's recorded priority, so a later lower-priority result never lightens an
		/// ancestor.
		/// </summary>
		private void AddNewMyTreeNodeWithTextColor(myTreeNode mtn, string text, diagNotification notif) {
			try {
				if ((notif is diagNotificationNote) == false) {
					mtn.BackColor = notif.color;
					mtn.ImageKey = mtn.SelectedImageKey = notif.image;
					if (mtn.IsSelected) shadowTreeViewDevices.TreeViewOnUI2.SelectedNode = null;
				}

				if (text != null) {
					AddnewMyTreeNodeText(mtn, text);
				}

				if (mtn.Parent != null) {
					myTreeNode currTag = mtn.Parent.Parent as myTreeNode;
					if ((int)currTag.diagnosticErrorPriority < (int)notif.priority) {
						mtn.Parent.BackColor = notif.color;
						currTag.BackColor = notif.color;
						currTag.diagnosticErrorPriority = notif.priority;
					}
				} else {
					Reports.MessageTodo("m2355 - why?");
				}
			} catch (Exception ex) {
				Reports.MessagePanic("m0879", ex);
			}
		}

		/// <summary>
		/// passes the supplied message on as a todo notification
		/// </summary>
		public static void Todo(string msg) {
			Reports.MessageTodo(msg);
		}
		public void Delay(int milliseconds) {
			this.Delay((uint)milliseconds);
		}

		public delegate void ShowDelayDelegate(long milliseconds);

		/// <summary>
		/// sleep that can be canceled by the user
		/// </summary>
		public void Delay(uint milliseconds) {
			// Cancellable delay: polls every 10 ms, throws ExceptionUserCancel as soon as the
			// global stop flag is set, and keeps the shared remaining-delay counter in step before
			// setting it to zero at the end.
			var x = Stopwatch.StartNew();
			staticsForBACnetLibrary.RemainingDelay_Set(milliseconds);
			while (x.ElapsedMilliseconds < milliseconds) {
				if (staticsForBaseLib.stopDiagnosticsAndScans) {
					throw new ExceptionUserCancel();
				}

				Sleep(10);
				staticsForBACnetLibrary.RemainingDelay_Decrement(10);
			}
			staticsForBACnetLibrary.RemainingDelay_Set(0);
		}

		/// <summary>
		/// adds a message to a textfile log and optionally the main console
		/// </summary>
		public static void LogFormatted(string message, params object[] mparams) {
			// message is a composite format string, so any literal braces in it must be doubled.
			string s = string.Format(message, mparams);
			Log(s, true);
		}

		/// <summary>
		/// Every log line goes both to the report log and to the traffic analyzer; logDisplay is
		/// passed on to the report layer.
		/// </summary>
		public static void Log(string message, bool logDisplay = true) {
			Reports.MessageLog(message, logDisplay, false);
			BACnetTrafficAnalyzer.SendBTAlogMessage(message);
		}

		/// <summary>
		/// logs the message one step to the right
		/// </summary>
		/// <param name="msg"></param>
		public static void LogStepInOnce(string msg) {
			// Indents a single line by one step, then restores the previous indentation.
			LogStepIn();
			Log(msg);
			LogStepOut();
		}
		/// <summary>
		/// shifts the log text square right by a step
		/// </summary>
		public static void LogStepIn() {
			// Log indentation moves in steps of 4; LogStepOut undoes one step.
			Reports.MessageLogStep(+4);
		}

		public static void LogStepOut() {
			Reports.MessageLogStep(-4);
		}

		/// <summary>
		/// Steps the indentation back by 1000, which WrappedExecute uses before each run's banner.
		/// </summary>
		public static void LogStepReset() {
			Reports.MessageLogStep(-1000);
		}


		/// <summary>
		/// Push and pop calls come in pairs around nested work such as dependency runs, so callers
		/// pop on each return path.
		/// </summary>
		public static void LogStepInPush() {
			Reports.MessageLogStepPush(+4);
		}

		public static void LogStepPop() {
			Reports.MessageLogStepPop();
		}
		/// <summary>
		/// Raises a to-do report tagged m0540 with the comment appended, then marks the diagnostic
		/// with the to-do notification bound to this instance.
		/// </summary>
		public void MarkDiagnosticEKHmustTodo(string comment = null) {
			Reports.MessageTodoBecauseSomeoneInTheFieldGotHere("m0540" + comment);
			MarkDiagnostic(new diagNotificationDORVANORTodo(this), comment);
		}

		/// <summary>
		/// MarkDiagnostic methods are used to notate a diagnostic with a graphic, and with a message 
		/// </summary>
		/// <param name="dn"></param>
		/// <param name="ocomment"></param>
		public void MarkDiagnostic(diagNotification dn, string ocomment = null, params object[] parms) {
			// Central marking routine: logs the comment, stores the level except for notes, and
			// updates the tree on the UI thread. All exceptions are swallowed, so a failed UI
			// update cannot abort a diagnostic.
			try {
				string str = null;
				// When parms are present the comment is a composite format string; without them,
				// braces are taken literally.
				if (ocomment != null) str = (parms == null || parms.Length == 0) ? ocomment : string.Format(ocomment, parms);
				if (str != null) {
					// Splitting on both CR and LF leaves empty pieces between the two, which the
					// empty check drops.
					string[] s = str.Split(new char[] { '\r', '\n' });
					foreach (string s2 in s) {
						if (String.IsNullOrEmpty(s2) == false) Log(s2);
					}
				}

				// Notes are logged and shown but never replace the current level, so a note after
				// a failure leaves the diagnostic failed.
				if ((dn is diagNotificationNote) == false) {
					this.diagNotificationLevel = dn;
				}

				if (displayTreeNode != null) {
					// The tree is left untouched during regression runs; the level has still been
					// recorded above.
					if (!BaseLibrary.UserManagement.regressionRunning) {
						shadowTreeViewDevices.TreeViewOnUI2.Invoke(new AddNewMyTreeNodeCallback(AddNewMyTreeNodeWithTextColor), new object[] { displayTreeNode, str, dn });
					}
				} else {
					//we are a subprogram
					if (dn is diagNotificationSuccess) {
						// Without a display node, as when the diagnostic runs as a subprogram,
						// only success is reported, as a plain log line.
						Log("Success");
					}
				}
			} catch {
			}
		}

		/// <summary>
		/// Sets the regression result to TESTFAIL, raises the global stop flags when stopOnError is
		/// set, and plays the error sound if enabled, all before marking.
		/// </summary>
		public void MarkDiagnosticFailed(string comment, params object[] parms) {
			staticsForBACnetLibrary.regressionResult = RegressionResult.TESTFAIL;
			if (stopOnError) {
				staticsForBaseLib.stopDiagnosticsAndScans = true;
				staticsForBaseLib.stopWaitingForPackets = true;
			}
			if (soundOnError) SystemSounds.Exclamation.Play();

			MarkDiagnostic(new diagNotificationFail(this), comment, parms);
		}
		public void MarkDiagnosticNotBTLrecommended(string comment) {
			MarkDiagnostic(new diagNotificationNotBTLrecommended(this), comment);
		}
		public void MarkDiagnosticNotBITSrecommended(string comment) {
			this.MarkDiagnostic(new diagNotificationNotBITSrecommended(this), comment);
		}
		/// <summary>
		/// Like a failure mark, but records FAILEXCEPT as the regression result.
		/// </summary>
		public void MarkDiagnosticProgramError(string comment) {
			staticsForBACnetLibrary.regressionResult = RegressionResult.FAILEXCEPT;
			if (stopOnError) {
				staticsForBaseLib.stopDiagnosticsAndScans = true;
				staticsForBaseLib.stopWaitingForPackets = true;
			}
			if (soundOnError) SystemSounds.Exclamation.Play();

			MarkDiagnostic(new diagNotificationProgrammingError(this), comment);
		}
		/// <summary>
		/// Notes add text without changing the level.
		/// </summary>
		public void MarkDiagnosticNote(string comment, params object[] parms) {
			MarkDiagnostic(new diagNotificationNote(), comment, parms);
		}

		public void MarkDiagnosticIgnore(string comment, params object[] parms) {
			MarkDiagnostic(new diagNotificationIgnore(this), comment, parms);
		}

		/// <summary>
		/// if a device is a BACnetRouter, this marks the diagnostic ignored, otherwise if does a "comment" style skip
		/// </summary>
		/// <param name="comment"></param>
		/// <returns></returns>
		protected void MarkDiagnosticSkipOrIgnoreAccordingToDeviceType(string comment, bool btlError = false) {
			// Router nodes are marked ignored with a fixed message, and the supplied comment is
			// discarded. For other nodes, btlError chooses between the not-recommended mark and a
			// skip.
			if (this.bacnetNode.isRouter) {
				MarkDiagnosticIgnore("tpde00595 - Device is a BACnet Router, so this test can be ignored.");
			} else {
				if (btlError) {
					this.MarkDiagnosticNotBTLrecommended(comment);
				} else {
					this.MarkDiagnosticSkippingTest(comment);
				}
			}
		}

		///<summary>
		///<c>MarkDiagnosticOptional</c> can be used to indicate success in a situation where optional support may be permitted
		///For example, a device with no property editable, or a device device with no coding to support Who-Has.
		///It is a common coding shortcut to call this method before returning after not finding a suitable object ID 
		///to test a particular service on.  If no suitable object is found, it is generally considered that the device being
		///tested does not support the service completely, within the context of the diagnostic.
		///</summary>
		/// <example>, i.e.:
		///<code>
		///    List&lt;BACnetDatatypeObjectIdentifier&gt; foundOIDs = new List&lt;BACnetDatatypeObjectIdentifier&gt;();
		///    foreach(BACnetDatatypeObjectIdentifier bdoid in this.device.propertyObjectList.values)
		///    {
		///        if (bdoid.objectType == OBJECT_TYPE.ANALOG_INPUT) foundOIDs.Add(bdoid);
		///        if (bdoid.objectType == OBJECT_TYPE.ANALOG_OUTPUT) foundOIDs.Add(bdoid);
		///    }
		///
		///    if (foundOIDs.Count == 0) {
		///        this.MarkDiagnosticOptional("Cannot find any exposed object to get property from, marking optional");
		///        return;
		///    }
		///</code>
		///</example>
		///
		public void MarkDiagnosticOptional(string comment = "Support for this service/object/property is optional and not supported in this device. Ignoring test") {
			// Uses the same ignored notification as MarkDiagnosticIgnore, so the result counts as
			// diagnosticMarkedOptional.
			MarkDiagnostic(new diagNotificationIgnore(this), comment);
		}

		/// <summary>
		/// Adds a note pointing the user to the device profile settings; WrappedExecute uses it
		/// after gate failures.
		/// </summary>
		public void MarkDiagnosticRightClick() {
			MarkDiagnosticNote("   Right-click [HERE] to set (or confirm) the IUT BIBB Profile, or right-click the Device icon above in this tree, select 'Device Settings', and then 'Profile Detail'.");
		}
		public void MarkDiagnosticSkippingTest(string comment) {
			MarkDiagnostic(new diagNotificationSkipping(this), comment);
		}
		/// <summary>
		/// Resets the level to not tested without touching the tree or the log.
		/// </summary>
		public void MarkDiagnosticCleared() {
			this.diagNotificationLevel = new diagNotificationNotTested();
		}


		///<summary>
		///<c>MarkDiagnosticSuccessOrFailed</c> marks the diagnostic as passed or failed
		///</summary>
		///<param name="success">Diagnostic passes</param>
		public void MarkDiagnosticSuccessOrFailed(bool success) {
			if (success) {
				this.MarkDiagnosticSuccess();
			} else {
				this.MarkDiagnosticFailed("Test Failed.");
			}
		}

		/// <summary>
		/// Success carries no comment text: s is only logged, so it never appears on the tree node.
		/// </summary>
		public void MarkDiagnosticSuccess(string s = null) {
			if (s != null) Log(s);
			MarkDiagnostic(new diagNotificationSuccess());
		}

		/// <summary>
		/// Colours the node blue on the UI thread while the run is in progress; the next mark that
		/// is not a note replaces the colour.
		/// </summary>
		public void MarkDiagnosticBusy() {
			if (displayTreeNode != null) {
				shadowTreeViewDevices.TreeViewOnUI2.Invoke(new Action(() => this.displayTreeNode.BackColor = Color.DodgerBlue));
			}
		}

		/// <summary>
		/// Shared time budget in seconds, compared with every estimate above. It defaults to 0
		/// until assigned, and while it is 0 any positive estimate exceeds it.
		/// </summary>
		public static int durationLimit;
	}
}
