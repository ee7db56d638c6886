/*
 * Reads processing-target settings from JSON into ProcessingTargetType values by lower-casing the
 * token and testing it against alias lists, and writes values back as lower-cased enum names.
 * Unlike the output-target converter, a null token or an unknown word returns null instead of a
 * default value. Some aliases are shared with output targets but map differently here: "postgres"
 * selects PostGis.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Mars.Interfaces.Model.Converters
{
    internal class ProcessingTargetConverter : JsonConverter
    {
        private static readonly string[] KnnGraphOptionKeys =
        {
            "knn", "knngraph", "knn-graph", "knn_graph"
        };

        private static readonly string[] PostGisOptionKey =
        {
            "postgis", "post_gis", "post-gis", "postgres", "postgresdb", "postgressql",
            "npgsql", "postgres-db", "postgres-database", "postgresdatabase"
        };

        private static readonly string[] PersistenceMongoOptionKeys =
        {
            "mongo", "mongodb", "mongo-db", "db", "mongodb_full"
        };

        private static readonly string[] KdTree =
        {
            "kdtree", "kd-tree", "kd_tree"
        };

        private static readonly string[] GeoHashOptionKeys =
        {
            "geohash", "geo-hash", "geo_hash"
        };

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is ProcessingTargetType type)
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
                return null;
            }

            // Only the input is lower-cased; the alias lists are compared as written, so a key
            // added with capitals would never match.
            string value = reader.Value.ToString().ToLower();

            // The first list containing the word decides the result; "db" therefore yields
            // MongoDb, and "Kd-Tree" yields KdTree.
            if (KdTree.Any(s => Equals(s, value)))
            {
                return ProcessingTargetType.KdTree;
            }

            if (PersistenceMongoOptionKeys.Any(s => Equals(s, value)))
            {
                return ProcessingTargetType.MongoDb;
            }

            if (KnnGraphOptionKeys.Any(s => Equals(s, value)))
            {
                return ProcessingTargetType.KnnGraph;
            }

            if (PostGisOptionKey.Any(s => Equals(s, value)))
            {
                return ProcessingTargetType.PostGis;
            }

            if (GeoHashOptionKeys.Any(s => Equals(s, value)))
            {
                return ProcessingTargetType.GeoHash;
            }

            return null;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ProcessingTargetType);
        }
    }
}
