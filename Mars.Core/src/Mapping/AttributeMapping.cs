/*
 * Pulls one value out of a domain data object by matching its concrete interface. Geometry data
 * takes a shortcut when the target property is marked as a position or a geometry. Otherwise
 * string, value and structured data are read directly, and only structured data uses the access
 * key. Any other kind throws.
 */
using System;
using System.Runtime.CompilerServices;
using Mars.Interfaces.Data;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Model;
using NetTopologySuite.Geometries;

namespace Mars.Core.Data.Mapping
{
    internal class AttributeMapping
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public object GetValue(IDomainData dataObject, string access, PropertyType property)
        {
            switch (dataObject)
            {
                //Ultra fast mapping for geometry objects (POIs etc.)
                case IGeometryData geometryData when property?.IsPosition == true:
                    // Case order matters: geometry data whose property is neither a position nor a
                    // geometry falls through to the later interface checks.
                    return MapToPoint(geometryData);
                case IGeometryData geometryData when property?.IsGeometry == true:
                    return geometryData.Geometry;
                //Default behaviour for shapefiles
                case IStringData stringData:
                    return stringData.Content;
                case IValueData valueData:
                    return valueData.Data;
                case IStructuredData structuredData:
                    // A missing key yields null instead of throwing.
                    return structuredData.Data.TryGetValue(access, out var data) ? data : null;
                default:
                    throw new ArgumentOutOfRangeException(nameof(dataObject),
                        $"No suitable input format found for parameter '{access}'");
            }
        }

        private static object MapToPoint(IGeometryData geometryData)
        {
            // Only a one-coordinate geometry becomes a Position; a null geometry or a two-point
            // line yields null.
            if (geometryData.Geometry?.Coordinates.Length != 1)
            {
                return null;
            }
            
            var coordinate = geometryData.Geometry.Coordinates[0];
            return Position.CreatePosition(coordinate.X, coordinate.Y);
        }
    }
}
