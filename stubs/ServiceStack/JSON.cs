// Stands in for ServiceStack.JSON.parse of the ServiceStack.Common package, which no registry here
// serves (ServiceStack.Text lacks it). VisBroadcastHub calls it; Newtonsoft.Json does the parsing.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStack
{
    /// <summary>
    /// Parses JSON text into plain objects.
    /// </summary>
    public static class JSON
    {
        /// <summary>
        /// An object becomes a Dictionary&lt;string, object&gt;, an array a List&lt;object&gt;, a scalar its value.
        /// </summary>
        public static object parse(string json)
        {
            using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
            return ToValue(JToken.ReadFrom(reader));
        }

        private static object ToValue(JToken token) => token switch
        {
            JObject obj => obj.Properties().ToDictionary(property => property.Name, property => ToValue(property.Value)),
            JArray array => array.Select(ToValue).ToList(),
            JValue value => value.Value,
            _ => null
        };
    }
}
