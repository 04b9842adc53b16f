using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Xml.Serialization;
using System.Xml.Serialization.Advanced;

namespace CORE
{
    public static class Extensions
    {
        public static string StripMask(this string value)
        {
            // Removes dashes, parentheses, spaces and dots only, so "(555) 123-4567" becomes
            // "5551234567"; a null value throws.
            value = value.Replace("-", "").Replace(")", "").Replace("(", "").Replace(" ", "").Replace(".", "");
            return value;
        }

        /// <summary>
        ///     Case insensitive property selector..
        /// </summary>
        ///
        /// <param name="jo">           The jo to act on. </param>
        /// <param name="propertyName"> Name of the property. </param>
        ///
        /// <returns>   A JToken. </returns>
        public static JToken Get(this JObject jo, string propertyName)
        {
            if (jo.ContainsKey(propertyName))
            {
                return jo[propertyName];
            }

            // Throws on an empty property name, since the first character is read.
            var newName = ToLowerCamelCase(propertyName);

            if (jo.ContainsKey(newName))
            {
                return jo[newName];
            }

            newName = ToTitleCase(propertyName);
            if (jo.ContainsKey(newName))
            {
                return jo[newName];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        ///     Case insensitive property setter
        /// </summary>
        ///
        /// <param name="jo">           The jo to act on. </param>
        /// <param name="propertyName"> Name of the property. </param>
        /// <param name="value">        The value. </param>
        public static void Set(this JObject jo, string propertyName, JToken value)
        {
            if (jo.ContainsKey(propertyName))
            {
                jo[propertyName] = value;
                return;
            }

            var newName = ToLowerCamelCase(propertyName);

            if (jo.ContainsKey(newName))
            {
                jo[newName] = value;
                return;
            }

            newName = ToTitleCase(propertyName);
            if (jo.ContainsKey(newName))
            {
                jo[newName] = value;
                return;
            }
            else
            {
                jo.Add(propertyName, value);
            }
        }

        /// <summary>
        ///     Converts first character to lower Case
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string ToLowerCamelCase(this string text)
        {
            // Only the first character changes: "FirstName" becomes "firstName". Empty text
            // throws.
            return char.ToLowerInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        ///     Converts the text to Title Case
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string ToProperCase(this string text)
        {
            // Uses the thread's current culture, so results can differ between machines with
            // different culture settings.
            var textInfo = Thread.CurrentThread.CurrentCulture.TextInfo;
            // The text is lowered first so words already in capitals are also title-cased: "JOHN
            // SMITH" becomes "John Smith".
            return textInfo.ToTitleCase(text.ToLower());
        }

        /// <summary>
        ///     Converts first character to Title Case
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string ToTitleCase(this string text)
        {
            // Only the first character changes: "firstName" becomes "FirstName". Empty text
            // throws.
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        public static T DefaultIfNull<T>(this T? obj, T defaultValue = default(T))
            where T : struct
        {
            return obj != null ? obj.GetValueOrDefault() : defaultValue;
        }

        /// <summary>
        /// Returns the innermost exception
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static Exception GetInnerException(this Exception ex)
        {
            var returnException = ex;
            // Follows the InnerException chain to its end; with no inner exception the same
            // instance is returned.
            while (returnException.InnerException != null)
                returnException = returnException.InnerException;
            return returnException;
        }

        public static string EnumToString(this System.Enum obj)
        {
            // Returns null for a value that matches no named member, such as a combined flags
            // value.
            return System.Enum.GetName(obj.GetType(), obj);
        }

        /// <summary>
        /// Converts a date to the user timezone
        /// </summary>
        /// <param name="dateTime"></param>
        /// <param name="userTimeZone"></param>
        /// <returns></returns>
        public static DateTime ToUserTimeZone(this DateTime dateTime, string userTimeZone)
        {
            try
            {
                if (string.IsNullOrEmpty(userTimeZone))
                    return dateTime;
                // MinValue is passed through so empty dates are not shifted to a value that cannot
                // be shown.
                if (dateTime == DateTime.MinValue)
                    return dateTime;

                var userOffset = DateTimeOffset.Parse(userTimeZone.Replace("'", ""));

                // Local or unspecified kinds are first taken to UTC on this machine's zone. For
                // example, 12:00 UTC with an offset of "+02:00" gives 14:00.
                var universalDateTime = dateTime.ToUniversalTime();
                return universalDateTime + userOffset.Offset;
            }
            catch (Exception ex)
            {
                return dateTime;
            }
        }

        public static DateTime AdjustUserTimeZone(this DateTime dateTime, string userTimeZone)
        {
            return dateTime.ToUserTimeZone(userTimeZone);
        }

        /// <summary>
        /// Subtracts the user timezone offset from a date
        /// </summary>
        /// <param name="dateTime"></param>
        /// <param name="userTimeZone"></param>
        /// <returns></returns>
        public static DateTime ReduceUserTimeZone(this DateTime dateTime, string userTimeZone)
        {
            try
            {
                if (string.IsNullOrEmpty(userTimeZone))
                    return dateTime;
                if (dateTime == DateTime.MinValue)
                    return dateTime;

                var userOffset = DateTimeOffset.Parse(userTimeZone.Replace("'", ""));

                // A date of unspecified kind is the user's own time, so this machine's zone is not
                // applied to it.
                var universalDateTime = dateTime.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dateTime, DateTimeKind.Utc) : dateTime.ToUniversalTime();
                return universalDateTime - userOffset.Offset;
            }
            catch (Exception ex)
            {
                return dateTime;
            }
        }
    }
}
