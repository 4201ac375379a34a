using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace TelviVan
{
    /// <summary>JSON objects as dictionaries, read and written by the framework's JavaScriptSerializer.
    /// Every getter takes a dictionary that may be null.</summary>
    internal static class Json
    {
        /// <summary>Null for empty text, bad JSON or anything but an object.</summary>
        public static Dictionary<string, object> Read(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try { return new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        public static string Write(Dictionary<string, object> value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }

        static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static string Str(Dictionary<string, object> d, string key) { return Get(d, key) as string; }

        /// <summary>0 when missing or not a number.</summary>
        public static long Num(Dictionary<string, object> d, string key)
        {
            object v = Get(d, key);
            return v is int || v is long || v is decimal || v is double ? Convert.ToInt64(v) : 0;
        }

        public static bool Bool(Dictionary<string, object> d, string key) { return Get(d, key) as bool? == true; }

        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key) { return Get(d, key) as Dictionary<string, object>; }

        /// <summary>The array's items; empty when missing.</summary>
        public static IList Arr(Dictionary<string, object> d, string key) { return Get(d, key) as IList ?? new object[0]; }
    }
}
