/*
 * Plain email message with sender, recipient, subject and body text.
 */
namespace CORE.Synchronizing
{
    public class EmailItem
    {
        public string To { get; set; }
        public string From { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
    }
}
