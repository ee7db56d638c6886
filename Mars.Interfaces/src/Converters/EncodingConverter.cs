/*
 * Converts Encoding objects to and from JSON text, writing the web name and reading by name,
 * display name or code page, with UTF-8 as the fallback whenever no installed encoding matches.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Mars.Interfaces.Model.Converters
{
    internal class EncodingConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value,
            JsonSerializer serializer)
        {
            if (value is Encoding encoding)
            {
                writer.WriteValue(encoding.WebName);
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType,
            object existingValue, JsonSerializer serializer)
        {
            // Only string tokens are looked up, so a null or a numeric token such as 65001 yields
            // UTF-8 without any code page check.
            if (!(reader.Value is string encodingString))
            {
                return Encoding.UTF8;
            }


            // Matching ignores case on all three fields and the first listed encoding that fits
            // any of them wins, so "UTF-8" finds the entry named "utf-8".
            EncodingInfo encodingInfo = Encoding.GetEncodings().FirstOrDefault(info =>
                string.Equals(info.Name, encodingString,
                    StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(info.DisplayName, encodingString,
                    StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(info.CodePage.ToString(), encodingString,
                    StringComparison.CurrentCultureIgnoreCase));

            return encodingInfo is null ? Encoding.UTF8 : encodingInfo.GetEncoding();
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Encoding);
        }
    }
}
