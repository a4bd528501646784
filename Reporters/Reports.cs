using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Net.Sockets;
using System.Collections.Generic;

namespace Reporters
{
    public static class Reports
    {
        /// <summary>
        /// Appended to the unhandled-exception panic text so the report shows which application
        /// failed; stays Unspecified unless set.
        /// </summary>
        public static ApplicationID applicationID = ApplicationID.Unspecified;
        /// <summary>
        /// When true, SendDebugString sends nothing, MessageTodo escalates to MessagePanic,
        /// MessageLog echoes to the console and unhandled exceptions call Debugger.Break.
        /// </summary>
        public static bool developerMode;
        /// <summary>
        /// When true, SendDebugString returns without sending; file and queue logging are
        /// unaffected.
        /// </summary>
        public static bool noInternet;
        public static Reporters.FormPacketLog packetLogForm;
        public static string recentCheckpoint = null;        

        #region spit message files to your hard drive in case connectivity/comm support send by email is down
        // logfile types
        // Diagnostic logs are for developer use
        // User logs are for display to the user
        // System logs are for use by the application

        // base name for each log file type, log files are suffixed with a timestamp.
        private const string errorLogfileName = "Diagnostic Log";
        public static ReportQueue<string> userLogMessageQueue = new ReportQueue<string>();
        internal static ReportQueue<string> systemLogMessageQueue = new ReportQueue<string>();

        // support for spitting messages to issue-specific channels
        internal static ReportQueueManager milestoneMessages = new ReportQueueManager(false);
        public static ReportQueue<string> DiagnosticLogTodo = new ReportQueue<string>();
        public static ReportQueue<string> DiagnosticLogProtocol = new ReportQueue<string>();
        public static ReportQueue<string> DiagnosticLogPanic = new ReportQueue<string>();
        /// <summary>
        /// Receives MessageLog text without indentation and every MessageNotify text.
        /// </summary>
        internal static ReportQueue<string> DiagnosticLogLog = new ReportQueue<string>();

        public static string helpLinkNeat = "LanvoRix.zendesk.com";
        public static string helpLink = @"https://lanvorix.zendesk.com/anonymous_requests/new";

        private static List<string> todoList = new List<string>();

        //file system path to save hard copy of log files
        public static string diagnosticLogfileDirectory
        {
            // While no override is set the path is rebuilt and the directory created on each read
            // rather than cached, so the folder reappears if deleted.
            get
            {
                if (_diagnosticLogfileDirectory == null)
                {
                    string dirname = Path.Combine(applicationFileDirectory, Reports.diagnosticFileSubdirectory);
                    Directory.CreateDirectory(dirname);
                    return dirname;
                }
                else
                {
                    return _diagnosticLogfileDirectory;
                }
            }
            set
            {
                // Assigning null returns to the default under the application directory; a
                // non-null value is returned as is, and LogGenericMessageToFile creates it before
                // writing.
                _diagnosticLogfileDirectory = value;
            }
        }
        private static string _diagnosticLogfileDirectory = null;

        private static string userSettingsSubdirectory = "Settings";
        public static string userLogfileSubdirectory = "User Logs";
        public static string diagnosticFileSubdirectory = "Diagnostic Logs";
        public static string userLogfileName = "User Log";

        public static string userLogfileDirectory
        {
            get
            {
                string dirname = Path.Combine(applicationFileDirectory, Reports.userLogfileSubdirectory);
                Directory.CreateDirectory(dirname);
                return dirname;
            }
        }

        public static string applicationFileDirectory
        {
            get
            {
                // Personal is the user's documents folder, so ProductName "App" yields
                // Documents\App, created if missing; every directory property here builds on this
                // one.
                var myPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Application.ProductName);
                Directory.CreateDirectory(myPath);
                return myPath;
            }
        }

