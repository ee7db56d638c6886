using System.IO;
using Mars.Common.IO.Csv;
using Mars.Interfaces.Layers;
using Mars.Interfaces.Model;

namespace Mars.Core.Model.Implementation
{
    /// <summary>
    /// Utils class to resolve file structure
    /// </summary>
    internal static class ModelFileResolver
    {
        /// <summary>
        /// Read a mapped file representation and return the data container object
        /// </summary>
        /// <param name="mapping">a file mapping descriptor</param>
        /// <returns>data container object</returns>
        public static DataContainer ResolveFile(TypeMapping mapping)
        {
            // The extension comparison is case sensitive, so ".CSV" gives null, as does any other
            // extension.
            var extension = Path.GetExtension(mapping.File);
            return extension switch
            {
                ".csv" => new DataContainer
                {
                    DataTable = CsvReader.MapData(mapping.File)
                },
                _ => null
            };
        }
    }
}
