using System;
using System.Threading.Tasks;
using Mars.Core.Data.Wrapper.Stream;
using Mars.Core.Model;
using Mars.Interfaces.Model.Options;
using MQTTnet;
using Xunit;

namespace Mars.Tests.Core.Stream
{
	public class MqttWrapperTests
	{
		private static readonly MqttClientFactory Factory = new();

		/// <summary>
		/// The 3 s timeout keeps the connect that is meant to fail after TearDown short.
		/// </summary>
		private static async Task<IMqttClient> Connect()
		{
			var client = Factory.CreateMqttClient();
			await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 1884)
				.WithTimeout(TimeSpan.FromSeconds(3)).Build());
			return client;
		}

		[Fact]
		public async Task BrokerRelaysMessagesBetweenSetupAndTearDown()
		{
			var wrapper = new MqttWrapper(new ConfigLoaderImpl(), null, new MqttOptions());
			// A TearDown before any Setup must not throw, as an exception here would fail the
			// test.
			wrapper.TearDown();
			wrapper.Setup();
			try
			{
				// TrySetResult ignores later messages instead of throwing on a second result.
				var received = new TaskCompletionSource<string>();
				var subscriber = await Connect();
				subscriber.ApplicationMessageReceivedAsync += e =>
				{
					received.TrySetResult(e.ApplicationMessage.ConvertPayloadToString());
					return Task.CompletedTask;
				};
				// The subscription is made before publishing so the message cannot be missed.
				await subscriber.SubscribeAsync("agents/#");
				var publisher = await Connect();
				await publisher.PublishStringAsync("agents/1", "moved");

				Assert.Equal("moved", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
			}
			finally
			{
				wrapper.TearDown();
			}

			// After the finally block has stopped the broker, connecting must throw.
			await Assert.ThrowsAnyAsync<Exception>(Connect);
		}
	}
}
