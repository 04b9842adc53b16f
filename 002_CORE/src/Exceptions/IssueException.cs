/*
 * Exception shaped like ClientException, with an optional client name, but with no Fill helper.
 */
using System;

namespace CORE.Exceptions {
    public class IssueException:Exception {
        public string ClientName { get; set; }

       
        public IssueException() {

        }
        public IssueException(string message) : base(
           message) {
        }

        public IssueException(string message, Exception inner) : base(
           message, inner) {
        }

        /// <summary>
        /// Only this overload sets ClientName; the other constructors leave it null.
        /// </summary>
        public IssueException(string clientName, string message, Exception inner) : base(
          message, inner) {
            this.ClientName = clientName;
          
        }
    }
}
