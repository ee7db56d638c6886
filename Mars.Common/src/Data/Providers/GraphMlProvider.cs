/*
 * Converts GraphML into records: for each graph under the root, every node and then every edge
 * becomes a record. The root's key elements are read once into a map from key id to attribute name
 * and type, which ReadData uses to name and convert the data elements. A node record gets a point
 * when its data has both x and y. The reserved entries are written after the data, so data named
 * _id, _kind, _sourceId or _targetId is overwritten.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;
using NetTopologySuite.Geometries;

namespace Mars.Common.Data.Providers
{
    /// <summary>
    /// Reads GraphML: a node gives a record with "_id", "_kind" = "node" and its data, and a point
    /// where it has "x" and "y" data; an edge gives a record with "_sourceId", "_targetId" and its
    /// data. Data is named by the attr.name of its key and typed by its attr.type.
    /// </summary>
    public class GraphMlProvider : IDataProvider<string>, IDataProvider<Stream>
    {
        public IEnumerable<IDomainData> Import(string source, InputConfiguration inputConfiguration = null)
        {
            // XDocument.Load takes the string as a file path or URI; inline GraphML text is not
            // recognised here.
            return Read(XDocument.Load(source), inputConfiguration);
        }

        public IEnumerable<IDomainData> Import(Stream source, InputConfiguration inputConfiguration = null)
        {
            return Read(ProviderUtils.LoadXml(source), inputConfiguration);
        }

        private static List<IDomainData> Read(XDocument document, InputConfiguration inputConfiguration)
        {
            var root = document.Root;
            if (root.Name.LocalName != "graphml")
                throw new InvalidDataException("The document is no GraphML.");
            var ns = root.Name.Namespace;
            // Two keys with the same id make ToDictionary throw. A key without attr.name is named
            // by its id, and one without attr.type leaves its values as text.
            var keys = root.Elements(ns + "key").ToDictionary(key => (string) key.Attribute("id"),
                key => ((string) key.Attribute("attr.name") ?? (string) key.Attribute("id"),
                    (string) key.Attribute("attr.type")));

            var records = new List<IDomainData>();
            foreach (var graph in root.Elements(ns + "graph"))
            {
                foreach (var node in graph.Elements(ns + "node"))
                {
                    var data = ReadData(node, ns, keys);
                    data["_id"] = (string) node.Attribute("id");
                    data["_kind"] = "node";
                    Geometry point = null;
                    if (data.TryGetValue("x", out var x) && data.TryGetValue("y", out var y))
                        point = new Point(Convert.ToDouble(x, CultureInfo.InvariantCulture),
                            Convert.ToDouble(y, CultureInfo.InvariantCulture));
                    records.Add(new VectorStructuredData
                        { Data = data, Geometry = point, InputConfiguration = inputConfiguration });
                }

                foreach (var edge in graph.Elements(ns + "edge"))
                {
                    var data = ReadData(edge, ns, keys);
                    data["_sourceId"] = (string) edge.Attribute("source");
                    data["_targetId"] = (string) edge.Attribute("target");
                    records.Add(new VectorStructuredData { Data = data, InputConfiguration = inputConfiguration });
                }
            }

            return records;
        }

        private static IDictionary<string, object> ReadData(XElement element, XNamespace ns,
            IDictionary<string, (string name, string type)> keys)
        {
            var data = new Dictionary<string, object>();
            foreach (var item in element.Elements(ns + "data"))
            {
                var id = (string) item.Attribute("key");
                // A data element whose key is not declared keeps its key id as its name and its
                // text as its value.
                var (name, type) = keys.TryGetValue(id, out var key) ? key : (id, null);
                // A value that does not parse as its declared type throws; "string" and unknown
                // types stay text.
                data[name] = type switch
                {
                    "boolean" => bool.Parse(item.Value),
                    "int" => int.Parse(item.Value, CultureInfo.InvariantCulture),
                    "long" => long.Parse(item.Value, CultureInfo.InvariantCulture),
                    "float" => float.Parse(item.Value, CultureInfo.InvariantCulture),
                    "double" => double.Parse(item.Value, CultureInfo.InvariantCulture),
                    _ => item.Value
                };
            }

            return data;
        }
    }
}
