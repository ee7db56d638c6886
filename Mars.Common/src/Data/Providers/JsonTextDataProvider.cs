/*
 * Parses JSON text into records: one for each object of a top-level array, or one for a single
 * top-level object. Each object is first converted recursively into plain .NET values.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mars.Common.Data.Providers
{
    /// <summary>
    /// Reads JSON text, an array of objects or one object, into a record per object. Nested objects
    /// become dictionaries and arrays lists.
    /// </summary>
    public class JsonTextDataProvider : IDataProvider<string>
    {
        public IEnumerable<IDomainData> Import(string source, InputConfiguration inputConfiguration = null)
        {
            // Date parsing is off, so date-like strings stay strings instead of becoming DateTime
            // values.
            using var reader = new JsonTextReader(new StringReader(source)) { DateParseHandling = DateParseHandling.None };
            var token = JToken.ReadFrom(reader);
            // Children<JObject> skips array items that are not objects; a top-level value that is
            // neither an array nor an object makes the cast throw.
            IEnumerable<JObject> objects = token is JArray array ? array.Children<JObject>() : new[] { (JObject) token };
            return objects
                .Select(item => (IDomainData) ProviderUtils.CreateRecord(
                    (IDictionary<string, object>) ToValue(item), inputConfiguration))
                .ToList();
        }

        private static object ToValue(JToken token)
        {
            return token switch
            {
                JObject item => item.Properties().ToDictionary(property => property.Name, property => ToValue(property.Value)),
                JArray array => array.Select(ToValue).ToList(),
                JValue value => value.Value,
                _ => token.ToString()
            };
        }
    }
}
