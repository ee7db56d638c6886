/*
 * Holds a single NetTopologySuite geometry for an intersection filter.
 */
using NetTopologySuite.Geometries;

namespace Mars.Core.Data.Entities
{
    public class IntersectionFilter
    {
        public Geometry Geometry { get; set; }
    }
}