        public static string settingsFileDirectory
        {
            get
            {
                string dirname = Path.Combine(applicationFileDirectory, Reports.userSettingsSubdirectory);
                Directory.CreateDirectory(dirname);
                return dirname;
            }
        }
        #endregion
        public static FormDebug dbform;
        public static OurDelegates ourDelegates;
        internal static int messageLogStep = 0;
        static MessageLogDelegate messageLogDelegates;


    
        static bool dontRecurse = false;
        #region meta log api
        public static void Initialize(Form mainForm)
        {
            // instantiate a log window for ourselves
            dbform = new FormDebug(mainForm);
            // puts control over to the external UI code
            ourDelegates = new OurDelegates();

            // stay hidden
            dbform.WindowState = FormWindowState.Minimized;
            // Show followed by Hide creates the form's window while leaving it hidden from the
            // user.
            dbform.Show();
            dbform.Hide();
        }

        public static void LVClear(ListView listView1)
        {
            listView1.Items.Clear();
        }

        public static void LVSetup(ListView listView1, string title)
        {
            // Clear removes columns as well as items, so setup can be rerun with a new title.
            listView1.Clear();
            listView1.Columns.Add(title);

            listView1.View = View.Details;

            // A width of -2 makes the ListView size the single column automatically.
            listView1.Columns[0].Width = -2;
        }

        public static void LVAdd(ListView lvtoProcess, string message)
        {
            // Caps the list near a thousand lines: with 1001 items the oldest is dropped, the two
            // notice lines are inserted on top and the new item appended, leaving 1003; the next
            // overflow removes from the top again, taking the old notice lines first before they
            // are re-inserted.
            int maxitems = 1000;

            if (lvtoProcess.Items.Count > maxitems)
            {
                while (lvtoProcess.Items.Count >maxitems)
                {
                    lvtoProcess.Items.RemoveAt(0);
                }

                lvtoProcess.Items.Insert(0," ");
                lvtoProcess.Items.Insert(0, ".... earlier items removed, see logfiles for full history ....");

         
            }

            ListViewItem item = new ListViewItem(message);
            lvtoProcess.Items.Add(item);

            // Scrolls so the newest line is visible.
            lvtoProcess.Items[lvtoProcess.Items.Count - 1].EnsureVisible();
        }
        #endregion

        #region Modern Message API (todo, panic, protocol)

        public static void MessageTodo(string msg, ReleaseTarget target)
        {
            if(target != ReleaseTarget.CurrentTarget)
                return;
            MessageTodo(msg);
        }

        public static void MessageTodo(string msg, DateTime deadline)
        {
            // Nothing happens before the deadline; after it, every call goes to MessagePanic,
            // whose deduplication limits repeats to the file log.
            if(DateTime.Now > deadline)
            {
                Reports.MessagePanic("Todo: " + msg + " - Deadline was " + deadline.ToString());
            }
        }

        public static void MessageTodo(string msg)
        {
            if (developerMode)
            {
                Reports.MessagePanic(msg);
                return;
            }
            // make sure that nobody calls TODO twice for the same thing
            if (todoList.Contains(msg))
                return;
            // The text is remembered before the file, UDP and queue writes, so a second call with
            // the same text does nothing at all.
            todoList.Add(msg);

            // log to file
            Reports.LogDiagnosticMessageToFile(msg);

            // ping back to home base
            SendDebugString(MESSAGE_TYPE.Notification, msg);

            // notify our local debug form
            Reports.DiagnosticLogTodo.myEnqueue(msg + Environment.NewLine);
        }
        
                
        public static void MessageTodoBecauseSomeoneInTheFieldGotHere(string msg, DateTime suppressUntil)
        {
            // Before suppressUntil, compared in UTC, the call does nothing; afterwards it reports
            // like the overload below with no exception.
            if (DateTime.UtcNow < suppressUntil)
                return;
            MessageTodoBecauseSomeoneInTheFieldGotHere(msg,(Exception)null);
        }

        public static void MessageTodoBecauseSomeoneInTheFieldGotHere(string msg, Exception ex = null)
        {
            // The file always receives the full text with checkpoint and exception, but the queue
            // and UDP report are deduplicated on msg alone in the list shared with MessagePanic,
            // so the same msg with a different exception is sent only once.
            string fullmsg = "";

            if (recentCheckpoint != null)
            {
                fullmsg += "At checkpoint: " + recentCheckpoint + " " + Environment.NewLine;
            }

            fullmsg += msg;

           if(ex!=null)
               fullmsg += " " + ex.ToString();
            fullmsg += Environment.NewLine + Environment.NewLine;

            // log to file
            Reports.LogErrorMessageToFile(fullmsg);

            // make sure that nobody calls TODO twice for the same thing
            if (panicList.Contains(msg))
                return;

            panicList.Add(msg);

            // notify our local debug form
            Reports.DiagnosticLogPanic.myEnqueue(fullmsg);

            // ping back to home base
            Reports.SendDebugString(MESSAGE_TYPE.Panic, fullmsg);
        }



