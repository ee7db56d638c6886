/*
 * Reads time-unit names from JSON into TimeSpanUnit values through a fixed alias table, trying the
 * text exactly first and then in lower case, and hands every other token to the serializer.
 * Writing is passed straight to the serializer.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Mars.Interfaces.Model.Converters
{
    public class TimeSpanUnitConverter : JsonConverter
    {
        /// <summary>
        /// The dictionary uses the default case-sensitive comparer, which lets "M" mean months
        /// while "m" means minutes; keys meant to match in any case must be stored in lower case.
        /// </summary>
        private static readonly IDictionary<string, TimeSpanUnit> TimeSpanUnitsMapping = new Dictionary<string, TimeSpanUnit>
        {
            {"years", TimeSpanUnit.Years},
            {"year", TimeSpanUnit.Years},
            {"y", TimeSpanUnit.Years},
            {"months", TimeSpanUnit.Months},
            {"month", TimeSpanUnit.Months},
            {"M", TimeSpanUnit.Months},
            {"weeks", TimeSpanUnit.Weeks},
            {"week", TimeSpanUnit.Weeks},
            {"w", TimeSpanUnit.Weeks},
            {"days", TimeSpanUnit.Days},
            {"day", TimeSpanUnit.Days},
            {"d", TimeSpanUnit.Days},
            {"hours", TimeSpanUnit.Hours},
            {"hour", TimeSpanUnit.Hours},
            {"H", TimeSpanUnit.Hours},
            {"h", TimeSpanUnit.Hours},
            {"minutes", TimeSpanUnit.Minutes},
            {"minute", TimeSpanUnit.Minutes},
            {"m", TimeSpanUnit.Minutes},
            {"seconds", TimeSpanUnit.Seconds},
            {"second", TimeSpanUnit.Seconds},
            {"s", TimeSpanUnit.Seconds},
            {"milliseconds", TimeSpanUnit.Milliseconds},
            {"millisecond", TimeSpanUnit.Milliseconds},
            {"ms", TimeSpanUnit.Milliseconds},
            {"microseconds", TimeSpanUnit.Microseconds},
            {"microsecond", TimeSpanUnit.Microseconds}
        };

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }

        public override object ReadJson(JsonReader reader, Type objectType,
            object existingValue, JsonSerializer serializer)
        {
            if (reader.Value != null)
            {
                string value = reader.Value.ToString();

                // An empty string has no alias, so it goes straight to the serializer.
                if (string.IsNullOrEmpty(value))
                {
                    return serializer.Deserialize<TimeSpanUnit>(reader);
                }

                // The exact lookup must run before the lower-case one, or "M" would be lowered to
                // "m" and read as minutes.
                if (TimeSpanUnitsMapping.TryGetValue(value, out TimeSpanUnit unit))
                {
                    return unit;
                }

                // Catches capitalised forms of lower-case keys, so "Days" becomes "days" and "MS"
                // becomes "ms".
                if (TimeSpanUnitsMapping.TryGetValue(value.ToLower(), out TimeSpanUnit lowerCaseUnit))
                {
                    return lowerCaseUnit;
                }
            }

            // Null tokens, numbers and words absent from the table, such as "us", are handed to
            // the serializer.
            return serializer.Deserialize<TimeSpanUnit>(reader);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(TimeSpanUnit);
        }
    }
}
