/*
 * Turns GML into records. A root that is itself a GML geometry gives one record; otherwise each
 * element directly under a GML featureMember or featureMembers element gives one. A feature record
 * takes the feature's attributes and its children's text as data, and its geometry from a child
 * that wraps a GML geometry. An element counts as GML when its namespace starts with the GML
 * namespace, and geometries are parsed from the element's XML text by the GML2 reader.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;
using NetTopologySuite.IO.GML2;

namespace Mars.Common.Data.Providers
{
    /// <summary>
    /// Reads GML: a document that is one geometry gives one record; otherwise each feature below a
    /// featureMember or featureMembers element gives a record of its attributes and simple child
    /// elements, and of the geometry held by one of its children.
    /// </summary>
    public class GmlDataProvider : IDataProvider<string>, IDataProvider<Stream>
    {
        /// <summary>
        /// Local names treated as geometries; a GML element with any other name is kept as plain
        /// data.
        /// </summary>
        private static readonly HashSet<string> GeometryNames = new HashSet<string>
        {
            "Point", "LineString", "LinearRing", "Polygon", "MultiPoint", "MultiLineString", "MultiPolygon",
            "MultiGeometry"
        };

        /// <summary>
        /// Imports GML text (starting with '&lt;') or the GML file at the given path.
        /// </summary>
        public IEnumerable<IDomainData> Import(string source, InputConfiguration inputConfiguration = null)
        {
            // A string whose first non-whitespace character is '<' is parsed as XML; anything else
            // is loaded as a file path or URI.
            var document = source.TrimStart().StartsWith("<") ? XDocument.Parse(source) : XDocument.Load(source);
            return Read(document, inputConfiguration);
        }

        public IEnumerable<IDomainData> Import(Stream source, InputConfiguration inputConfiguration = null)
        {
            return Read(ProviderUtils.LoadXml(source), inputConfiguration);
        }

        private static List<IDomainData> Read(XDocument document, InputConfiguration inputConfiguration)
        {
            var reader = new GMLReader();
            var root = document.Root;
            if (IsGeometry(root))
                return new List<IDomainData>
                {
                    new VectorStructuredData { Geometry = reader.Read(root.ToString()), InputConfiguration = inputConfiguration }
                };

            // A document with no GML element anywhere throws instead of giving an empty list.
            if (!root.DescendantsAndSelf().Any(IsGml))
                throw new InvalidDataException("The document holds no GML.");

            var features = root.Descendants()
                .Where(element => IsGml(element.Parent) &&
                                  element.Parent.Name.LocalName is "featureMember" or "featureMembers");
            var records = new List<IDomainData>();
            foreach (var feature in features)
            {
                var record = new VectorStructuredData { InputConfiguration = inputConfiguration };
                foreach (var attribute in feature.Attributes().Where(attribute => !attribute.IsNamespaceDeclaration))
                    record.Data[attribute.Name.LocalName] = attribute.Value;
                foreach (var child in feature.Elements())
                {
                    // Only a child's direct children are searched, so a geometry nested deeper
                    // leaves the child as text data. Through ??=, the first geometry found wins
                    // and later ones are not parsed.
                    var geometry = child.Elements().FirstOrDefault(IsGeometry);
                    if (geometry == null)
                        record.Data[child.Name.LocalName] = child.Value;
                    else
                        record.Geometry ??= reader.Read(geometry.ToString());
                }

                records.Add(record);
            }

            return records;
        }

        private static bool IsGml(XElement element)
        {
            return element != null && element.Name.NamespaceName.StartsWith("http://www.opengis.net/gml");
        }

        private static bool IsGeometry(XElement element)
        {
            return IsGml(element) && GeometryNames.Contains(element.Name.LocalName);
        }
    }
}
