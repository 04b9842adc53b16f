/*
 * Exception that can carry the JournalRecord involved, in its Journal property.
 */
using CORE.Synchronizing;
using System;

namespace CORE.Exceptions {
    public class JournalException : Exception {
        public JournalRecord Journal { get; set; }
        public JournalException() { }
        public JournalException(string message) : base(message) { }
        public JournalException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Sets Journal but takes no inner exception; every other constructor leaves Journal null.
        /// </summary>
        public JournalException(string message, JournalRecord journal) : base(message) {
            Journal = journal;
        }
    }
}
