/*
 * Turns an input of almost any kind (object, path, inline text, stream, URL, features or
 * geometries) into a sequence of domain data by handing it to one of a fixed set of provider
 * instances. The object overload of Import switches on the runtime type; strings go to a private
 * string overload that first checks for an existing file and dispatches by extension, then
 * inspects the text to choose a provider. Streams go to ImportStream, which picks a provider by
 * the name's extension or, with no name, tries the stream-capable providers in turn. The providers
 * are static and shared by every call, and the file-based JSON and XML providers wrap their
 * text-based counterparts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Mars.Common.Data.Providers;
using Mars.Common.IO;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;

namespace Mars.Common.Data
{
    /// <summary>
    /// The domain data importer is usable to read input data using a generic manner.
    /// </summary>
    public static class DomainDataImporter
    {
        /// <summary>
        /// One instance of each provider is created when the class is first used and reused by all
        /// imports, so any state a provider keeps is shared across calls.
        /// </summary>
        private static readonly CsvDomainDataProvider CsvDataProvider = new CsvDomainDataProvider();
        private static readonly JsonTextDataProvider JsonStringDataProvider = new JsonTextDataProvider();
        /// <summary>
        /// The file provider receives the text provider, so reading a JSON file reuses the text
        /// parsing path; the XML pair below is wired the same way.
        /// </summary>
        private static readonly JsonFileDataProvider JsonDataProvider = new JsonFileDataProvider(JsonStringDataProvider);
        private static readonly DataTableProvider DataTableProvider = new DataTableProvider();
        private static readonly XmlTextDataProvider XmlTextDataProvider = new XmlTextDataProvider();
        private static readonly XmlFileDataProvider XmlFileDataProvider = new XmlFileDataProvider(XmlTextDataProvider);
        private static readonly ShapeFileDataProvider ShapeFileDataProvider = new ShapeFileDataProvider();
        private static readonly GeoJsonDataProvider GeoJsonDataProvider = new GeoJsonDataProvider();
        private static readonly GmlDataProvider GmlDataProvider = new GmlDataProvider();
        private static readonly GeoPackageDataProvider GeoPackageDataProvider = new GeoPackageDataProvider();
        private static readonly GraphMlProvider GraphMlProvider = new GraphMlProvider();
        private static readonly WktDataProvider WktDataProvider = new WktDataProvider();
        private static readonly ZipDataProvider ZipDataProvider = new ZipDataProvider();
        private static readonly GzipDataProvider GzipDataProvider = new GzipDataProvider();
        private static readonly HttpDataProvider HttpDataProvider = new HttpDataProvider();
        private static readonly AscDataProvider AscDataProvider = new AscDataProvider();

        /// <summary>
        /// Order matters: ImportStream tries these from first to last and returns the result of the
        /// first whose Import call does not throw, so CSV gets the first attempt at an unnamed
        /// stream.
        /// </summary>
        private static readonly IDataProvider<Stream>[] StreamProvider =
        {
            CsvDataProvider, GeoJsonDataProvider, XmlFileDataProvider, XmlTextDataProvider, GmlDataProvider,
            GeoPackageDataProvider, ZipDataProvider, GzipDataProvider, GraphMlProvider
        };

        /// <summary>
        /// Imports the data resource by automatically analyzing the given resource identifier.
        /// </summary>
        /// <param name="dataResources">The data resources.</param>
        /// <param name="inputConfiguration">The input configuration.</param>
        /// <returns>IEnumerable&lt;IDomainData&gt;.</returns>
        public static IEnumerable<IDomainData> Import(this IEnumerable<object> dataResources,
            InputConfiguration inputConfiguration = null)
        {
            // This is an iterator, so nothing, not even this null check, runs until the result is
            // enumerated; a null sequence yields nothing.
            if (dataResources == null)
                yield break;
            // Each resource is dispatched by the object overload in turn and the results are
            // flattened into one sequence in input order.
            foreach (var dataResource in dataResources)
                foreach (var domainData in Import(dataResource, inputConfiguration))
                    yield return domainData;
        }

        /// <summary>
        /// Imports the data resource by automatically analyzing the given resource identifier.
        /// </summary>
        /// <param name="dataInput">The data resources.</param>
        /// <param name="inputConfiguration">The input configuration.</param>
        /// <returns>IEnumerable&lt;IDomainData&gt;.</returns>
        /// <exception cref="ArgumentException"></exception>
        public static IEnumerable<IDomainData> Import(this object dataInput, InputConfiguration inputConfiguration = null)
        {
            switch (dataInput)
            {
                // A null input gives an empty result rather than reaching the default case's
                // exception.
                case null:
                    return Array.Empty<IDomainData>();
                // Input wrappers are unpacked by ImportSource, which sends the file name or the
                // value back through this dispatch.
                case Input input:
                    return ImportSource(input);
                case DataTable dataTable:
                    return DataTableProvider.Import(dataTable, inputConfiguration);
                case Stream stream:
                    return ImportStream(null, stream, inputConfiguration);
                case string uri:
                    // Because the variable is typed string, overload resolution picks the private
                    // string overload here, not this object overload, so there is no endless
                    // recursion.
                    return Import(uri, inputConfiguration);

                // A name paired with the stream lets ImportStream choose the provider from the
                // name's extension instead of trying providers one by one.
                case Tuple<string, Stream>(string name, Stream stream):
                    return ImportStream(name, stream, inputConfiguration);

                case Uri uri:
                    return HttpDataProvider.Import(uri, inputConfiguration);
                // Covariance means any sequence whose element type converts to IDomainData, such
                // as a list of a concrete data class, matches here and is returned unchanged.
                case IEnumerable<IDomainData> domainData:
                    return domainData;

                case FeatureCollection featureCollection:
                    return LoadData(featureCollection.AsEnumerable(),inputConfiguration);
                case IEnumerable<IFeature> iFeatures:
                    return LoadData(iFeatures, inputConfiguration);

                case IFeature iFeature:
                    // A single feature becomes one vector item; its attributes are copied into a
                    // dictionary keyed by attribute name, and a feature with null attributes gets
                    // null Data.
                    return new IDomainData[]
                    {
                        new VectorStructuredData
                        {
                            InputConfiguration = inputConfiguration,
                            Geometry = iFeature.Geometry,
                            Data = iFeature.Attributes?.GetNames().ToDictionary(s => s,
                                s=> iFeature.Attributes[s])
                        }
                    };
                case IDomainData domainData:
                    return new[] { domainData };
                case IEnumerable<Geometry> geometries:
                    // Select is lazy, so the wrappers are built during enumeration and a fresh set
                    // is created each time the result is enumerated.
                    return geometries.Select(geometry => new VectorStructuredData
                    {
                        InputConfiguration = inputConfiguration,
                        Geometry = geometry
                    });
                case Geometry geometry:
                    return new[]
                    {
                        new VectorStructuredData
                        {
                            InputConfiguration = inputConfiguration,
                            Geometry = geometry
                        }
                    };
                // Any type not matched above, for example an integer, is rejected.
                default:
                    throw new ArgumentException($"The content associated to source '{dataInput}' does not exist or is not given.");
            }
        }


        /// <summary>
        /// Unpacks an Input so that a file name takes precedence and the value is used only when no
        /// file name is given.
        /// </summary>
        private static IEnumerable<IDomainData> ImportSource(Input input)
        {
            var file = input.File;
            var value = input.Value;
            var inputConfiguration = input.InputConfiguration;

            // The value goes back through the object overload, so it may itself be a path, inline
            // text, a stream or any other supported type.
            if (string.IsNullOrEmpty(file))
                return Import(value, inputConfiguration);

            return Import(file, inputConfiguration);
        }

        /// <summary>
        /// Lazily wraps each feature as vector data that carries the configuration, the geometry
        /// and a copy of the attributes; the caller treats the result as IDomainData.
        /// </summary>
        private static IEnumerable<IMarsFeature> LoadData(IEnumerable<IFeature> featureSequence,
            InputConfiguration inputConfiguration)
        {
            foreach (var feature in featureSequence)
                yield return new VectorStructuredData
                {
                    InputConfiguration = inputConfiguration,
                    Geometry = feature.Geometry,
                    Data = feature.Attributes?.GetNames().ToDictionary(s => s, s => feature.Attributes[s])
                };
        }

        /// <summary>
        /// Interprets a string as a file path, a URL or inline content, in that order, and throws
        /// when none of these fits.
        /// </summary>
        private static IEnumerable<IDomainData> Import(string input, InputConfiguration inputConfiguration = null)
        {
            if (string.IsNullOrEmpty(input))
                return Array.Empty<IDomainData>();

            // An existing file wins even if the same string could also be read as inline content.
            if (File.Exists(input))
                return ImportFile(input, inputConfiguration);

            // These characters are typical of inline content such as JSON, XML, WKT or multi-line
            // text but not of file paths.
            var charsToCheck = new[]
            {
                '\0',
                '\r',
                '\n',
                '{',
                '}',
                '<',
                '>',
                '(',
                ')'
            };

            // For example "data/roads.shp" contains none of them and counts as a path, while
            // "POINT (1 2)" contains parentheses and does not.
            bool looksLikePath = input.IndexOfAny(charsToCheck) == -1;

            // A rooted path or a bracket-free string that did not exist as a file is reported as a
            // missing file, unless it is a URL; only URLs and strings with one of those characters
            // go on to content sniffing. Non-short-circuit | evaluates both sides, which has no effect here.
            if ((Path.IsPathRooted(input) | looksLikePath) && !input.Trim().StartsWith("http"))
                throw new FileNotFoundException("The specified path '" + input + "' could not be found");

            if (input.Length > 0)
            {
                var search = input.Trim();
                // Any text containing the word Feature, which includes FeatureCollection, goes to
                // the GeoJSON provider before the generic JSON check runs.
                if (search.Contains("FeatureCollection") || search.Contains("Feature"))
                {
                    return GeoJsonDataProvider.Import(input, inputConfiguration);
                }

                // Text enclosed in matching braces or square brackets after trimming is parsed as
                // JSON.
                if (search.StartsWith("{") && search.EndsWith("}")
                    || search.StartsWith("[") && search.EndsWith("]"))
                {
                    return JsonStringDataProvider.Import(input, inputConfiguration);
                }

                // Inline XML is recognised only when it starts with a declaration or processing
                // instruction and ends with a closing angle bracket.
                if (search.StartsWith("<?") && search.EndsWith(">"))
                {
                    return XmlTextDataProvider.Import(input, inputConfiguration);
                }

                // Strings starting with http got past the missing-file check above and are fetched
                // by the HTTP provider.
                if (search.StartsWith("http"))
                {
                    return HttpDataProvider.Import(input, inputConfiguration);
                }

                //a little check, whether the given input might be a file format
                if (FileKeys.SupportedFileFormats.Retrieve(search).Any())
                    return ImportFile(input, inputConfiguration);

                // WKT is tried before CSV; a parse failure falls through to the CSV attempt, while
                // any other exception type propagates to the caller.
                try
                {
                    return WktDataProvider.Import(input, inputConfiguration);
                }
                catch (Exceptions.ParseException)
                {
                    //ignore
                }
                // CSV is the last attempt; only a malformed-CSV exception is swallowed, and it
                // leads to the ArgumentException below.
                try
                {
                    return CsvDataProvider.Import(input, inputConfiguration);
                }
                catch (IO.Exceptions.MalformedCsvException)
                {
                }
            }

            throw new ArgumentException($"The content associated to source '{input}' does not exist or is not given.");
        }

        /// <summary>
        /// Extension match ignores case, so ".JSON" is read as ".json", as in ImportStream.
        /// </summary>
        private static IEnumerable<IDomainData> ImportFile(string pathName, InputConfiguration inputConfiguration)
        {
            // GetExtension yields an empty string for a name without an extension, which falls to
            // the default case; for example "Roads.SHP" becomes ".shp".
            var extension = Path.GetExtension(pathName).ToLower();
            switch (extension)
            {
                case ".json":
                    return JsonDataProvider.Import(pathName, inputConfiguration);
                case ".xml":
                    return XmlFileDataProvider.Import(pathName, inputConfiguration);
                case ".geojson":
                    return GeoJsonDataProvider.Import(pathName, inputConfiguration);
                case ".shp":
                    return ShapeFileDataProvider.Import(pathName, inputConfiguration);
                case ".csv":
                    return CsvDataProvider.Import(pathName, inputConfiguration);
                case ".graphml":
                    return GraphMlProvider.Import(pathName, inputConfiguration);
                case ".zip":
                    return ZipDataProvider.Import(pathName, inputConfiguration);
                case ".asc":
                    return AscDataProvider.Import(pathName, inputConfiguration);
                case ".gpkg":
                    return GeoPackageDataProvider.Import(pathName, inputConfiguration);
                case ".gml":
                    return GmlDataProvider.Import(pathName, inputConfiguration);
                case ".gz":
                    return GzipDataProvider.Import(pathName, inputConfiguration);
                default:
                    throw new ArgumentException("The content associated to source '" + pathName + "' does not exists or not given.");
            }
        }

        /// <summary>
        /// With no name, this tries the stream providers in order; with a name, it picks the
        /// provider from the name's extension.
        /// </summary>
        internal static IEnumerable<IDomainData> ImportStream(string pathName, Stream stream, InputConfiguration inputConfiguration)
        {
            if (pathName == null)
            {
                // For a non-seekable stream the start is 0 and the stream is never rewound, so
                // each later provider continues from where the previous one stopped reading.
                var start = stream.CanSeek ? stream.Position : 0;
                foreach (var dataProvider in StreamProvider)
                {
                    try
                    {
                        // Each provider reads the same stream from where it began, however far
                        // the one before it read.
                        if (stream.CanSeek) stream.Position = start;
                        // The first provider whose Import call does not throw supplies the result;
                        // every exception from a failed attempt is swallowed so the next provider
                        // can try.
                        return dataProvider.Import(stream, inputConfiguration);
                    }
                    catch (Exception)
                    {
                        //ignore
                    }
                }
            }

            // When every provider failed for an unnamed stream, control reaches here with a null
            // name; GetExtension returns null and the check below throws.
            var extension = Path.GetExtension(pathName);
            if (string.IsNullOrEmpty(extension))
                throw new ArgumentException("The name of the stream resource doest not provide valid file extension");

            // Only these six extensions are accepted for streams; other names, such as ".json" or
            // ".shp", are rejected by the default case.
            switch (extension.ToLower())
            {
                case ".zip":
                    return ZipDataProvider.Import(stream, inputConfiguration);
                case ".xml":
                    return XmlFileDataProvider.Import(stream, inputConfiguration);
                case ".geojson":
                    return GeoJsonDataProvider.Import(stream, inputConfiguration);
                case ".csv":
                    return CsvDataProvider.Import(stream, inputConfiguration);
                case ".gpkg":
                    return GeoPackageDataProvider.Import(stream, inputConfiguration);
                case ".gml":
                    return GmlDataProvider.Import(stream, inputConfiguration);
                default:
                    throw new ArgumentException("The content associated to source '" + pathName + "' does not exists or not given.");
            }
        }
    }
}
