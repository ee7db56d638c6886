using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Mars.Core.Executor;
using Mars.Core.Model;
using Mars.Interfaces;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Layers;
using Mars.Interfaces.Model.Options;
using WebSocketSharp.Server;

namespace Mars.Core.Data.Wrapper.Stream
{
    /// <summary>
    /// Live output of the simulation to websocket clients: the layers on connect and the agents
    /// each snapshot at "vis", the run's progress at "progress".
    /// </summary>
    public class WebSocketWrapper : AbstractWrapper<WebSocketOptions>
    {
        private readonly ISimulationContext _simulationContext;
        private readonly IRuntimeModel _runtimeModel;
        private SocketWriter _writer;
        private WebSocketSessionManager _visSessions;

        public WebSocketWrapper(IConfigLoader configLoader, ISerializerManager serializerManager,
            ISimulationContext simulationContext, IRuntimeModel runtimeModel)
            : base(configLoader, serializerManager)
        {
            _simulationContext = simulationContext;
            _runtimeModel = runtimeModel;
        }

        /// <summary>
        /// Starts the socket server on the options' port.
        /// </summary>
        public override void Setup()
        {
            if (_writer != null) return;
            _writer = new SocketWriter(Options.Port);
            _visSessions = _writer.RegisterSocket<VisBroadcastHub>("vis", hub =>
            {
                hub.Controller = this;
                hub.SimulationContext = _simulationContext;
            });
            _writer.RegisterSocket<ProgressBroadcastHub>("progress", hub =>
                hub.SimulationContext = new SimulationProgressMessage(_simulationContext, _runtimeModel));
            _writer.StartServer();
        }

        /// <summary>
        /// Sends the positioned entities of the type as a JSON array to the "vis" clients, then
        /// waits the sending interval.
        /// </summary>
        public override void SaveSnapshot(long currentTick, IGeneratedTypeLogger typeLogger)
        {
            _visSessions?.Broadcast($"[{SocketSerializationHelper.SerializeEntities(typeLogger)}]");
            if (Options.SendingIntervalInMilliseconds > 0)
            {
                Thread.Sleep(Options.SendingIntervalInMilliseconds);
            }
        }

        public override void TearDown() => Stop();

        public override void Dispose() => Stop();

        private void Stop()
        {
            _writer?.Dispose();
            _writer = null;
            _visSessions = null;
        }

        /// <summary>
        /// The features of the vector layers as GeoJSON and the extent of their geometries; null
        /// without vector layers.
        /// </summary>
        public IEnumerable<string> SerializeVectorData(out BoundingBox maxExtent)
        {
            maxExtent = null;
            var loggers = SerializerManager.LayerLoggers.Where(logger => logger.Entity is IVectorLayer).ToList();
            if (loggers.Count == 0) return null;

            foreach (var feature in loggers.SelectMany(logger => ((IVectorLayer)logger.Entity).Features))
            {
                var envelope = feature.VectorStructured?.Geometry?.EnvelopeInternal;
                if (envelope == null || envelope.IsNull) continue;
                maxExtent = GetMaxExtent(maxExtent, new BoundingBox(
                    Position.CreatePosition(envelope.MinX, envelope.MinY),
                    Position.CreatePosition(envelope.MaxX, envelope.MaxY)));
            }

            return loggers.SelectMany(SocketSerializationHelper.SerializeVector).ToList();
        }

        /// <summary>
        /// The raster layers as JSON and their joint extent; null without raster layers.
        /// </summary>
        public IEnumerable<string> SerializeRasterData(out BoundingBox maxExtent)
        {
            maxExtent = null;
            var loggers = SerializerManager.LayerLoggers.Where(logger => logger.Entity is IRasterLayer).ToList();
            if (loggers.Count == 0) return null;

            var rasters = new List<string>();
            foreach (var logger in loggers)
            {
                rasters.Add(SocketSerializationHelper.SerializeRaster(logger, out var extent));
                maxExtent = GetMaxExtent(maxExtent, extent);
            }

            return rasters;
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
