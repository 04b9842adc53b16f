/*
 * Carries a shared report key and the password for opening a shared link.
 */
namespace CORE.RequestAndResponses
{
    public class ShareReportLinkRequest
    {
        public string Key { get; set; }
        public string Password { get; set; }
    }
}
