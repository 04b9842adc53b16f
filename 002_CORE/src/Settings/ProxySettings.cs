/*
 * Proxy address and optional credentials that SafeConnector reads from ProxySettings.Json.
 */
namespace CORE.Settings
{
    public class ProxySettings
    {
        public virtual string Url { get; set; }
        public virtual string UserName { get; set; }
        public virtual string Password { get; set; }
    }
}
