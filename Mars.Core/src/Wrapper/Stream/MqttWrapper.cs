/*
 * Hosts an embedded MQTT broker that follows the wrapper lifecycle. The constructor builds the
 * server and wires its events, Setup starts it and TearDown stops it, each blocking on the async
 * call. The single server instance is shared by both lifecycle methods, so TearDown only has
 * something to stop after Setup has run.
 */
using System.Threading.Tasks;
using Mars.Core.Model;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Model.Options;
using MQTTnet;
using MQTTnet.Server;

namespace Mars.Core.Data.Wrapper.Stream
{
    public class MqttWrapper : AbstractWrapper<MqttOptions>
    {
        private readonly MqttServer _server;

        public MqttWrapper(IConfigLoader config, ISerializerManager serializer, MqttOptions options) : base(config, serializer, options)
        {
            var factory = new MqttServerFactory();
            // Listens on the default endpoint at port 1884 with up to 100 pending connections;
            // neither value is read from the options passed to the constructor.
            var optionsBuilder = new MqttServerOptionsBuilder()
                    .WithDefaultEndpoint()
                    .WithConnectionBacklog(100)
                    .WithDefaultEndpointPort(1884);
            _server = factory.CreateMqttServer(optionsBuilder.Build());
            // Connection, disconnection, publish interception and subscription events go to the
            // private handlers below, each of which returns a completed task.
            _server.ClientConnectedAsync += OnOpen;
            _server.ClientDisconnectedAsync += OnClose;
            _server.InterceptingPublishAsync += OnMessage;
            _server.ClientSubscribedTopicAsync += HandleSubscription;
        }

        private Task HandleSubscription(ClientSubscribedTopicEventArgs obj)
        {
            return Task.CompletedTask;
        }

        private Task OnMessage(InterceptingPublishEventArgs arg)
        {
            return Task.CompletedTask;
        }

        private Task OnClose(ClientDisconnectedEventArgs obj)
        {
            return Task.CompletedTask;
        }

        private Task OnOpen(ClientConnectedEventArgs args)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Blocks until the broker is listening on port 1884 with a backlog of 100 pending
        /// connections (set when the server is created); a start failure surfaces here as an
        /// exception from Wait.
        /// </summary>
        public override void Setup()
        {
            base.Setup();
            var task = _server.StartAsync();
            task.Wait();
        }

        public override void TearDown()
        {
            base.TearDown();
            
            // Only a broker that actually started is stopped, so TearDown after a skipped or
            // failed Setup does not call StopAsync on an idle server.
            if (_server.IsStarted)
            {
                var task = _server.StopAsync();
                task.Wait();
            }
        }
    }
}
