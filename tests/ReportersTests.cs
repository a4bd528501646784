using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Reporters;
using Xunit;

namespace BACnet_Site_Auditor.Tests
{
    public class ReportersTests
    {
        static string LogText(string subdirectory, string name)
        {
            string file = Path.Combine(Reports.applicationFileDirectory, Reports.diagnosticFileSubdirectory, string.Format(name + " - {0:yyyy.MM.dd}.txt", DateTime.UtcNow));
            return File.ReadAllText(file);
        }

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
                ours[0].DynamicInvoke(null, new UnhandledExceptionEventArgs(new InvalidOperationException(tag), false));
            }
            finally
            {
                Reports.developerMode = true;
            }
            Assert.Contains("m2242 - Unhandled Exception System.InvalidOperationException: " + tag, LogText(Reports.diagnosticFileSubdirectory, "Diagnostic Log"));
        }
    }
}
