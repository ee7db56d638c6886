using System.Collections.Generic;
using Mars.Core.Model;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Model.Options;

namespace Mars.Core.Data.Wrapper.Stream
{
    /// <summary>
    /// Live output of the simulation to websocket clients. Sends nothing yet.
    /// </summary>
    public class WebSocketWrapper : AbstractWrapper<WebSocketOptions>
    {
        public WebSocketWrapper(IConfigLoader configLoader, ISerializerManager serializerManager)
            : base(configLoader, serializerManager)
        {
        }

        /// <summary>
        /// The vector layers as GeoJSON and their joint extent; none yet.
        /// </summary>
        public IEnumerable<string> SerializeVectorData(out BoundingBox maxExtent)
        {
            maxExtent = null;
            return null;
        }

        /// <summary>
        /// The raster layers as JSON and their joint extent; none yet.
        /// </summary>
        public IEnumerable<string> SerializeRasterData(out BoundingBox maxExtent)
        {
            maxExtent = null;
            return null;
        }

        /// <summary>
        /// The box covering both boxes, or the one given when the other is null.
        /// </summary>
        public static BoundingBox GetMaxExtent(BoundingBox first, BoundingBox second)
        {
            if (first == null) return second;
            if (second == null) return first;
            return new BoundingBox(
                Position.CreatePosition(System.Math.Min(first.MinX, second.MinX), System.Math.Min(first.MinY, second.MinY)),
                Position.CreatePosition(System.Math.Max(first.MaxX, second.MaxX), System.Math.Max(first.MaxY, second.MaxY)));
        }
    }
}
