/*
 * WebSocket hub for the visualization stream. On connect it sends the new client the current layer
 * data, and it accepts text commands that change the controller's sending interval. Controller and
 * SimulationContext are set from outside and are used without null checks, so they need to be
 * assigned before a client connects.
 */
using Mars.Common.Core;
using WebSocketSharp;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Layers;
using Mars.Interfaces.Model;
using ServiceStack;
using System.Collections;
using System.Collections.Generic;
using Mars.Interfaces;

namespace Mars.Core.Data.Wrapper.Stream
{
    internal class VisBroadcastHub : BroadcastService
    {
        public WebSocketWrapper Controller { get; set; }
        public ISimulationContext SimulationContext { get; set; }

        protected override void OnOpen()
        {
            base.OnOpen();

            // vector data
            var serializedVectorData =
                Controller.SerializeVectorData(out var maxVectorExtensions);

            // raster data
            var serializedRasterData =
                Controller.SerializeRasterData(out var maxRasterExtensions);

            var maxExtension = WebSocketWrapper.GetMaxExtent(maxVectorExtensions, maxRasterExtensions);

            var maxTicks = SimulationContext.MaxTicks;
            // The initial layer message is sent only when an extent was found; otherwise the newly
            // connected client receives nothing on open.
            if (maxExtension != null)
            {
                Sessions.SendTo(SocketSerializationHelper.SerializeLayerMessage(
                    serializedRasterData,
                    serializedVectorData,
                    maxExtension,
                    SimulationContext.CurrentTick,
                    maxTicks), ID);
            }
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            base.OnMessage(e);

            if (e.IsText)
            {
                // message commands
                var obj = ServiceStack.JSON.parse(e.Data) as IDictionary<string, object>;

                // Non-object JSON parses to something other than a dictionary and is ignored, as
                // is an object without the interval.
                if (obj != null && obj.ContainsKey("timeToWaitInMilliseconds"))
                {
                    // update timeout/sending waiting type parameter
                    var timeoutValue = TypeUtils.Value<int>(obj["timeToWaitInMilliseconds"]);

                    // Negative intervals are clamped to zero, e.g. {"timeToWaitInMilliseconds":
                    // -50} stores 0 and 250 stores 250; the value changes the controller's
                    // options, not any per-session state.
                    Controller.Options.SendingIntervalInMilliseconds = timeoutValue >= 0 ? timeoutValue : 0;
                }
            }
        }
    }
}
