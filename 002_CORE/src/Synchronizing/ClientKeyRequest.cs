/*
 * Request body pairing a repository and client name with the client's key for an item.
 */
namespace CORE.Synchronizing
{
    public class ClientKeyRequest
    {
        public string RepositoryName { get; set; }
        public string ClientName { get; set; }
        public string ClientKey { get; set; }
    }
}
