/*
 * Parses GeoJSON into records that each carry a feature's geometry and attributes and the input
 * configuration. The text can be given directly, read from a file path or taken from a stream.
 * Both Import overloads end in Read, which branches on the top-level "type" member, so a
 * collection, a single feature and a bare geometry all become a list of features.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Newtonsoft.Json.Linq;

namespace Mars.Common.Data.Providers
{
    /// <summary>
    /// Reads GeoJSON (a feature collection, a feature or a geometry) into a record per feature.
    /// </summary>
    public class GeoJsonDataProvider : IDataProvider<string>, IDataProvider<Stream>
    {
        /// <summary>
        /// Imports GeoJSON text (starting with '{') or the GeoJSON file at the given path.
        /// </summary>
        public IEnumerable<IDomainData> Import(string source, InputConfiguration inputConfiguration = null)
        {
            // Only a leading '{' after whitespace marks inline text; any other string, including a
            // JSON array, is opened as a file path.
            var text = source.TrimStart().StartsWith("{") ? source : File.ReadAllText(source);
            return Read(text, inputConfiguration);
        }

        public IEnumerable<IDomainData> Import(Stream source, InputConfiguration inputConfiguration = null)
        {
            return Read(ProviderUtils.ReadText(source), inputConfiguration);
        }

        private static List<IDomainData> Read(string text, InputConfiguration inputConfiguration)
        {
            var token = JObject.Parse(text);
            var reader = new GeoJsonReader();
            // Any other type is read as a geometry and wrapped in a feature with null attributes,
            // so a bare Point gives exactly one record.
            IEnumerable<IFeature> features = token.Value<string>("type") switch
            {
                "FeatureCollection" => reader.Read<FeatureCollection>(token.CreateReader()),
                "Feature" => new[] { reader.Read<Feature>(token.CreateReader()) },
                _ => new[] { new Feature(reader.Read<Geometry>(token.CreateReader()), null) }
            };
            return features
                .Select(feature => (IDomainData) new VectorStructuredData
                {
                    InputConfiguration = inputConfiguration,
                    Geometry = feature.Geometry,
                    Attributes = feature.Attributes
                })
                .ToList();
        }
    }
}
