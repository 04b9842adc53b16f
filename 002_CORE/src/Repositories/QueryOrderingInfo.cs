/*
 * Names a field to sort by and a direction string; the two factories fill in ASC or DESC.
 */
namespace CORE.Repositories
{
    public class QueryOrderingInfo
    {
        public string FieldName { get; set; }
        /// <summary>
        /// Free text: only the factories guarantee ASC or DESC, and setting it directly can store
        /// any value.
        /// </summary>
        public string Direction { get; set; }


        public static QueryOrderingInfo AcendingOrder(string fieldName)
        {
            var rt = new QueryOrderingInfo();
            rt.FieldName = fieldName;
            rt.Direction = "ASC";
            return rt;
        }

        public static QueryOrderingInfo DecendingOrder(string fieldName)
        {
            var rt = new QueryOrderingInfo();
            rt.FieldName = fieldName;
            rt.Direction = "DESC";
            return rt;
        }
    }
}
