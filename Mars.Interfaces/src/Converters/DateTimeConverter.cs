/*
 * Reads JSON date strings into DateTime and DateTime? members. It first tries each pattern in
 * Formats.DateTimeFormats exactly, then a general invariant-culture parse, and throws a
 * JsonException when both fail; writing is switched off, so serialized dates keep the serializer's
 * default form.
 */
using System;
using System.Globalization;
using Mars.Common.Core;
using Newtonsoft.Json;

namespace Mars.Interfaces.Model.Converters
{
    internal class DateTimeConverter : JsonConverter
    {
        /// <summary>
        /// Because this is false, Json.NET does not route writes through WriteJson, which would
        /// only hand the value back to the serializer anyway.
        /// </summary>
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            if (reader.Value is null)
            {
                return null;
            }

            if (reader.Value is string value)
            {
                // Patterns are tried in list order and the first exact match wins, so an earlier
                // pattern takes precedence where two could read the same text; exact parsing uses
                // the current culture's names.
                foreach (string format in Formats.DateTimeFormats)
                {
                    if (DateTime.TryParseExact(value, format, DateTimeFormatInfo.CurrentInfo,
                        DateTimeStyles.None, out DateTime dateTimeObj))
                    {
                        return dateTimeObj;
                    }
                }

                if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out DateTime dateTime))
                {
                    return dateTime;
                }

                throw new JsonException($"Unable to parse \"{value}\" as a date.");
            }

            // A date the reader has already parsed is taken as it is; other non-string tokens, such
            // as numbers, give null rather than an error.
            return reader.Value as DateTime?;
        }
    }
}
