/*
 * Gives the program one set of Newtonsoft JSON options and builds helpers on them for strings,
 * files and object copies. The file helpers treat a name with no backslash as relative to the
 * calling assembly's folder. Deserialize sends JObject targets through DeserializeToCamelCase, so
 * their keys come back camel-cased like serialized output. After SetupDefaultJsonSettings runs,
 * plain JsonConvert calls such as the one in DeserializeJson use the same options.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Serialization.Advanced;
using CORE.Support;
using LWP.Business;

namespace LWP.Business
{
    /// <summary>
    /// ***** SERIALIZATION SETTINGS *****
    ///
    /// Camel case property names, indented output, ISO dates in UTC, dates read as DateTimeOffset.
    /// </summary>
    public static class JSON
    {
        /// <summary>
        /// Gives the folder of the assembly that called this getter; when DumpToFile or
        /// LoadFromFile calls it, that is the assembly holding this class.
        /// </summary>
        public static string CurrentAppPath
        {
            get
            {
                var asm = Assembly.GetCallingAssembly();
                string appPath = System.IO.Path.GetDirectoryName(asm.Location);
                // Strips a leading "file:\" (six characters), so "file:\C:\app" becomes "C:\app".
                if (appPath.StartsWith("file:\\", StringComparison.OrdinalIgnoreCase))
                    appPath = appPath.Substring(6);

                return appPath;
            }
        }

        /// <summary>
        /// Writes the object as JSON, replaces any existing file and creates its folder first; a
        /// bare name such as "state.json" lands in the assembly folder.
        /// </summary>
        public static void DumpToFile(string filePath, object storeObject)
        {
            if (!filePath.Contains("\\"))
                filePath = Path.Combine(CurrentAppPath, filePath);

            var path = System.IO.Path.GetDirectoryName(filePath);
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            File.WriteAllText(filePath, Serialize(storeObject));
        }

        public static T LoadFromFile<T>(string filePath)
        {
            if (!filePath.Contains("\\"))
                filePath = Path.Combine(CurrentAppPath, filePath);

            // A missing file is not an error: the caller gets default(T), which is null for
            // reference types.
            if (!File.Exists(filePath))
                return default(T);

            return Deserialize<T>(File.ReadAllText(filePath));
        }

        public static void DeleteFile(string filePath)
        {
            File.Delete(filePath);
        }

        public static void SetupDefaultJsonSettings()
        {
            // Makes later JsonConvert calls without explicit settings use this class's settings.
            JsonConvert.DefaultSettings = () => LWP.Business.JSON.SerializerSettings;
        }

        /// <summary>
        /// Builds a new settings object on each read, so a caller that changes one leaves the
        /// others untouched; reference loops are dropped instead of throwing.
        /// </summary>
        public static JsonSerializerSettings SerializerSettings
        {
            get
            {
                return new JsonSerializerSettings()
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver(),
                    Formatting = Newtonsoft.Json.Formatting.Indented,
                    DateFormatHandling =  DateFormatHandling.IsoDateFormat,
                    DateParseHandling = DateParseHandling.DateTimeOffset,
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                };
            }
        }

        /// <summary>
        /// Uses the same options except loop handling; DeserializeToCamelCase passes it so the
        /// resolver renames dictionary keys.
        /// </summary>
        public static JsonSerializer Serializer
        {
            get
            {
                return new JsonSerializer()
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver(),
                    Formatting = Newtonsoft.Json.Formatting.Indented,
                    DateFormatHandling = DateFormatHandling.IsoDateFormat,
                    DateParseHandling = DateParseHandling.DateTimeOffset,
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                };
            }
        }

        public static IFormatProvider FormatProvider
        {
            get
            {
                return new System.Globalization.CultureInfo("en-US");
            }
        }

        public static System.Globalization.CultureInfo Culture
        {
            get
            {
                return new System.Globalization.CultureInfo("en-US");
            }
        }

        public static T Deserialize<T>(string json)
        {
            // Binding straight into a JObject would keep the incoming key casing, so JObject
            // targets go through DeserializeToCamelCase instead.
            if(typeof(T) == typeof(JObject))
                return DeserializeToCamelCase<T>(json);

            return JsonConvert.DeserializeObject<T>(json, JSON.SerializerSettings);
        }

        public static T DeserializeToCamelCase<T>(string dataString)
        {
            // Text that does not start with "{", such as an array, a scalar or text with leading
            // whitespace, is deserialized directly with no renaming.
            if (!dataString.StartsWith("{"))
            {
                return JsonConvert.DeserializeObject<T>(dataString, JSON.SerializerSettings);
            }

            var jsonObj =   JObject.Parse(dataString);
            // The round trip through a dictionary lets the camel-case resolver rename the
            // top-level keys, so {"FirstName":"A"} becomes {"firstName":"A"}.
            var jsonObjCC = JObject.FromObject(jsonObj.ToObject<Dictionary<string,object>>(), JSON.Serializer);

            return jsonObjCC.ToObject<T>();
        }

        public static string Serialize(object objToSerialize)
        {
            return JsonConvert.SerializeObject(objToSerialize, SerializerSettings);
        }

        /// <summary>
        /// Uses the JsonConvert defaults, which match SerializerSettings only after
        /// SetupDefaultJsonSettings; with no target type, objects come back as JObject.
        /// </summary>
        public static object DeserializeJson(string jsonText)
        {
            return JsonConvert.DeserializeObject(jsonText);
        }

        public static TCloneObjectType CloneAs<TCloneObjectType>(object cloneObject)
        {
            // Copies by serializing to a JObject and binding that to the target type, so
            // properties match by name; a value that is not a JSON object, such as a list, makes
            // FromObject throw.
            var o = JObject.FromObject(cloneObject);
            return o.ToObject<TCloneObjectType>();
        }
    }
}
