/*
 * WebSocket hub that greets each newly opened client with a JSON snapshot of the simulation
 * progress.
 */
using WebSocketSharp;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Layers;
using Mars.Interfaces.Model;
using Newtonsoft.Json;

namespace Mars.Core.Data.Wrapper.Stream
{
    internal class ProgressBroadcastHub : BroadcastService
    {
        public SimulationProgressMessage SimulationContext { get; set; }

        protected override void OnOpen()
        {
            base.OnOpen();
            var json = JsonConvert.SerializeObject(SimulationContext);
            // The snapshot goes only to the connecting session (ID), not to all sessions; if
            // SimulationContext is unset, the text sent is the JSON literal null.
            Sessions.SendTo(json, ID);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            base.OnClose(e);
        }
    }
}
