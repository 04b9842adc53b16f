/*
 * Holds the sender, subject and message text of an error report.
 */
namespace CORE
{
    public class ErrorLogInfo
    {
        public string From { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
    }
}
