/*
 * Turns every feature of the shapefile at the given path into a record holding the feature's
 * geometry and attributes, so the configured point or geometry columns play no part in its
 * geometry.
 */
using System.Collections.Generic;
using System.Linq;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;
using NetTopologySuite.IO.Esri;

namespace Mars.Common.Data.Providers
{
    /// <summary>
    /// Reads a shapefile (with its .dbf beside it) into a record per shape.
    /// </summary>
    public class ShapeFileDataProvider : IDataProvider<string>
    {
        public IEnumerable<IDomainData> Import(string source, InputConfiguration inputConfiguration = null)
        {
            // ToList reads all features now, so read errors surface here rather than on later
            // enumeration.
            return Shapefile.ReadAllFeatures(source)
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