        // log to file
        public static void LogErrorMessageToFile(string msg)
        {
            Reports.LogGenericMessageToFile(msg, Reports.diagnosticFileSubdirectory, errorLogfileName);
        }

        // log to file
        public static void LogUserMessageToFile(string msg)
        {
            Reports.LogGenericMessageToFile(msg, Reports.userLogfileSubdirectory, Reports.userLogfileName, false);
        }

        /// <summary>
        /// One lock shared by user and diagnostic logs, so even writes to different files wait for
        /// each other.
        /// </summary>
        static Object keepFileSafe = new object();
        /// <summary>
        /// Appends one line to "&lt;fileName&gt; - yyyy.MM.dd.txt" in diagnosticLogfileDirectory,
        /// the date taken in UTC so a new file starts each UTC day; failures opening or writing the
        /// file are swallowed.
        /// </summary>
        private static void LogGenericMessageToFile(string msg, string subdir, string fileName, bool showApplication = true)
        {
            // you will corrupt log files (and program bad things may happen) if multiple threads wantonly write to the same log file.
            lock(keepFileSafe)
            { 
                // make sure we have a directory
                Directory.CreateDirectory(Reports.diagnosticLogfileDirectory);

                string logfileName = Path.Combine(Reports.diagnosticLogfileDirectory,
                                                  String.Format(fileName + " - {0:yyyy.MM.dd}" + ".txt", DateTime.UtcNow)
                                            );
                try 
                { 
                    StreamWriter file;
                    file = new StreamWriter(logfileName, true);

                    try { 
                        string stringToLog;
                        // With showApplication the line carries the product name and short version
                        // before the message; user logs omit them. Timestamps are UTC with
                        // milliseconds.
                        stringToLog = showApplication ? String.Format("{0:yyyy-MM-dd HH:mm:ss.fff}: {1}", DateTime.UtcNow, Application.ProductName + " " + productVersion + " " + msg) : String.Format("{0:yyyy-MM-dd HH:mm:ss.fff}: {1}", DateTime.UtcNow, msg);

                        file.WriteLine(stringToLog);
                    }
                    catch (Exception) { }
                    finally
                    {
                        // Close runs even if the write fails, releasing the file before the lock
                        // is given up.
                        file.Close();
                    } 
                } catch { }

            }
        }
        #endregion

        #region "Panic" message API
        public static void MessagePanic(string message, Exception ex)
        {
            // The exception's ToString, including its stack trace, follows the message after a
            // colon.
            MessagePanic(message + ": " + ex.ToString());
        }

        public static void MessagePanic(Exception ex)
        {
            MessagePanic(ex.ToString());
        }

        /// <summary>
        /// Chosen only when format arguments are given; a single string resolves to the plain
        /// overload below.
        /// </summary>
        public static void MessagePanic(string msga, params object[] parameters)
        {
            MessagePanic(String.Format(msga, parameters));
        }
        
        public static void MessagePanic(string panicmessage)
        {
            // The checkpoint prefix is part of the deduplication key, so the same text reported at
            // a different checkpoint counts as new.
            string fullmsg ="";

            if (recentCheckpoint != null)
            {
                fullmsg += "At checkpoint: " + recentCheckpoint + Environment.NewLine;
            }
            fullmsg+=panicmessage + Environment.NewLine + Environment.NewLine;
            
            // log to file
            Reports.LogErrorMessageToFile(fullmsg);

            // make sure we dont double up our error loggin
            if (panicList.Contains(fullmsg))
                return;
            // First-seen panics go over UDP outside developer mode and to the panic queue inside
            // it, never both.
            panicList.Add(fullmsg);

            // notify our local debug form
            if (!Reports.developerMode)
                Reports.SendDebugString(MESSAGE_TYPE.Panic, fullmsg);
            else
                Reports.DiagnosticLogPanic.myEnqueue(fullmsg);
        }

