/*
 * Base WebSocket behavior for the stream hubs; incoming client messages are discarded unless a
 * derived hub overrides OnMessage.
 */
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Mars.Core.Data.Wrapper.Stream
{
    internal class BroadcastService : WebSocketBehavior
    {
        public BroadcastService()
        {
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // IGNORE
        }
    }
}
