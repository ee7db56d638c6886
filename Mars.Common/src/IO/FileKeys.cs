using System;
using System.Collections.Generic;
using System.Linq;

namespace Mars.Common.IO
{
    /// <summary>
    /// The file formats that the importer reads.
    /// </summary>
    public static class FileKeys
    {
        public static FileFormats SupportedFileFormats { get; } = new FileFormats(
            ".json", ".xml", ".geojson", ".shp", ".csv", ".graphml", ".zip", ".asc", ".gpkg", ".gml");
    }

    /// <summary>
    /// A set of file extensions.
    /// </summary>
    public class FileFormats
    {
        private readonly string[] _extensions;

        public FileFormats(params string[] extensions)
        {
            _extensions = extensions;
        }

        /// <summary>
        /// The extensions of this set that the text ends with, ignoring case.
        /// </summary>
        public IEnumerable<string> Retrieve(string text)
        {
            return _extensions.Where(extension => text.EndsWith(extension, StringComparison.OrdinalIgnoreCase));
        }
    }
}
