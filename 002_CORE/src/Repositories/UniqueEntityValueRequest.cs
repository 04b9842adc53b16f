/*
 * Field name and value pair for a uniqueness check, with no repository or key.
 */
namespace CORE.Repositories {
    public class UniqueEntityValueRequest {
        public string FieldName { get; set; }
        public object FieldValue { get; set; }
    }
}
