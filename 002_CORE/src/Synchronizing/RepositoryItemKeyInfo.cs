/*
 * Carries a client key to record for a repository item; Title builds names like
 * "000-Jobs-SetClientKey-42" from RepoName and Key.
 */
namespace CORE.Synchronizing
{
    public class RepositoryItemKeyInfo
    {
        public string RepoName { get; set; }
        public string ClientName { get; set; }
        public string Key { get; set; }
        public string ClientKey { get; set; }
        public string Title => "000-" + RepoName + "-SetClientKey-" + Key;
        public string JournalFilePath { get; set; }
    }
}
