/*
 * Carries a repository name, a field name and a value for a uniqueness check, plus a current key.
 */
namespace CORE.Repositories {
    public class UniqueCheckRequest {
        public string RepositoryName { get; set; }
        public string FieldName { get; set; }
        public object FieldValue { get; set; }
        public string CurrentKey { get; set; }


    }
}
