/*
 * Exception for client errors that can carry a client name. Fill builds one whose message gives
 * the source, the message and the error on separate lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CORE.Exceptions {
    public class ClientException: Exception {
        public string ClientName { get; set; }

        public ClientException() {

        }
        public ClientException(string message) : base(
           message) {
        }

        public ClientException(string message, Exception inner) : base(
           message, inner) {
        }

        /// <summary>
        /// The only constructor that sets ClientName; the others leave it null.
        /// </summary>
        public ClientException(string clientName, string message, Exception inner) : base(
          message, inner) {
            this.ClientName = clientName;
          
        }


        /// <summary>
        /// Joins three labeled lines with newlines, e.g. Fill("A", "b", "c") gives the lines "From:
        /// A", "Message: b" and "Error:   c"; ClientName stays null because the name goes only into
        /// the text.
        /// </summary>
        public static ClientException Fill(string clientName, string message, string errorMessage) {
            var lines = new List<string>();
            lines.Add("From:    " + clientName);
            lines.Add("Message: " + message);
            lines.Add("Error:   " + errorMessage);
            return new ClientException(string.Join("\n", lines.ToArray()));
        }
    }
}
