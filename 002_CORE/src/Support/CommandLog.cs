namespace CORE.Support
{
    using CORE.Interfaces;
    using LWP.Business;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;

    public class CommandLog : ILogger
    {
        /// <summary>
        /// True while ReadInFile restores state, so each restored setter does not rewrite the file
        /// on its own.
        /// </summary>
        private bool _skip;
        private string FileName { get; set; }
        private string FilePath { get; set; }

        private string LogDirectory
        {
            get
            {
                return AppPath();
            }
        }

        public string CommandName { get; set; }
        /// <summary>
        /// Setting Arguments, Progress or Status calls SaveLog at once, so the file's head shows
        /// the latest state after each change.
        /// </summary>
        public Dictionary<string, string> Arguments
        {
            get
            {
                return _args;
            }
            set
            {
                _args = value;
                SaveLog();
            }
        }
        public string Progress
        {
            get
            {
                return _progress;
            }
            set
            {
                _progress = value;
                SaveLog();
            }
        }

        public string Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
                SaveLog();
            }
        }


        private ILogger OtherLogger { get; set; }

        public void SetOtherLogger(ILogger logger)
        {
            OtherLogger = logger;
        }

        private Dictionary<string, string> _args = new Dictionary<string, string>();
        private string _status;
        private string _progress;

        /// <summary>
        /// DateStarted is overwritten from a restored pending file; DateFinished stays at
        /// DateTime.MaxValue until Finish.
        /// </summary>
        public DateTime DateStarted { get; set; } = DateTime.Now;
        public DateTime DateFinished { get; set; } = DateTime.MaxValue;

        private CommandLog() { }

        public static CommandLog Start(string commandName)
        {
            var cl = new CommandLog();

            cl.CommandName = commandName;
            // The underscore and ".Pending" mark an unfinished run; Finish renames the file to
            // "name.Complete", so a later Start for the same name finds no pending file and begins
            // fresh.
            cl.FileName = "_" + commandName + ".Pending";

            if (!Directory.Exists(cl.LogDirectory))
                Directory.CreateDirectory(cl.LogDirectory);

            cl.FilePath = Path.Combine(cl.LogDirectory, cl.FileName);

            // Must run after FilePath is set: it writes the head and marker, so the banner lines
            // that follow are appended below them.
            cl.ReadInFile();

            cl.WriteToLog("=======================================================");
            cl.WriteToLog("*" + DateTime.Now.ToString() + "*");
            cl.WriteToLog("=======================================================");

            return cl;
        }

        private void ReadInFile()
        {
            var json = string.Empty;
            if (File.Exists(FilePath))
            {
                using (StreamReader sr = new StreamReader(FilePath))
                {
                    string line;

                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.StartsWith("/***"))
                        {
                            break;
                        }

                        json = json + "\n" + line;
                    }
                }

                _skip = true;
                // A pending file with no JSON or broken JSON, as an interrupted write leaves it,
                // has no state to restore; the command starts afresh and keeps its log lines.
                CommandLog tempCommandLog = null;
                // While the temporary instance is filled in, its setters call SaveLog, which
                // returns because that instance has no FilePath.
                try { tempCommandLog = JSON.Deserialize<CommandLog>(json); } catch (Newtonsoft.Json.JsonException) { }
                if (tempCommandLog != null)
                {
                    Progress = tempCommandLog.Progress;
                    DateStarted = tempCommandLog.DateStarted;
                    Status = tempCommandLog.Status;
                    Arguments = tempCommandLog.Arguments;
                }
            }
            // One save after restoring writes the recovered state; on a first run it creates the
            // file.
            _skip = false;
            SaveLog();
        }

        private string AppPath()
        {
            // On Windows a CodeBase folder of "file:\C:\app" becomes "C:\app".
            var codebase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
            // CodeBase is a URI, so its folder starts with "file:\" (Windows) or "file:" (Mono)
            // and that prefix is removed to get a path.
            if (codebase.StartsWith("file:")) codebase = codebase.Substring(5).TrimStart('\\');

            return codebase;
        }

        private void SaveLog()
        {
            if (_skip)
                return;

            if (string.IsNullOrEmpty(FilePath))
                return;

            var list = new List<string>();
            var saveRest = false;
            if (File.Exists(FilePath))
            {
                using (StreamReader sr = new StreamReader(FilePath))
                {
                    string line;

                    while ((line = sr.ReadLine()) != null)
                    {
                        // Lines are collected only after the first marker line; the marker itself
                        // is dropped because it is written anew.
                        if (saveRest)
                            list.Add(line);

                        if (line.StartsWith("/***"))
                            saveRest = true;
                    }
                }
            }

            // DumpToFile replaces the whole file, which is why the log lines were read out first;
            // the marker then goes after a blank line, followed by the saved lines.
            JSON.DumpToFile(this.FilePath, this);
            WriteToLog("\n/***");
            WriteToLog(list);
        }

        public void Finish()
        {
            // This last SaveLog records the finish time in the head before the footer is appended.
            DateFinished = DateTime.Now;
            SaveLog();

            WriteToLog("+++++++++++++++++++++++++++++++++++++++++++++++++++++++");
            WriteToLog($"*FINISHED: {DateFinished}");
            WriteToLog("+++++++++++++++++++++++++++++++++++++++++++++++++++++++");

            string newPath = Path.Combine(AppPath(), this.CommandName + ".Complete");

            if (File.Exists(newPath))
                File.Delete(newPath);

            WriteToLog("*/");
            File.Move(FilePath, newPath);
        }

        /// <summary>
        /// Writes a framed entry with the message and stack trace, then forwards to OtherLogger;
        /// errors from that logger are swallowed so they cannot stop the command.
        /// </summary>
        public void LogError(Exception exp)
        {
            var msg = new List<string>();

            msg.Add("**********************************************************************************************");
            msg.Add("ERROR " + DateTime.Now.ToString() + "\t ");
            msg.Add("**********************************************************************************************");
            msg.Add(exp.Message);
            msg.Add("STACK: " + exp.StackTrace);
            msg.Add("**********************************************************************************************");

            WriteToLog(msg);

            try
            {
               if(OtherLogger != null)
                OtherLogger.LogError(exp);
            }
            catch { }
        }

        public void LogError(string message)
        {
            var msg = new List<string>();

            msg.Add("**********************************************************************************************");
            msg.Add("ERR:  " + DateTime.Now.ToString() + "\t ");
            msg.Add("**********************************************************************************************");
            msg.Add(message);
            msg.Add("**********************************************************************************************");

            WriteToLog(msg);

            try
            {
                if (OtherLogger != null)
                    OtherLogger.LogError(message);
            }
            catch { }
        }

        /// <summary>
        /// Events and messages take one line each, tagged EVT or MES with the local time.
        /// </summary>
        public void LogEvent(string message)
        {
            WriteToLog("EVT:   " + DateTime.Now.ToString() + " \t " + message);


            try
            {
                if (OtherLogger != null)
                    OtherLogger.LogEvent(message);
            }
            catch { }
        }

        public void LogMessage(string message)
        {
            WriteToLog("MES:   " + DateTime.Now.ToString() + " \t " + message);
            try
            {
                if (OtherLogger != null)
                    OtherLogger.LogMessage(message);
            }
            catch { }
        }

        /// <summary>
        /// Appends straight to the file without touching the JSON head; AppendAllLines creates the
        /// file if it is absent.
        /// </summary>
        private void WriteToLog(string message)
        {
            System.IO.File.AppendAllLines(FilePath, new List<string>() { message });
        }

        private void WriteToLog(List<string> messages)
        {
            System.IO.File.AppendAllLines(FilePath, messages);
        }
    }
}
