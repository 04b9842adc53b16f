/*
 * Records one pass of synchronizing a journal: source and target repositories and keys, timing, a
 * timestamped log and error state. The constructor seeds the action and source key from the
 * journal. Each LogError overload sets HasError, and nothing in this class clears it again.
 */
using System;
using System.Collections.Generic;

namespace CORE.Synchronizing
{
    /// <summary>
    /// An instance of this class is passed into all steps in the loop of synchronizing. 
    /// It allows steps to pass data forward, add log information and capture stack traces in the event of an error.
    /// </summary>
    public class SynchronizeProcessInfo
    {
        public DateTime StartedStamp { get; set; } = DateTime.Now;
        public DateTime FinishStamp { get; set; }
        public bool HasError { get; set; } = false;
        public string From { get; set; }
        public string FromRepo { get; set; }
        public string FromKey { get; set; }
        public string To { get; set; }
        public string ToRepo { get; set; }
        public string ToKey { get; set; }
        public string SyncAction { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public string ClientKey { get; set; }
        public string Stack { get; set; }
        public List<string> Log { get; set; } = new List<string>();
        public JournalIndex CurrentJournal { get; set; }

        public SynchronizeProcessInfo( JournalIndex journal )
        {
            // A null journal is accepted: the null-conditional reads leave SyncAction and FromKey
            // null. StartedStamp is reassigned here to the construction time.
            CurrentJournal = journal;
            SyncAction = journal?.CrudAction;
            StartedStamp = DateTime.Now;
            FromKey = journal?.ItemKey;
        }

        public string StepName { get; set; }
        public object RequestObject { get; set; }
        public object ResponseObject { get; set; }

        public virtual void LogEvent( string message )
        {
            // Each entry is prefixed with the local time in the current culture's default DateTime
            // format, followed by " - ".
            Log.Add( DateTime.Now + " - " + message );
        }

        public virtual void LogError( string errorMessage, Exception ex = null )
        {
            HasError = true;
            Message = errorMessage;
            // Stack is replaced only when an exception is given, so an earlier trace survives a
            // later error that has only a message.
            if( ex != null ) Stack = ex.StackTrace;
            Log.Add( DateTime.Now + " - ERROR: " + errorMessage );
        }

        public virtual void LogError( string subject, string message )
        {
            HasError = true;
            Message = message;
            Subject = subject;
            Log.Add( DateTime.Now + " - ERROR: " + message );
        }

        /// <summary>
        /// Uses ex.Message as the error text and passes ex on so its stack trace is kept.
        /// </summary>
        public virtual void LogError( Exception ex ) { LogError( ex.Message, ex ); }
    }
}
