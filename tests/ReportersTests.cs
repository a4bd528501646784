using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Reporters;
using Xunit;

namespace BACnet_Site_Auditor.Tests
{
    public class ReportersTests
    {
        static string LogText(string subdirectory, string name)
        {
            // The file name carries today's UTC date, so a run spanning midnight UTC looks for the
            // next day's file.
            string file = Path.Combine(Reports.applicationFileDirectory, Reports.diagnosticFileSubdirectory, string.Format(name + " - {0:yyyy.MM.dd}.txt", DateTime.UtcNow));
            return File.ReadAllText(file);
        }

        /// <summary>
        /// Empties the queue, so messages left by earlier tests are taken out along with this
        /// test's; the GUID tag picks out this test's own.
        /// </summary>
        static List<string> Drain(ReportQueue<string> queue)
        {
            List<string> items = new List<string>();
            while (queue.Count > 0)
            {
                items.Add(queue.Dequeue());
            }
            return items;
        }

        [Fact]
        public void MessagesReachTheirQueuesAndLogFiles()
        {
            // Developer mode keeps the panics from going out as debug datagrams (see
            // DebugDatagramTests).
            Reports.developerMode = true;
            string tag = Guid.NewGuid().ToString();

            Reports.MessagePanic("m9001 - panic " + tag);
            Reports.MessagePanic("m9001 - panic " + tag);
            Reports.MessageTodo("m9002 - later " + tag, ReleaseTarget.EVB);
            Reports.MessageTodo("m9003 - now " + tag, ReleaseTarget.CurrentTarget);
            List<string> panics = Drain(Reports.DiagnosticLogPanic);
            Assert.Single(panics, m => m.Contains("m9001 - panic " + tag));
            Assert.Single(panics, m => m.Contains("m9003 - now " + tag));
            Assert.DoesNotContain(panics, m => m.Contains("m9002 - later " + tag));

            Reports.MessageLog("m9004 - log " + tag);
            Assert.Contains(Drain(Reports.userLogMessageQueue), m => m.Contains("m9004 - log " + tag));

            string diagnosticLog = LogText(Reports.diagnosticFileSubdirectory, "Diagnostic Log");
            Assert.Contains("m9001 - panic " + tag, diagnosticLog);
            Assert.Contains("m9003 - now " + tag, diagnosticLog);
            Assert.DoesNotContain("m9002 - later " + tag, diagnosticLog);
            Assert.Contains("m9004 - log " + tag, LogText(Reports.userLogfileSubdirectory, Reports.userLogfileName));
        }

        [Fact]
        public void UnhandledExceptionHandlerIsInstalledOnceAndLogs()
        {
            Reports.AddUnhandledExceptionHandler();
            Reports.AddUnhandledExceptionHandler();
            // The event's backing field is named differently between runtimes, so both names are
            // tried.
            FieldInfo field = typeof(AppDomain).GetField("UnhandledException", BindingFlags.Instance | BindingFlags.NonPublic)
                ?? typeof(AppDomain).GetField("_unhandledException", BindingFlags.Instance | BindingFlags.NonPublic);
            Delegate handlers = (Delegate)field.GetValue(AppDomain.CurrentDomain);
            Delegate[] ours = handlers.GetInvocationList().Where(d => d.Method.DeclaringType == typeof(Reports)).ToArray();
            Assert.Single(ours);

            string tag = Guid.NewGuid().ToString();
            Reports.developerMode = false;
            Reports.noInternet = true;
            try
            {
                // Calling the handler directly exercises its logging without taking the process
                // down.
                ours[0].DynamicInvoke(null, new UnhandledExceptionEventArgs(new InvalidOperationException(tag), false));
            }
            finally
            {
                // Restored in finally so later tests keep their panics off the network; noInternet
                // stays true, unlike in DebugDatagramTests, where it is cleared to let datagrams
                // go.
                Reports.developerMode = true;
            }
            Assert.Contains("m2242 - Unhandled Exception System.InvalidOperationException: " + tag, LogText(Reports.diagnosticFileSubdirectory, "Diagnostic Log"));
        }
    }

    /// <summary>
    /// Run alone: the panics of tests running beside them would go out as debug datagrams too, while developerMode is off
    /// </summary>
    [CollectionDefinition("Debug datagrams", DisableParallelization = true)]
    public class DebugDatagramsCollection
    {
    }

    [Collection("Debug datagrams")]
    public class DebugDatagramTests
    {
        [Fact]
        public void APanicTooLongForADatagramIsCutShortAndLaterOnesStillGo()
        {
            // the debug datagrams go to the setting debugHost (127.0.0.1), port 502
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 502)))
            {
                // Receive throws after 5 s with nothing arriving, failing the test instead of
                // hanging it.
                listener.Client.ReceiveTimeout = 5000;
                string tag = Guid.NewGuid().ToString();
                Reports.developerMode = false;
                Reports.noInternet = false;
                try
                {
                    Reports.MessagePanic("m9005 - long " + tag + new string('x', 20000));
                    Reports.MessagePanic("m9006 - short " + tag);
                }
                finally
                {
                    // Restored before any receiving, so a failure below cannot leave other tests
                    // sending datagrams.
                    Reports.developerMode = true;
                    Reports.noInternet = true;
                }
                IPEndPoint from = null;
                string received = "";
                // Datagrams are joined until the short panic arrives. At least the start of the
                // long one must have arrived by then.
                while (!received.Contains("m9006 - short " + tag))
                {
                    received += Encoding.ASCII.GetString(listener.Receive(ref from));
                }
                Assert.Contains("m9005 - long " + tag, received);
            }
        }
    }
}
