using System;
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

        [Fact]
        public void MessagesReachTheirQueuesAndLogFiles()
        {
            Reports.developerMode = true;
            string tag = Guid.NewGuid().ToString();

            int panics = Reports.DiagnosticLogPanic.Count;
            Reports.MessagePanic("m9001 - panic " + tag);
            Reports.MessagePanic("m9001 - panic " + tag);
            Assert.Equal(panics + 1, Reports.DiagnosticLogPanic.Count);

            Reports.MessageTodo("m9002 - later " + tag, ReleaseTarget.EVB);
            Assert.Equal(panics + 1, Reports.DiagnosticLogPanic.Count);
            Reports.MessageTodo("m9003 - now " + tag, ReleaseTarget.CurrentTarget);
            Assert.Equal(panics + 2, Reports.DiagnosticLogPanic.Count);

            int userMessages = Reports.userLogMessageQueue.Count;
            Reports.MessageLog("m9004 - log " + tag);
            Assert.Equal(userMessages + 1, Reports.userLogMessageQueue.Count);

            string diagnosticLog = LogText(Reports.diagnosticFileSubdirectory, "Diagnostic Log");
            Assert.Contains("m9001 - panic " + tag, diagnosticLog);
            Assert.Contains("m9003 - now " + tag, diagnosticLog);
            Assert.DoesNotContain("m9002", diagnosticLog.Split('\n').Where(l => l.Contains(tag)).Aggregate("", (a, b) => a + b));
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
