/*
 * Watches a per-user queue folder for XPS files and runs an external print server process on each
 * finished job, logging each step to the Application event log. Main runs a minimized, borderless
 * form whose constructor sets up the shared static watcher and log. The watcher callbacks then do
 * all the work. The constructor must assign log before events are enabled, because every handler
 * writes through it. sentJobs remembers what was last sent for each file.
 */
namespace FileWatcher
{
    using System;
    using System.Collections.Generic;
    using System.Security.Permissions;
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Forms;

    public partial class FileWatcher : Form
    {
        /// <summary>
        /// Executable launched once per finished job, with the job's full path as its only
        /// argument.
        /// </summary>
        private static readonly string vchannelproc = @"C:\ProgramData\Zaldenor\PrintServer\EVCServer.exe";
        private static readonly FileSystemWatcher watcher = new FileSystemWatcher();
        private static readonly int EventId = 50001;
        private static EventLog log;
        /// <summary>
        /// Maps each full path to the UTC last-write time at which it was sent. Entries are never
        /// removed.
        /// </summary>
        private static readonly Dictionary<string, DateTime> sentJobs = new Dictionary<string, DateTime>();

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public FileWatcher()
        {
            log = new EventLog();
            log.Source = "Application";

            InitializeComponent();

            string queueLocation = @"C:\ProgramData\Zaldenor\print\queue";

            // Create a directory if it doesn't exist.
            Directory.CreateDirectory(queueLocation);

            string user = Environment.UserName;

            int sessionId = Process.GetCurrentProcess().SessionId;

            watcher.Path = queueLocation;
            // Only last-write changes raise Changed. Created, Deleted and Renamed still come from
            // directory events.
            watcher.NotifyFilter = NotifyFilters.LastWrite;
            // Example: for user "alice" the filter "*-alice.xps" matches "job1-alice.xps" but not
            // "job1-bob.xps", so each user's instance sees only that user's jobs.
            watcher.Filter = "*-" + user + ".xps";
            log.WriteEntry("Monitoring jobs for user " + user, EventLogEntryType.Information, EventId);

            //event handlers
            watcher.Changed += new FileSystemEventHandler(OnChanged);
            watcher.Created += new FileSystemEventHandler(OnChanged);
            watcher.Deleted += new FileSystemEventHandler(OnChanged);
            watcher.Renamed += new RenamedEventHandler(OnRenamed);

            // Enabled last, after all handlers are attached, so no early event is missed.
            watcher.EnableRaisingEvents = true;
            Console.ReadLine();
        }

        private static void OnChanged(object source, FileSystemEventArgs e)
        {

            switch (e.ChangeType)
            {
                case WatcherChangeTypes.Created:
                    log.WriteEntry(String.Format("File created for printing: {0}, {1}", e.FullPath, e.ChangeType),
                        EventLogEntryType.Information, EventId);
                    break;
                case WatcherChangeTypes.Changed:
                    log.WriteEntry("File was modified.", EventLogEntryType.Information, EventId);

                    DateTime lastWrite = File.GetLastWriteTimeUtc(e.FullPath);
                    // One write can raise several Changed events. The file is sent only when it
                    // opens for shared reading and its last-write time differs from the recorded
                    // one. Example: two events that both read 10:00:05 send once, and a rewrite at
                    // 10:02:00 sends again.
                    if (!IsLocked(e.FullPath) && !(sentJobs.TryGetValue(e.FullPath, out DateTime sent) && sent == lastWrite))
                    {
                        sentJobs[e.FullPath] = lastWrite;
                        //All PDL writing has ended, file is no longer locked. Now print.
                        log.WriteEntry("File is no longer locked. Send to Virtual Channel", EventLogEntryType.Information,
                            EventId);
                        ExecuteCommand(vchannelproc, e.FullPath);
                    }

                    break;

                case WatcherChangeTypes.Deleted:
                case WatcherChangeTypes.Deleted | WatcherChangeTypes.Created:
                case WatcherChangeTypes.Renamed:
                    break;
                default:
                    {
                        break;
                    }
            }
        }

        // Log a file rename.
        private static void OnRenamed(object source, RenamedEventArgs e)
        {
            log.WriteEntry("File: " + e.OldFullPath + " renamed to " + e.FullPath, EventLogEntryType.Information,
                EventId);
        }

        public static void ExecuteCommand(string command, string arg)
        {
            ProcessStartInfo ProcessInfo;
            Process Process;
            ProcessInfo = new ProcessStartInfo(command);
            ProcessInfo.CreateNoWindow = true;
            // Quoting keeps a path with spaces as a single argument. A null or empty argument is
            // passed unchanged.
            ProcessInfo.Arguments = string.IsNullOrEmpty(arg) ? arg : "\"" + arg + "\"";
            ProcessInfo.UseShellExecute = false;
            ProcessInfo.RedirectStandardError = true;
            ProcessInfo.RedirectStandardOutput = true;
            log.WriteEntry("Sending file to PrintServer.", EventLogEntryType.Information, EventId);
            Process = Process.Start(ProcessInfo);
            // Both redirected streams are drained asynchronously, so neither pipe fills and stalls
            // the child while WaitForExit blocks.
            Process.OutputDataReceived += (sender, data) => { Console.WriteLine("PrintServer output>> " + data.Data); };
            Process.BeginOutputReadLine();
            Process.ErrorDataReceived += (sender, data) => { Console.WriteLine("PrintServer Error>> " + data.Data); };
            Process.BeginErrorReadLine();
            // Blocks the watcher callback until the print server exits.
            Process.WaitForExit();
            log.WriteEntry("File sent.", EventLogEntryType.Information, EventId);
        }

        private static bool IsLocked(string path)
        {
            try
            {
                // With FileShare.Read, the open throws IOException while another handle has write
                // access. The handle is closed at once. Other exception types are not caught and
                // propagate.
                using (File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                }
                return false;
            }
            catch (IOException)
            {
                log.WriteEntry("File is locked by printer.", EventLogEntryType.Information, EventId);
                return true;
            }
        }
    }

    public class Watcher
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FileWatcher());
        }
    }
}
