/*
 * Builds the JSON text streamed to visualization clients by hand with string interpolation:
 * rasters as cell arrays, vector features as GeoJSON, and agents as key/position/bearing records.
 * The per-layer and per-type strings are produced first, then SerializeLayerMessage wraps them
 * into one message with the current tick, optional max ticks and world extent. Coordinates and
 * cell values use the invariant culture so decimals are written with a dot.
 */
using Mars.Interfaces.Environments;
using Mars.Interfaces.Layers;
using Mars.Interfaces.Model;
using NetTopologySuite.IO;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;

namespace Mars.Core.Data.Wrapper.Stream
{
    internal static class SocketSerializationHelper
    {
        /// <summary>
        /// A single GeoJsonWriter is shared by every call to SerializeVector.
        /// </summary>
        private static readonly GeoJsonWriter Writer = new();

        public static string SerializeRaster(IGeneratedLayerLogger logger, out BoundingBox rasterExtensions)
        {
#pragma warning disable 252,253
            // The cast assumes the logger's entity is a raster layer; its extent is handed back
            // through the out parameter so the caller can use it for the world size.
            var raster = (IRasterLayer) logger.Entity;
            rasterExtensions = raster.Extent;
            var values = raster.SerializeValueCells();
            // The cell size and values are written with the invariant culture, like the positions
            // in SerializeEntities.
            return FormattableString.Invariant($"{{\"typeName\":\"{logger.Type.Name}\",\"t\":{logger.ProxyKey},\"cellHeight\":{raster.CellHeight},\r\n\"cellWidth\":{raster.CellWidth},\"cellWidth\":{raster.CellWidth},\"cells\":[{string.Join(",", values.Select(value => value.ToString(CultureInfo.InvariantCulture)))}]}}");
#pragma warning restore 252,253
        }

        public static IEnumerable<string> SerializeVector(IGeneratedLayerLogger logger)
        {
#pragma warning disable 252,253
            var vectorLayer = (IVectorLayer) logger.Entity;
            // Yields one GeoJSON string per feature lazily, so the layer is only read when the
            // sequence is enumerated, e.g. by string.Join in SerializeLayerMessage.
            foreach (var vectorFeature in vectorLayer.Features)
            {
                yield return Writer.Write(vectorFeature.VectorStructured);
            }
#pragma warning restore 252,253
        }

        public static string SerializeEntities(IGeneratedTypeLogger typeLogger)
        {
            // Without property streaming each record holds only key, x, y and bearing; entities
            // with a null position are skipped in both branches.
            if (!typeLogger.Mapping.LiveVisualizationWithProperties)
            {
                return string.Join(",", typeLogger.EntityProxies
                    .Where(logger => logger.Position != null)
                    .Select(proxy =>
                        $"{{\"key\":{proxy.ProxyKey}," +
                        $"\"x\":{proxy.Position!.X.ToString(CultureInfo.InvariantCulture)}," +
                        $"\"y\":{proxy.Position.Y.ToString(CultureInfo.InvariantCulture)}," +
                        $"\"b\":{proxy.Position.Bearing.ToString(CultureInfo.InvariantCulture)}}}"));
            }

            // With properties, each proxy's name/value pairs become a JSON object under "p";
            // ToDictionary throws if one proxy reports the same property name twice.
            return string.Join(",", typeLogger.EntityProxies
                .Where(logger => logger.Position != null)
                .Select(proxy => new
                {
                    proxy,
                    jsonProperties = JsonConvert.SerializeObject(proxy.SerializeProperties()
                        .ToDictionary(tuple => tuple.Item1, tuple => tuple.Item2))
                })
                .Select(c =>
                    $"{{\"key\":{c.proxy.ProxyKey}," +
                    $"\"x\":{c.proxy.Position!.X.ToString(CultureInfo.InvariantCulture)}," +
                    $"\"y\":{c.proxy.Position.Y.ToString(CultureInfo.InvariantCulture)}," +
                    $"\"b\":{c.proxy.Position.Bearing.ToString(CultureInfo.InvariantCulture)}," +
                    $"\"p\":{c.jsonProperties}}}"));
        }

        public static string SerializeLayerMessage(
            IEnumerable<string> rasterData,
            IEnumerable<string> features,
            BoundingBox maxExtent,
            long currentTicks,
            long? maxTicks)
        {
            // Three shapes exist: rasters and vectors, rasters only, or vectors only. A null
            // argument drops that section, while an empty sequence still gives an empty array;
            // with both null the method returns null.
            if (rasterData != null)
            {
                if (features != null)
                {
                    // maxTicks and worldSize are emitted only when present, each with its own
                    // trailing comma so the array field that follows stays valid JSON, e.g.
                    // maxTicks 500 adds "maxTicks": 500, before the arrays.
                    return $@"
{{
    ""currentTick"": {currentTicks},
    {(maxTicks.HasValue ? $"\"maxTicks\": {maxTicks.Value}," : "")}
    {(maxExtent != null ? FormattableString.Invariant($"\"worldSize\":{{\"minX\":{maxExtent.MinX},\"minY\":{maxExtent.MinY},\"maxX\":{maxExtent.MaxX},\"maxY\":{maxExtent.MaxY}}},") : "")}
    ""rasters"":[{string.Join(",", rasterData)}],
    ""vectors"":[{string.Join(",", features)}]
    
}}";
                }
                else
                {
                    return $@"
{{
    ""currentTick"": {currentTicks},
    {(maxTicks.HasValue ? $"\"maxTicks\": {maxTicks.Value}," : "")}
    {(maxExtent != null ? FormattableString.Invariant($"\"worldSize\":{{\"minX\":{maxExtent.MinX},\"minY\":{maxExtent.MinY},\"maxX\":{maxExtent.MaxX},\"maxY\":{maxExtent.MaxY}}},") : "")}
    ""rasters"":[{string.Join(",", rasterData)}]
    
}}";
                }
            }
            else if (features != null)
            {
                return $@"
{{
    ""currentTick"": {currentTicks},
    {(maxTicks.HasValue ? $"\"maxTicks\": {maxTicks.Value}," : "")}
    {(maxExtent != null ? FormattableString.Invariant($@"""worldSize"":{{
        ""minX"":{maxExtent.MinX},""minY"":{maxExtent.MinY},
        ""maxX"":{maxExtent.MaxX},""maxY"":{maxExtent.MaxY}
    }},") : "")}
    ""vectors"":[{string.Join(",", features)}]
}}";
            }

            return null;
        }
    }
}
