/*
 * Writes a run's status log as timestamped lines in a Logs folder beside the executable, nesting
 * sections with braces and dot indentation, then on finish copies it to a file whose name records
 * success or error. Callers begin with StartNew or the constructor, bracket work with BeginBranch
 * and EndBranch, log through LogError, LogEvent or LogMessage, and end with FinishLog. Each entry
 * is also passed to CurrentSyncInfo when one is set. Errors are posted to Slack by default, using
 * static settings loaded once from a JSON file. A WebClient subclass here keeps cookies and a
 * timeout across requests.
 */
using CORE.Interfaces;
using CORE.Settings;
using CORE.Synchronizer.Slack;
using CORE.Synchronizing;
using LWP.Business;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace CORE.Synchronizer
{
    public class StatusLogger:ILogManager
    {

        /// <summary>
        /// Shared by all instances and filled lazily by Settings on first use.
        /// </summary>
        private static SynchronizerSettings _settings;
        public CORE.Settings.LogSettings LoggingSettings { get; set; }

        /// <summary>
        /// Full status file path; the Logs folder is created on every read, so writes still succeed
        /// if the folder is removed during a run.
        /// </summary>
        string StatusFileLocation
        {
            get
            {
                if (!Directory.Exists(LogPath)) { Directory.CreateDirectory(LogPath); }
                return Path.Combine(LogPath, StatusFileName);
            }
        }

        private static string settingsPath
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CORE.Synchronizer.Settings.Json");
            }
        }

        /// <summary>
        /// Loads the settings file from the executable's folder the first time it is read, then
        /// returns the cached object for the rest of the process.
        /// </summary>
        private static SynchronizerSettings Settings
        {
            get
            {
                if (_settings == null)
                    _settings = JSON.LoadFromFile<SynchronizerSettings>(settingsPath);

                return _settings;
            }            
        }
                

        /// <summary>
        /// Set by every LogError and cleared by StartNew; FinishLog uses it to choose the error or
        /// success file name.
        /// </summary>
        public bool HasError { get; set; }

        public string LogPath
        {
            get
            {
                return AppPath + "\\Logs";
            }
        }

        string AppPath
        {
            get
            {
                // CodeBase is a file URI, and GetDirectoryName turns it into a path starting with
                // file:\ (Windows) or file: (Mono); removing that prefix leaves a plain folder path.
                string fullPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
                if (fullPath.StartsWith("file:"))
                    fullPath = fullPath.Substring(5).TrimStart('\\');

                return fullPath;
            }
        }
        /// <summary>
        /// Resets the per-run state: status file name, error flag and open branches. Calling it
        /// after construction switches the status file back to ProcessingNOW.log, replacing the
        /// name given to the constructor.
        /// </summary>
        public void StartNew()
        {
            StatusFileName = "ProcessingNOW.log";
            HasError = false;
            Branches = new List<string>();
            if (!Directory.Exists(LogPath)) { Directory.CreateDirectory(LogPath); }
        }

        string StatusFileName { get; set; } = "Testing_" + DateTime.Now.ToString("yyyydd_hh") + ".log";
        public List<string> Branches { get; set; } = new List<string>();
        public SynchronizeProcessInfo CurrentSyncInfo { get; set; } = null;
        private object locker = new object();

        /// <summary>
        /// StartNew runs first so that its default file name does not overwrite the one supplied
        /// here.
        /// </summary>
        public StatusLogger(string fileName)
        {
            StartNew();
            StatusFileName = fileName;
        }

        /// <summary>
        /// The header and opening brace are written before the branch is added, so they carry the
        /// parent's indentation.
        /// </summary>
        public void BeginBranch(string branchName)
        {
            var messages = new List<string>();
            messages.Add(branchName + " **********");
            messages.Add("{");

            LogIt(messages);
            Branches.Add(branchName);
        }
        /// <summary>
        /// Closes open branches from the innermost outward until it reaches branchName, writing one
        /// closing brace for each. With A, B and C open, EndBranch("B") writes two braces and
        /// leaves only A; an unknown name closes every branch.
        /// </summary>
        public void EndBranch(string branchName)
        {
            for (int i = Branches.Count - 1; i >= 0; i--)
            {
                string currBranch = Branches[i];
                // Removing the branch before logging gives its closing brace the same indentation
                // as its header.
                Branches.RemoveAt(i);
                LogIt("}");

                if (currBranch == branchName)
                    return;
            }
        }
        private string Prefix()
        {
            // Four dots per open branch, so two open branches give a prefix of eight dots.
            return new string('.', Branches.Count * 4);
        }

        public void LogError(Exception exp)
        {
            this.LogError(exp.ToString(), true);
        }
        /// <summary>
        /// Writes the message between banner lines, marks the run as failed, posts to Slack unless
        /// told not to, and forwards the message to CurrentSyncInfo; a null message is logged as an
        /// empty line.
        /// </summary>
        public void LogError(string message, bool reportToSlack=true)
        {
            var errs = new List<string>();
            errs.Add("********************ERROR***************************");
            errs.Add(message ?? "");
            errs.Add("****************************************************");
            HasError = true;
            LogIt(errs);
            if(reportToSlack)
                AddToSlack(message);

            if (CurrentSyncInfo != null)
                CurrentSyncInfo.LogError(message, (Exception)null);
        }

        public void LogEvent(string message, bool reportToSlack = false)
        {
            LogIt(message);
            if (reportToSlack)
                AddToSlack(message);

            if (CurrentSyncInfo != null)
                CurrentSyncInfo.LogEvent(message);

        }
        /// <summary>
        /// Like LogEvent, but it never posts to Slack.
        /// </summary>
        public void LogMessage(string message)
        {
            LogIt(message);
            if (CurrentSyncInfo != null)
                CurrentSyncInfo.LogEvent(message);

        }

        /// <summary>
        /// Through the interface, events are never posted to Slack and errors always are.
        /// </summary>
        void ILogger.LogEvent(string message)
        {
            this.LogEvent(message, false);
        }

        void ILogger.LogError(string message)
        {
            this.LogError(message, true);
        }
        /// <summary>
        /// Ends the run in order: removes old success copies, closes all branches, writes the
        /// closing line, copies the status file under a name that records the outcome, then deletes
        /// the original.
        /// </summary>
        public void FinishLog()
        {
            this.CleanUpLogs();
            string fileName = "SyncService.CurrentLog";
            // Error copies carry the time, as in SyncService.CurrentLog.<ddMMMyy HHmm>.ERROR.txt,
            // so they accumulate; a success copy always gets the fixed name
            // SyncService.CurrentLog.Success.
            if (HasError)
                fileName += $".{DateTime.Now.ToString("ddMMMyy HHmm")}.ERROR.txt";
            else
                    fileName += ".Success";

            // Closing the outermost branch also closes every branch nested inside it.
            if(Branches.Count>0)
                this.EndBranch(Branches[0]);

            LogIt("Process Ended!");
            string destinationFile = Path.Combine(LogPath, fileName);
            // An existing copy is replaced; if it cannot be deleted, the copy goes to the first
            // free name among "(1) - name", "(2) - name" and so on.
            if (File.Exists(destinationFile))
            {
                try
                {
                    lock (locker)
                        File.Delete(destinationFile);
                }
                catch
                {
                    int num = 1;
                    while (File.Exists(destinationFile))
                    {
                        string newFileName = $"({num}) - {fileName}";
                        destinationFile = Path.Combine(LogPath, newFileName);
                        num++;
                    }
                }
            }
            File.Copy(StatusFileLocation, destinationFile);
            // Failures here are swallowed, so FinishLog does not throw once the copy has been
            // made.
            try
            {
                lock (locker)
                    File.Delete(StatusFileLocation);
            }
            catch { }
        }
        /// <summary>
        /// Deletes every *.Success file, numbered copies included, so a successful run normally
        /// leaves only its own success copy; files that cannot be deleted are skipped.
        /// </summary>
        private void CleanUpLogs()
        {

            string[] successLogs = Directory.GetFiles(LogPath, "*.Success");
            foreach(var log in successLogs)
            {
                try
                {
                    lock (locker)
                        File.Delete(log);
                }
                catch { }
            }
        }

        private void LogIt(string message)
        {
            LogIt(new List<string> { message });
        }
        /// <summary>
        /// All lines from one call share a single timestamp and indentation prefix, and the lock
        /// stops this instance's appends from interleaving.
        /// </summary>
        private void LogIt(List<string> messages)
        {
            //insert date and time stamp
            var prefix = $"[{DateTime.Now.ToString("ddMMMyy HHmm")}]\t{Prefix()}";

            var logged = new List<string>();
            foreach (var message in messages)
            {
                var logMessage = prefix + message;
                logged.Add(logMessage);
            }

            lock (locker)
                File.AppendAllLines(StatusFileLocation, logged);
        }

        /// <summary>
        /// This method will post a slack message whenever an error is captured.
        /// </summary>
        /// <returns></returns>
        public static void AddToSlack(string postMessage)
        {
            // Returns quietly when posting is switched off in the shared settings. The sender
            // shown is SlackUserName, or CoreAPILocation when no user name is set.
            try
            {
                //only post if its enabled
                if (!Settings.SlackPostable)
                    return;

                var client = new Slack.SlackClient(Settings.SlackHook, Settings);
                var who = Settings.CoreAPILocation;
                if (!string.IsNullOrEmpty(Settings.SlackUserName))
                    who = Settings.SlackUserName;

                string message = $"> `{who}` \n ```{postMessage}```";
                // The post runs on a pool thread and is not awaited, so logging never waits on the
                // network; the surrounding catch covers only the setup.
                Task.Run(() => client.PostMessage(message, Settings.SlackUserName, Settings.SlackChannelName));
            }
            catch
            {

            }
        }

        public static void SendEmail(EmailItem email)
        {
        }
    }
    class SyncSystemInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public IClientSynchronizer Synchronizer { get; set; }
        public bool IsOnline { get; set; }
    }

    /// <summary>
    /// Applies Timeout and one CookieContainer to every request, so cookies set by one response are
    /// sent with later requests. It also accepts gzip and deflate responses.
    /// </summary>
    public class WebClientEx : WebClient
    {
        public WebClientEx() : this(new CookieContainer())
        {

        }
        public WebClientEx(CookieContainer cookies) : base()
        {
            this.CookieContainer = cookies;
        }
        /// <summary>
        /// Copied to each request's Timeout, in milliseconds; 100 seconds, as for any WebRequest,
        /// until set.
        /// </summary>
        public int Timeout { get; set; } = 100000;
        public CookieContainer CookieContainer { get; set; }
        protected override WebRequest GetWebRequest(Uri address)
        {
            var r = base.GetWebRequest(address);
            r.Timeout = this.Timeout;
            if (r is HttpWebRequest)
            {
                (r as HttpWebRequest).CookieContainer = this.CookieContainer;
            }

            HttpWebRequest wr = (HttpWebRequest)r;
            wr.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
            return wr;
        }
    }
}
