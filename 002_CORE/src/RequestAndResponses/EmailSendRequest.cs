/*
 * Request to send an email from a named template, with subject, recipient fields and the parameter
 * values for the template.
 */
using System.Collections.Generic;

namespace CORE.RequestAndResponses
{
    public class EmailSendRequest
    {
        public string Template { get; set; }
        public string Subject { get; set; }
        public string ToEmail { get; set; }
        public string ToFull { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
    }
}
