/*
 * Integration tests for ResultAdapter over an OutputRun: Start builds the adapter and calls Setup,
 * the test sets the tick and calls WriteResults, then TearDown or disposal ends output. Separate
 * MongoDB, Redis and WebSocket clients read back what was written. Poll retries reads whose
 * results may arrive after the call returns. The last two tests cover raster and layer JSON under
 * a comma-decimal culture and a socket path registered twice.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mars.Core.Data.Wrapper;
using Mars.Core.Data.Wrapper.Document;
using Mars.Core.Data.Wrapper.Stream;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Model.Options;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using WebSocketSharp;
using Xunit;

namespace Mars.Tests.Core.Output
{
	/// <summary>Needs Redis on 127.0.0.1:6379 and the MongoDB stand-in on 127.0.0.1:27017.</summary>
	public class ResultAdapterTests
	{
		/// <summary>
		/// Globals members that point both MongoDB and Redis output at the loopback address.
		/// </summary>
		private const string Servers = """
			"mongoOptions": { "host": "127.0.0.1" }, "redisOptions": { "host": "127.0.0.1" }
			""";

		/// <summary>
		/// Reads once, then up to 100 more times 50 ms apart while done is false, about 5 s at
		/// most; it returns the last value even when never done and leaves the check to the caller.
		/// </summary>
		private static T Poll<T>(Func<T> read, Func<T, bool> done)
		{
			var value = read();
			for (var i = 0; i < 100 && !done(value); i++)
			{
				Thread.Sleep(50);
				value = read();
			}

			return value;
		}

		/// <summary>
		/// Setup has to run before WriteResults is called.
		/// </summary>
		private static ResultAdapter Start(OutputRun run)
		{
			var adapter = new ResultAdapter(run.Loader, run.Serializers, run.Context, run.RuntimeModel);
			adapter.Setup();
			return adapter;
		}

		[Fact]
		public void MongoDbOutputHasStoredEveryFrameWhenTearDownReturns()
		{
			// Only sheep write to MongoDB, at frequency 2, so ticks 1 to 4 give frames at ticks 2
			// and 4.
			var run = new OutputRun(sheep: """, "output": "mongodb", "outputFrequency": 2 """,
				globals: """ "mongoOptions": { "host": "localhost" } """);
			// The reader is connected before the output, which names the server differently and so
			// has to connect a cluster of its own first.
			using var connection = new MongoConnection(new MongoOptions { Host = "127.0.0.1" });
			// Frames land in a collection named by the simulation identifier plus "-kf".
			var collection = connection.GetCollection<BsonDocument>(run.Loader.SimulationIdentifier + "-kf");
			// The collection must start empty so that every frame counted later comes from this
			// run.
			Assert.Empty(collection.Find(FilterDefinition<BsonDocument>.Empty).ToList());

			using var adapter = Start(run);
			for (var tick = 1; tick <= 4; tick++)
			{
				run.Context.CurrentTick = tick;
				adapter.WriteResults(tick);
			}
			// TearDown is awaited before reading, as the test requires every frame to be stored
			// when it returns.
			adapter.TearDown();

			var frames = collection.Find(FilterDefinition<BsonDocument>.Empty).ToList();
			// Three sheep times ticks 2 and 4 gives 6 frames.
			Assert.Equal(6, frames.Count);
			Assert.Equal(new[] { 2L, 4L }, frames.Select(frame => frame["tick"].ToInt64()).Distinct().Order());
			Assert.Equal(run.Sheep.Select(sheep => sheep.ID.ToString()).OrderBy(id => id),
				frames.Where(frame => frame["tick"] == 2).Select(frame => frame["agentId"].AsString).OrderBy(id => id));
			var berta = frames.First(frame => frame["agentId"] == run.Sheep[0].ID.ToString());
			Assert.Equal("Sheep", berta["type"].AsString);
			// The position is stored as [x, y]; the first sheep was placed at (10, 53.5) and never
			// moved.
			Assert.Equal(new BsonArray { 10.0, 53.5 }, berta["position"]);
			Assert.Contains((BsonValue)"Berta", berta["values"].AsBsonArray);
		}

		[Fact]
		public void RedisOutputWritesAKeyPerAgentAndTick()
		{
			var run = new OutputRun(sheep: """, "output": "redis" """, cow: """, "output": "redis" """, globals: Servers);
			// The adapter is disposed when this block ends, before anything is read back, and Poll
			// absorbs any delay in the writes.
			using (var adapter = Start(run))
			{
				run.Context.CurrentTick = 2;
				adapter.WriteResults(2);
			}

			using var redis = ConnectionMultiplexer.Connect("127.0.0.1:6379");
			var database = redis.GetDatabase();
			var sheep = run.Sheep[1];
			// Each sheep at a tick gets a key of its id and tick holding a sorted set with one
			// JSON member, which also carries a geo position.
			var member = Poll(() => database.SortedSetRangeByRank($"{sheep.ID}_2"), members => members.Length > 0).Single();
			Assert.Equal("Clara", (string)JObject.Parse(member)["Name"]);
			var position = database.GeoPosition($"{sheep.ID}_2", member);
			// Redis stores geo positions with limited precision, so only 3 decimals are compared:
			// longitude 11 and latitude 53.5 of the second sheep.
			Assert.Equal(11, position.Value.Longitude, 3);
			Assert.Equal(53.5, position.Value.Latitude, 3);

			var cow = run.Cows[0];
			// A cow's key holds a plain string with its JSON rather than a sorted set.
			var json = Poll(() => database.StringGet($"{cow.ID}_2"), value => value.HasValue);
			Assert.Equal(cow.ID.ToString(), (string)JObject.Parse(json)["id"]);
			// Only tick 2 was written, so no key exists for tick 1.
			Assert.False(database.KeyExists($"{cow.ID}_1"));
		}

		[Fact]
		public void LiveVisualizationSendsLayersAgentsAndProgress()
		{
			// Binding to port 0 lets the system pick a free port; the listener is stopped so the
			// adapter's socket server can take that port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			// Only sheep enable the live view, and the server sends every 30 ms.
			var run = new OutputRun(sheep: """, "pythonVisualization": true """,
				globals: $$""" "webSocketOptions": { "port": {{port}}, "sendingIntervalInMilliseconds": 30 } """);
			// This options object is read back later to see the change a client message makes.
			var options = run.Loader.SimulationConfig.Globals.WebSocketOptions;

			using var adapter = Start(run);
			var vis = new BlockingCollection<string>();
			var progress = new BlockingCollection<string>();
			using var visClient = new WebSocket($"ws://127.0.0.1:{port}/vis");
			using var progressClient = new WebSocket($"ws://127.0.0.1:{port}/progress");
			// Handlers are attached before connecting so the first messages, sent on connection,
			// are not missed.
			visClient.OnMessage += (_, e) => vis.Add(e.Data);
			progressClient.OnMessage += (_, e) => progress.Add(e.Data);
			visClient.Connect();
			progressClient.Connect();

			// The first view message describes the layers: maxX 4 and 8 cells come from
			// PastureLayer.
			Assert.True(vis.TryTake(out var layers, 5000));
			var layerMessage = JObject.Parse(layers);
			Assert.Equal(4, (double)layerMessage["worldSize"]["maxX"]);
			Assert.Equal(8, layerMessage["rasters"][0]["cells"].Count());
			Assert.True(progress.TryTake(out var state, 5000));
			Assert.Equal(10, (long)JObject.Parse(state)["maxTicks"]);

			run.Context.CurrentTick = 1;
			adapter.WriteResults(1);
			Assert.True(vis.TryTake(out var agents, 5000));
			var entities = JArray.Parse(agents);
			// Only sheep enable the live view, so the entities are the three sheep at x 10, 11 and
			// 12.
			Assert.Equal(new[] { 10.0, 11, 12 }, entities.Select(entity => (double)entity["x"]).OrderBy(x => x));

			// A negative wait is sent; the interval must end at 0, and Poll waits because the
			// message is handled asynchronously.
			visClient.Send("""{"timeToWaitInMilliseconds": -5}""");
			Assert.Equal(0, Poll(() => options.SendingIntervalInMilliseconds, interval => interval == 0));
			adapter.TearDown();
		}

		[Fact]
		public void LayerMessagesStayJsonUnderACommaCulture()
		{
			var run = new OutputRun();
			var pasture = run.Serializers.LayerLoggers.Single(logger => logger.Entity is PastureLayer);
			var culture = CultureInfo.CurrentCulture;
			// de-DE writes 0.5 as "0,5", which would break the JSON if numbers were formatted with
			// the current culture.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				var raster = SocketSerializationHelper.SerializeRaster(pasture, out _);
				var extent = new BoundingBox(Position.CreatePosition(0.5, 0.25), Position.CreatePosition(4.5, 2.75));
				var message = JObject.Parse(SocketSerializationHelper.SerializeLayerMessage(new[] { raster }, null, extent, 1, 10));

				Assert.Equal(4.5, (double)message["worldSize"]["maxX"]);
				Assert.Equal(0.5, (double)message["rasters"][0]["cells"][0]);
			}
			finally
			{
				// The culture is restored in finally so later code on this thread is not left with
				// de-DE.
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void ASocketPathRegisteredAgainTakesTheNewHub()
		{
			using var writer = new SocketWriter(4567);
			writer.RegisterSocket<ProgressBroadcastHub>("progress", _ => { });

			// The path is given again with a leading slash; the call must still return a hub
			// rather than null.
			Assert.NotNull(writer.RegisterSocket<ProgressBroadcastHub>("/progress", _ => { }));
		}
	}
}
