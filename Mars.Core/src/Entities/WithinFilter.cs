/*
 * Holds a NetTopologySuite polygon for a within filter.
 */
using NetTopologySuite.Geometries;

namespace Mars.Core.Data.Entities
{
    public class WithinFilter
    {
        public Polygon Polygon { get; set; }
    }
}