        public static List<string> panicList = new List<string>();
        public static void MessagePanicClear()
        {
            panicList.Clear();
        }
        #endregion
        #region protocol (view only) API
        public static void MessageProtocol(string message)
        {
            // Until Initialize creates the debug form, protocol messages are dropped entirely,
            // including from the user log queue.
            if (dbform == null)
                return;
            dbform.AddProtocol(message);
            Reports.userLogMessageQueue.myEnqueue(message + Environment.NewLine + Environment.NewLine);
        }

        public static void MessageProtocol(string message, Exception ex)
        {
            MessageProtocol(message + ": " + ex.ToString());
        }
        #endregion
        #region "Log" (loggable) API
        public static void MessageLogStepIn()
        {
            // Each level indents MessageLog output by three spaces.
            Reports.MessageLogStep(+3);
        }
        public static void MessageLogStepOut()
        {
            Reports.MessageLogStep(-3);
        }

        public static void MessageLogStep(int stepsize)
        {
            messageLogStep += stepsize;
            // Clamped at zero so unbalanced step-outs cannot give negative indentation; stepping 3
            // then -6 gives 0, not -3.
            if (messageLogStep < 0)
                messageLogStep = 0;
        }

        static Stack<int> stepstack = new Stack<int>();
        public static void MessageLogStepPush(int stepsize)
        {
            // Saves the current depth so MessageLogStepPop restores it exactly, whatever steps
            // happened in between.
            stepstack.Push(messageLogStep);
            Reports.MessageLogStep(stepsize);
        }
        public static void MessageLogStepPop()
        {
            // Popping with nothing pushed resets indentation to zero rather than throwing.
            if (stepstack.Count == 0)
            {
                messageLogStep = 0;
            }
            else
                messageLogStep = stepstack.Pop();
        }
        #region message api for notifications
        public static void MessageNotify(string message)
        {
            // log to file
            Reports.LogErrorMessageToFile(message);

            Reports.DiagnosticLogLog.myEnqueue(message);

            // ping back to home base
            SendDebugString(MESSAGE_TYPE.Notification, message);
        }
        #endregion
        public delegate void MessageLogDelegate(string message);
        public static void RegisterMessageLogDelegate(MessageLogDelegate newCallback)
        {
            // Delegates accumulate in a multicast chain; each MessageLog call invokes them in
            // registration order with the unindented message.
            messageLogDelegates += newCallback;
        }
        public static void MessageLog(string message, bool logDisplay = true, bool logRemote=false)
        {
            // Null messages are ignored before any sink sees them.
            if (message == null) return;

            // Indentation is messageLogStep spaces; after two MessageLogStepIn calls it is six.
            string spacestring = "";
            for (int i = 0; i < messageLogStep; ++i)
                spacestring += " ";

            if (developerMode)
            {
                Console.WriteLine(spacestring + message);
            }

            if (logDisplay)
            {
                Reports.userLogMessageQueue.myEnqueue(spacestring + message);
            }

            // log to file
            Reports.LogUserMessageToFile(spacestring + message);

            // The log queue, remote report and delegates get the text without indentation, while
            // console, display queue and file get it indented.
            Reports.DiagnosticLogLog.myEnqueue(message);

            if (logRemote)
            {
                // ping back to home base
                Reports.SendDebugString(MESSAGE_TYPE.Notification, message);
            }
            if (messageLogDelegates != null)
                messageLogDelegates(message);
        }

        /// <summary>
        /// Wraps a single message in one extra level; the step-out undoes the step-in unless the
        /// depth changes in between.
        /// </summary>
        public static void MessageLogStepOnce(string message, bool logDisplay = true, bool logRemote=false)
        {
            Reports.MessageLogStepIn();
            Reports.MessageLog(message, logDisplay,logRemote);
            Reports.MessageLogStepOut();
        }
        /// <summary>
        /// Pending configuration messages; nothing in Reports removes from it.
        /// </summary>
        public static Queue<string> DiagnosticLogConfig = new Queue<string>();
        public static void MessageConfig(string message)
        {
            // if the queue is longer than 20 items you didn't set up a rebooting loop
            if (DiagnosticLogConfig.Count > 20)
            {
                // The check is Count greater than 20, so 21 messages get queued; from then on
                // every call panics and drops its message, the panic itself deduplicated after the
                // first.
                Reports.MessagePanic("m0387 - no one is sinking config change queue");
            }
            else
                DiagnosticLogConfig.Enqueue(message);
        }
        #endregion





