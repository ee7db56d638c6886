/*
 * Maps serialization-format names in JSON to SerializationType values and writes values back as
 * lower-cased enum names. Reading lower-cases the token and checks five alias lists in a fixed
 * order; any non-null word that fits none of them becomes JsonString, while a null token stays
 * null.
 */
using System;
using System.Linq;
using Mars.Interfaces.Model.Options;
using Newtonsoft.Json;

namespace Mars.Interfaces.Model.Converters
{
    public class SerializationTypeConverter : JsonConverter
    {
        private static readonly string[] MessagePackBinaryFormat =
        {
            "binary", "msgpack", "msgpck", "messagepack"
        };

        /// <summary>
        /// The bare word "compressed" sits in this list, so it selects compressed MessagePack
        /// rather than compressed JSON.
        /// </summary>
        private static readonly string[] MessagePackBinaryCompressedFormat =
        {
            "binary-compressed", "msgpack-compressed", "compressed"
        };

        private static readonly string[] JsonFormat =
        {
            "json", "json-output", "jsondocument", "json-format", "jsonformat", "json-document"
        };

        private static readonly string[] JsonCompressedFormat =
        {
            "jsoncompressed", "json-compressed", "compressed-json", "compressedjson"
        };
        
         private static readonly string[] BsonFormat =
        {
            "bson", "bson-output", "bsonformat", "bson-format", "bson-document"
        };

        public override void WriteJson(JsonWriter writer, object value,
            JsonSerializer serializer)
        {
            if (value is SerializationType type)
            {
                serializer.Serialize(writer, type.ToString().ToLower());
                return;
            }

            serializer.Serialize(writer, value);
        }

        public override object ReadJson(JsonReader reader, Type objectType,
            object existingValue, JsonSerializer serializer)
        {
            // Only a null token gives null; an empty string is non-null, matches no alias and
            // falls through to the JsonString default.
            if (reader.Value != null)
            {
                // Input and aliases are both lower-cased, so "MsgPack" becomes "msgpack" and
                // selects MessagePackBinary.
                string value = reader.Value.ToString().ToLower();

                if (MessagePackBinaryFormat.Any(s => Equals(s.ToLower(), value)))
                {
                    return SerializationType.MessagePackBinary;
                }

                if (MessagePackBinaryCompressedFormat.Any(s => Equals(s.ToLower(), value)))
                {
                    return SerializationType.MessagePackCompressed;
                }

                if (JsonFormat.Any(s => Equals(s.ToLower(), value)))
                {
                    return SerializationType.JsonString;
                }

                if (JsonCompressedFormat.Any(s => Equals(s.ToLower(), value)))
                {
                    return SerializationType.JsonStringCompressed;
                }
                
                if (BsonFormat.Any(s => Equals(s.ToLower(), value)))
                {
                    return SerializationType.BsonDocument;
                }

                // Unknown non-null text, such as "yaml", or a number token like 1 read as "1",
                // falls back to JSON strings instead of failing.
                return SerializationType.JsonString;
            }

            return null;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(SerializationType);
        }
    }
}
