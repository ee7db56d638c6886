using System.Threading.Tasks;
using Mars.Core.Model;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Model.Options;
using MQTTnet;
using MQTTnet.Server;

namespace Mars.Core.Data.Wrapper.Stream
{
    /// <summary>
    /// Hosts an embedded MQTT broker for the lifetime of the wrapper, started in Setup and stopped
    /// in TearDown.
    /// </summary>
    public class MqttWrapper : AbstractWrapper<MqttOptions>
    {
        private readonly IMqttServer _server;

        public MqttWrapper(IConfigLoader config, ISerializerManager serializer, MqttOptions options) : base(config, serializer, options)
        {
            var factory = new MqttFactory();
            _server = factory.CreateMqttServer();
            _server.UseClientConnectedHandler(OnOpen);
            _server.UseClientDisconnectedHandler(OnClose);
            _server.UseApplicationMessageReceivedHandler(OnMessage);
            _server.ClientSubscribedTopicHandler =
                new MqttServerClientSubscribedTopicHandlerDelegate(HandleSubscription);
        }

        private void HandleSubscription(MqttServerClientSubscribedTopicEventArgs obj)
        {
            
        }

        private Task OnMessage(MqttApplicationMessageReceivedEventArgs arg)
        {
            return Task.CompletedTask;
        }

        private void OnClose(MqttServerClientDisconnectedEventArgs obj)
        {
        }

        private void OnOpen(MqttServerClientConnectedEventArgs args)
        {
        }

        /// <summary>
        /// Blocks until the broker is listening on port 1884 with a backlog of 100 pending
        /// connections; a start failure surfaces here as an exception from Wait.
        /// </summary>
        public override void Setup()
        {
            base.Setup();
            var b = new MqttServerOptionsBuilder()
                    .WithConnectionBacklog(100)
                    .WithDefaultEndpointPort(1884);
            
            var task = _server.StartAsync(b.Build());
            task.Wait();
        }

        public override void TearDown()
        {
            base.TearDown();
            
            // Stopping is skipped when the broker never started, so TearDown is tolerated after a
            // failed Setup.
            if (_server.IsStarted)
            {
                var task = _server.StopAsync();
                task.Wait();
            }
        }
    }
}
