/*
 * Describes one condition on a named field: an operator from FilterOperators plus its operand
 * values. Each static factory makes a new instance, sets FieldName and Operator, and adds zero,
 * one or two values to the list the property initializer has already created. OrFilter can link
 * one more condition of the same type, and Clone gives a shallow copy.
 */
using System;
using System.Collections.Generic;
using CORE.Repositories.Enums;

namespace CORE.Repositories
{
    public class QueryFieldFilterInfo
    {
        public static QueryFieldFilterInfo Contains(string fieldName, object singleValue)
        {
            QueryFieldFilterInfo rt = new QueryFieldFilterInfo();
            rt.FieldName = fieldName;
            rt.Operator = FilterOperators.Contains;
            rt.Values.Add(singleValue);
            return rt;
        }

        /// <summary>
        /// Adds one value, as EqualsValue and Contains do; only the operator differs.
        /// </summary>
        public static QueryFieldFilterInfo NotEqualsValue(string fieldName, object singleValue)
        {
            QueryFieldFilterInfo rt = new QueryFieldFilterInfo();
            rt.FieldName = fieldName;
            rt.Operator = FilterOperators.NotEqual;
            rt.Values.Add(singleValue);
            return rt;
        }

        public static QueryFieldFilterInfo EqualsValue(string fieldName, object singleValue)
        {
            QueryFieldFilterInfo rt = new QueryFieldFilterInfo();
            rt.FieldName = fieldName;
            rt.Operator = FilterOperators.Equals;
            rt.Values.Add(singleValue);
            return rt;
        }

        /// <summary>
        /// Adds the start and then the end, so Values[0] is the start and Values[1] is the end;
        /// nothing checks that the start comes first.
        /// </summary>
        public static QueryFieldFilterInfo BetweenDates(string fieldName, DateTime startDate, DateTime EndDate)
        {
            QueryFieldFilterInfo rt = new QueryFieldFilterInfo();
            rt.FieldName = fieldName;
            rt.Operator = FilterOperators.Between;
            rt.Values.Add(startDate);
            rt.Values.Add(EndDate);
            return rt;
        }

        /// <summary>
        /// Takes a string rather than an object, as BeginsWith does, so only text can be matched by
        /// these two.
        /// </summary>
        public static QueryFieldFilterInfo EndsWith(string fieldName, string value)
        {
            QueryFieldFilterInfo rt = new QueryFieldFilterInfo();
            rt.FieldName = fieldName;
            rt.Operator = FilterOperators.EndWith;
            rt.Values.Add(value);
            return rt;
        }

        public static QueryFieldFilterInfo BeginsWith(string fieldName, string value)
        {
            QueryFieldFilterInfo rt = new QueryFieldFilterInfo();
            rt.FieldName = fieldName;
            rt.Operator = FilterOperators.StartWith;
            rt.Values.Add(value);
            return rt;

        }

        /// <summary>
        /// Uses the caller's list itself instead of copying it, so later changes to that list show
        /// up in the filter, and a null list leaves Values null.
        /// </summary>
        public static QueryFieldFilterInfo InValues(string fieldName, List<object> values)
        {
            QueryFieldFilterInfo rt = new QueryFieldFilterInfo();
            rt.FieldName = fieldName;
            rt.Operator = FilterOperators.Includes;
            rt.Values = values;
            return rt;

        }

        public static QueryFieldFilterInfo GreaterThanOrEqualsValue(string fieldName, object value)
        {
            QueryFieldFilterInfo rt = new QueryFieldFilterInfo();
            rt.FieldName = fieldName;
            rt.Operator = FilterOperators.GreaterEquals;
            rt.Values.Add(value);
            return rt;
        }

        public static QueryFieldFilterInfo LessThanOrEqualsValue(string fieldName, object value)
        {
            QueryFieldFilterInfo rt = new QueryFieldFilterInfo();
            rt.FieldName = fieldName;
            rt.Operator = FilterOperators.LessEquals;
            rt.Values.Add(value);
            return rt;
        }

        /// <summary>
        /// This factory and IsNull add no values, so Values stays empty.
        /// </summary>
        public static QueryFieldFilterInfo IsNotNull(string fieldName)
        {
            QueryFieldFilterInfo rt = new QueryFieldFilterInfo();
            rt.FieldName = fieldName;
            rt.Operator = FilterOperators.IsNotNull;
            return rt;
        }
        public static QueryFieldFilterInfo IsNull(string fieldName)
        {
            QueryFieldFilterInfo rt = new QueryFieldFilterInfo();
            rt.FieldName = fieldName;
            rt.Operator = FilterOperators.IsNull;
            return rt;
        }
        public string FieldName { get; set; }
        public FilterOperators Operator { get; set; }
        /// <summary>
        /// Starts as an empty list so the factories can call Add without creating it first.
        /// </summary>
        public List<object> Values { get; set; } = new List<object>();
        /// <summary>
        /// Null unless set; it holds another complete filter with its own field, operator and
        /// values.
        /// </summary>
        public QueryFieldFilterInfo OrFilter { get; set; }
        public string ColumnDisplayType { get; set; }

        /// <summary>
        /// MemberwiseClone copies one level deep, so the clone shares the same Values list and
        /// OrFilter object: adding a value through either shows in both, while setting FieldName or
        /// Operator on the clone leaves the original unchanged.
        /// </summary>
        public QueryFieldFilterInfo Clone()
        {
            return (QueryFieldFilterInfo)this.MemberwiseClone();
        }
    }
}
