/*
 * Turns output-target settings in JSON into OutputTargetType values by lower-casing the token and
 * checking it against alias lists in a fixed order, and writes such values back as lower-cased
 * enum names. Every read yields a value: null, unmatched text and the explicit opt-out aliases all
 * give OutputTargetType.None, so an unknown word reads the same as an opt-out. These aliases are
 * separate from the processing-target converter's, so the same word, such as "postgres", can
 * select a different target there.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Mars.Interfaces.Model.Converters
{
    internal class OutputTargetConverter : JsonConverter
    {
        private static readonly string[] CsvOutputOptionKeys =
        {
            "csv", "csvOutput", "csv-output"
        };

        private static readonly string[] RedisOptionKeys =
        {
            "redis"
        };

        private static readonly string[] AscOutputOptionKeys =
        {
            "asc"
        };

        private static readonly string[] GeoJsonFileKeys =
        {
            "geojson", "geojson", "geo-json", "geo_json"
        };

        private static readonly string[] TripsOptionKeys =
        {
            "trips", "trajectories", "trajectory", "kepler"
        };

        private static readonly string[] KafkaOptionKeys =
        {
            "kafka", "kafka_stream", "kafka-stream", "kafka-broker"
        };

        private static readonly string[] PostgresOptionKey =
        {
            "postgres", "postgresdb", "postgressql", "npgsql", "postgres-db",
            "postgres-database", "postgresdatabase"
        };

        private static readonly string[] SqliteOptionKey =
        {
            "sqlite", "sqlitedb", "sqlite", "relational"
        };

        private static readonly string[] ManualOptionKey =
        {
            "manual", "manually"
        };

        /// <summary>
        /// The generic word "db" resolves to MongoDb because this list is checked before all
        /// others.
        /// </summary>
        private static readonly string[] PersistenceMongoOptionKeys =
        {
            "mongo", "mongodb", "mongo-db", "db", "mongodb_full"
        };

        /// <summary>
        /// A JSON false arrives as a boolean whose text is "False"; lower-casing gives "false",
        /// which this list maps to None.
        /// </summary>
        private static readonly string[] NoneOptionKeys =
        {
            "none", "None", "nothing", "false", "no", "nope"
        };

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is OutputTargetType type)
            {
                // The enum name is lower-cased before writing, so Csv is written as "csv".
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

            // The token is stringified and lower-cased, so "Kafka-Stream" becomes "kafka-stream"
            // and matches KafkaOptionKeys.
            string value = reader.Value.ToString().ToLower();

            if (PersistenceMongoOptionKeys.Any(s => Equals(s.ToLower(), value)))
            {
                return OutputTargetType.MongoDb;
            }

            if (NoneOptionKeys.Any(s => Equals(s.ToLower(), value)))
            {
                return OutputTargetType.None;
            }

            if (CsvOutputOptionKeys.Any(s => Equals(s.ToLower(), value)))
            {
                return OutputTargetType.Csv;
            }

            if (RedisOptionKeys.Any(s => Equals(s.ToLower(), value)))
            {
                return OutputTargetType.Redis;
            }

            if (AscOutputOptionKeys.Any(s => Equals(s.ToLower(), value)))
            {
                return OutputTargetType.Asc;
            }

            if (GeoJsonFileKeys.Any(s => Equals(s.ToLower(), value)))
            {
                return OutputTargetType.GeoJsonFile;
            }

            if (KafkaOptionKeys.Any(s => Equals(s.ToLower(), value)))
            {
                return OutputTargetType.Kafka;
            }

            if (PostgresOptionKey.Any(s => Equals(s.ToLower(), value)))
            {
                return OutputTargetType.PostgresSql;
            }

            if (SqliteOptionKey.Any(s => Equals(s.ToLower(), value)))
            {
                return OutputTargetType.SqLite;
            }

            if (ManualOptionKey.Any(s => Equals(s.ToLower(), value)))
            {
                return OutputTargetType.Manual;
            }

            // Only the input is lower-cased here, so entries in TripsOptionKeys must stay all
            // lower case to match.
            if (TripsOptionKeys.Any(s => Equals(s, value.ToLower())))
            {
                return OutputTargetType.Trips;
            }

            // Unrecognised text, for example "xml", falls through to None rather than raising an
            // error.
            return OutputTargetType.None;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(OutputTargetType);
        }
    }
}
