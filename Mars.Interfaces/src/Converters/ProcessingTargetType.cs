using System;
using System.Linq;
using Newtonsoft.Json;

namespace Mars.Interfaces.Model.Converters
{
    /// <summary>
    /// Maps spatial processing backend aliases to Model.ProcessingTargetType. Null and unknown text
    /// both give null.
    /// </summary>
    internal class ProcessingTargetType : JsonConverter
    {
        private static readonly string[] KnnGrapOptionKeys =
        {
            "knn", "knngraph", "knn-graph", "knn_graph"
        };

        /// <summary>
        /// The Postgres aliases are the same as the ones OutputTargetConverter uses for
        /// PostgresSql, but here they select PostGis.
        /// </summary>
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
            if (value is Mars.Interfaces.Model.ProcessingTargetType type)
            {
                string outputTypeString = type.ToString().ToLower();
                serializer.Serialize(writer, outputTypeString);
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

            // Only the input is lowercased, and the aliases are compared as written. Every alias
            // must therefore stay in lowercase to match.
            string value = reader.Value.ToString().ToLower();

            // The lists are checked in this order and the first hit returns.
            if (KdTree.Any(s => Equals(s, value)))
            {
                // The full namespace is needed because this converter class has the same simple
                // name as the enum.
                return Mars.Interfaces.Model.ProcessingTargetType.KdTree;
            }

            if (PersistenceMongoOptionKeys.Any(s => Equals(s, value)))
            {
                return Mars.Interfaces.Model.ProcessingTargetType.MongoDb;
            }

            if (KnnGrapOptionKeys.Any(s => Equals(s, value)))
            {
                return Mars.Interfaces.Model.ProcessingTargetType.KnnGraph;
            }

            if (PostGisOptionKey.Any(s => Equals(s, value)))
            {
                return Mars.Interfaces.Model.ProcessingTargetType.PostGis;
            }

            if (GeoHashOptionKeys.Any(s => Equals(s, value)))
            {
                return Mars.Interfaces.Model.ProcessingTargetType.GeoHash;
            }

            return null;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Mars.Interfaces.Model.ProcessingTargetType);
        }
    }
}