        public enum WM
        {
            WM_PAINT = 0x000F, WM_NCMOUSEMOVE = 0x00A0, WM_TIMER = 0x0113, WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201
        }

        /// <summary>
        /// The numeric value is written into byte 5 of each UDP report.
        /// </summary>
        public enum MESSAGE_TYPE
        {
            Notification =1,
            Panic=2,
            Startup=3

        }



        [Obsolete("Specify the type of message this is as the first parameter")]
        public static void SendDebugString(string msg)
        {
            // Messages sent through this overload are classed as panics.
            SendDebugString(MESSAGE_TYPE.Panic, msg);
        }

        public static string copyright
        { 
            get
            {
                // The end year is the current local year, computed on each read.
                return Application.ProductName + String.Format(" Copyright © 2009-{0} " + Application.CompanyName, DateTime.Now.Year.ToString());
            }
        }

        public static string productVersion
        {
            get
            {
                var items = Application.ProductVersion.Split('.');
                return "v" + items[0] + "." + items[1] + "." + items[2];
            }
        }

        public static void SendDebugString(Reports.MESSAGE_TYPE mt, string msg)
        {
            // reporters detects developer mode, ingores msg
            if (Reports.developerMode)
                return;
            if (Reports.noInternet)
                return;

            // the driver that processes application-specific debug messages has logic that uses Reports.MessagePanic, 
            // which means that bad things could happen without this protection
            if (dontRecurse)
                return;
            // Set here and cleared after the send, so any nested call during the send returns
            // without sending.
            dontRecurse = true;

            UdpClient c = new UdpClient();

            // Packet layout: five ASCII marker bytes, the message type at offset 5, the prefixed
            // text from offset 6, then a zero terminator.
            byte[] bytestosend = new byte[10000];

            Encoding.ASCII.GetBytes("Xylen", 0, 5, bytestosend, 0);
            bytestosend[5] = (byte)mt;

            var prefix = Application.ProductName + " " + productVersion + " ";
            // ASCII encodes one byte per character, so size is the character count written, at
            // most 9993 to leave room for the terminator; non-ASCII characters become '?'.
            var size = Encoding.ASCII.GetBytes(prefix + msg, 0, Math.Min(prefix.Length + msg.Length, bytestosend.Length - 7), bytestosend, 6);
            bytestosend[6 + size] = 0;

            // The datagram is size plus seven bytes of header and terminator, capped at 1200: a
            // 100-character text sends 107 bytes, while a 2000-character text is cut to 1200 bytes
            // without its terminator. All send errors are swallowed.
            try
            {
                // send message to hardcoded destination host.
                c.Send(bytestosend, Math.Min(1200, size + 7), Properties.Settings.Default.debugHost, 502);
            }
            catch (SocketException)
            {
            }
            catch
            {
            }

            // Cleared only after the send returns or fails, so later reports go out again.
            dontRecurse = false;
        }

        public static void LogDiagnosticMessageToFile(string msg, params object[] mparams)
        {
            // Without arguments the text is written as is, so braces in it never reach
            // String.Format.
            if (mparams.Length == 0)
            {
                LogGenericMessageToFile(msg, Reports.diagnosticFileSubdirectory, errorLogfileName);
            }
            else
            {
                LogGenericMessageToFile(String.Format(msg, mparams), Reports.diagnosticFileSubdirectory, errorLogfileName);
            }
        }

