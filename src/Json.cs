using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace RENNERIO.Dump
{
    /// <summary>
    /// JSON for settings, state and the cloud's answers, handed on to the framework's
    /// JavaScriptSerializer: objects come back as Dictionary&lt;string, object&gt;, arrays as
    /// object[], and large integers as long.
    /// </summary>
    public static class Json
    {
        private static JavaScriptSerializer Serializer()
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            // The default limit is too small for a large state.json.
            js.MaxJsonLength = int.MaxValue;
            return js;
        }

        public static object Parse(string text) { return Serializer().DeserializeObject(text); }

        public static string Write(object o) { return Serializer().Serialize(o); }

        /// <summary>A JSON string literal, quotes included.</summary>
        public static string Quote(string s) { return Serializer().Serialize(s); }

        public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }

        public static object[] Arr(object o) { return o as object[]; }

        private static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) ? v : null;
        }

        // A missing or null value gives "", 0 or false.
        public static string S(Dictionary<string, object> d, string key) { return Convert.ToString(Get(d, key), CultureInfo.InvariantCulture); }

        public static int I(Dictionary<string, object> d, string key) { return Convert.ToInt32(Get(d, key), CultureInfo.InvariantCulture); }

        public static long L(Dictionary<string, object> d, string key) { return Convert.ToInt64(Get(d, key), CultureInfo.InvariantCulture); }

        public static bool B(Dictionary<string, object> d, string key) { return Convert.ToBoolean(Get(d, key), CultureInfo.InvariantCulture); }
    }
}
