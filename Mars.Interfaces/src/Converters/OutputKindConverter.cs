/*
 * Reads output-kind settings by lower-casing the JSON token and testing it against four alias
 * lists in turn, returning the kind of the first list that matches. Writing lower-cases the name
 * of an OutputTargetType value and passes any other value to the serializer unchanged.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Mars.Interfaces.Model.Converters
{
    /// <summary>
    /// Maps output-kind aliases, compared without case, to OutputKind values. Null gives
    /// OutputTargetType.None rather than an OutputKind; unknown text gives null (no kind).
    /// </summary>
    internal class OutputKindConverter : JsonConverter
    {
        /// <summary>
        /// Both the input and every alias are lower-cased before comparison, so the capitals in
        /// these lists do not matter; "FULLWITHIGNORED" matches "fullWithIgnored".
        /// </summary>
        private static readonly string[] FullOutputKeys =
        {
            "full", "default", "full_without_ignored"
        };

        private static readonly string[] FullOutputIncludingIgnored =
        {
            "fullOutputWithIgnored", "fullWithIgnored", "fullOutputWithIgnored",
            "includingIgnored", "fullIncludingIgnored"
        };

        private static readonly string[] DeltaKindKeys =
        {
            "delta", "deltaOutput"
        };

        private static readonly string[] ChangesKindKeys =
        {
            "changingOutput", "changes", "changesets"
        };

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is OutputTargetType type)
            {
                serializer.Serialize(writer, type.ToString().ToLower());
                return;
            }

            serializer.Serialize(writer, value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            if (reader.Value is null)
            {
                return OutputTargetType.None;
            }

            // Any token is turned into text first, so a number or boolean is compared by its
            // string form; true becomes "true" and matches no list, giving null.
            string value = reader.Value.ToString().ToLower();

            // Lists are tested in this order, so an alias placed in two lists resolves to the
            // earlier one.
            if (FullOutputKeys.Any(s => Equals(s.ToLower(), value)))
            {
                return OutputKind.Full;
            }

            if (FullOutputIncludingIgnored.Any(s => Equals(s.ToLower(), value)))
            {
                return OutputKind.FullWithIgnored;
            }

            if (DeltaKindKeys.Any(s => Equals(s.ToLower(), value)))
            {
                return OutputKind.Delta;
            }

            if (ChangesKindKeys.Any(s => Equals(s.ToLower(), value)))
            {
                return OutputKind.Changes;
            }

            return null;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(OutputTargetType);
        }
    }
}
