/*
 * Describes sharing reports by email: recipient addresses, a comment, report keys and a dictionary
 * of reports.
 */
using System.Collections.Generic;

namespace CORE.RequestAndResponses {
    public class ShareReportRequest {
        public List<string> Emails { get; set; }
        public string Comment { get; set; }
        public string Subject { get; set; }
        public List<string> Keys { get; set; }
        public Dictionary<string, string> Reports { get; set; }
    }
}