        private static void WriteLibpcapFileHeader(Stream file)
        {
            BinaryWriter bw = new BinaryWriter(file);
            // BinaryWriter writes little-endian, so the magic lands byte-swapped on disk, which
            // pcap readers use to detect the file's byte order.
            bw.Write(0xA1B2C3D4);   // the APPROVED pcap HEADER
            bw.Write((UInt16)2);            // major version 2
            bw.Write((UInt16)4);            // minor version 4
            bw.Write((Int32)0);             // timestamp is just set to 0
            bw.Write((UInt32)0);            // timestamp resolution is zero - you get to choose sec, usec or nsec
            bw.Write((UInt32)65535);        // max packet size is that of a uint16
            bw.Write((UInt32)165);          // fixed link type 165, BACnet MS/TP... we could pick a better match probably
        }
       
        private static void WriteLibpcapFilePacket(Stream file, byte[] bytes, int len, int from, int to)
        {
            BinaryWriter bw = new BinaryWriter(file);
            bw.Write((UInt32)0);                            // timestamp (sec)
            bw.Write((UInt32)0);                            // timestamp (usec) - or nsec - you get to choose
            // Captured and original lengths are equal: eight framing bytes before the payload and
            // two after, so a 20-byte payload is recorded as 30.
            bw.Write((UInt32)(len + 8 /* Ethernet Frame Header */ + 2 /* TCP HEADER */));    // length of packet
            bw.Write((UInt32)(len + 8 /* Ethernet Frame Header */ + 2 /* TCP HEADER */));    // length of packet
            bw.Write((Byte)(0x55));                         // 01010101
            bw.Write((Byte)(0xFF));                         // 11111111
            bw.Write((Byte)(0x06));                         // 00000110
            bw.Write((Byte)(to));                           // destination id          
            bw.Write((Byte)(from));                         // source id
            // The payload length is written high byte first.
            bw.Write((Byte)(len >> 8));                     // MSB of length
            bw.Write((Byte)(len & 0xff));                   // LSB of length
            bw.Write((Byte)0);                              // version... if extensions added
            bw.Write(bytes, 0, len);                        // packet            
            bw.Write((UInt16)0);                            // checksum of successful packet

        }
        static string captureFilename = null;

        public static void WriteLibpcapFile(byte[] bytes, int len, int from, int to)
        {
            if (captureFilename == null)
            {
                // The first call fixes the capture file name, stamped with the current UTC file
                // time, and CreateNew throws rather than overwrite an existing file; later calls
                // append records without a header.
                captureFilename = "c:\\temp\\pcapfile" + DateTime.UtcNow.ToFileTime() + ".pcap";
                FileStream file = new FileStream(captureFilename, FileMode.CreateNew);
                WriteLibpcapFileHeader(file);
                WriteLibpcapFilePacket(file, bytes, len, from, to);
                file.Close();
            }
            else
            {
                FileStream file = null;
                try
                {
                    file = new FileStream(captureFilename, FileMode.Append);
                    WriteLibpcapFilePacket(file, bytes, len, from, to);
                }
                finally
                {
                    if (file != null)
                    {
                        file.Close();
                    }
                }
            }
        }


        private static void MyUnhandledHandler(Object sender, UnhandledExceptionEventArgs e)
        {
            string str = e.ExceptionObject.ToString();

            // The stack trace is printed to the console only for ArgumentOutOfRangeException; for
            // other types extrainfo is null and an empty line is written.
            string extrainfo = (e.ExceptionObject as System.ArgumentOutOfRangeException)?.StackTrace.ToString();
            Console.WriteLine(extrainfo);

            if (developerMode) 
                Debugger.Break();

            // Goes through MessagePanic, so the report is logged, deduplicated and sent or queued
            // like any panic.
            Reports.MessagePanic("m2242 - Unhandled Exception " + str + " - " + Reports.applicationID);
        }

        // keeps track of this exception handling callback 
        public static void AddUnhandledExceptionHandler()
        {
            AppDomain threadAppDomain = System.Threading.Thread.GetDomain();
            AppDomain consoleLogAppDomain = AppDomain.CurrentDomain;


            UnhandledExceptionEventHandler u = new UnhandledExceptionEventHandler(MyUnhandledHandler);

            // Removing before adding keeps one subscription even if this is called repeatedly,
            // because delegates for the same static method compare equal.
            consoleLogAppDomain.UnhandledException -= u;
            consoleLogAppDomain.UnhandledException += u;



        }
    }
}
