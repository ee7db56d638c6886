/*
 * Checks the entity proxies kept for each agent. A proxy's JSON, MessagePack (plain and LZ4),
 * stream, document and frame forms and its property lists must show the agent's current values and
 * the shared context's tick and step at the moment of the call. Ignored properties stay out of
 * every form, each agent has one proxy with its own key, and MapperHelper.CanEntityBeWritten
 * applies filters, frequency and listed ticks per tick.
 */
using System.IO;
using System.Linq;
using Mars.Core.Data.Wrapper;
using Mars.Interfaces.Environments;
using MessagePack;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mars.Tests.Core.Output
{
	public class ProxyTests
	{
		[Fact]
		public void AProxySerializesTheCurrentStateOfItsAgent()
		{
			var run = new OutputRun();
			var sheep = run.Sheep[0];
			var proxy = run.ProxyOf(sheep);
			// Tick, step, name and position change after the proxy is fetched, so the assertions
			// prove the proxy reads live state, not a copy taken at creation.
			run.Context.CurrentTick = 3;
			run.Context.CurrentStep = 4;
			sheep.Name = "Bertha";
			sheep.Position = Position.CreatePosition(13, 52);

			var json = JObject.Parse(proxy.SerializeToJson());
			Assert.Equal(sheep.ID.ToString(), (string)json["id"]);
			Assert.Equal(3, (long)json["tick"]);
			Assert.Equal(4, (long)json["step"]);
			Assert.Equal("Sheep", (string)json["type"]);
			Assert.Equal(new[] { 13, 52.0 }, json["position"].ToObject<double[]>());
			Assert.Equal("Bertha", (string)json["Name"]);
			// Weight is not set here, so 410.5 is the value this sheep was spawned with.
			Assert.Equal(410.5, (double)json["Weight"]);
			Assert.Equal("Coarse", (string)json["Wool"]);

			// The binary array starts with tick, step, a null, the type and the id; MessagePack
			// reads small integers back as byte, so the Select widens them to long before
			// comparing with 3L and 4L.
			var binary = MessagePackSerializer.Deserialize<object[]>(proxy.Serialize());
			Assert.Equal(new object[] { 3L, 4L, null, "Sheep", sheep.ID.ToString() },
				binary.Take(5).Select(value => value is byte number ? (long)number : value));
			Assert.Contains("Bertha", binary);
			// The LZ4 block form must decode to the same array as the plain binary form.
			var compressed = MessagePackSerializer.Deserialize<object[]>(proxy.SerializeCompressed(),
				MessagePackSerializerOptions.Standard.WithCompression(MessagePackCompression.Lz4Block));
			Assert.Equal(binary, compressed);
			var stream = new MemoryStream();
			proxy.Serialize(stream);
			// The stream overloads must write the same bytes as the methods that return arrays.
			Assert.Equal(proxy.Serialize(), stream.ToArray());
			stream = new MemoryStream();
			proxy.SerializeCompressed(stream);
			Assert.Equal(proxy.SerializeCompressed(), stream.ToArray());
			// The compressed JSON is an array with the type at index 3, the same place as in the
			// binary form.
			Assert.Equal("Sheep", (string)JArray.Parse(proxy.SerializeToJsonCompressed())[3]);

			var document = proxy.SerializeToDocument();
			Assert.Equal(sheep.ID.ToString(), document["id"].AsString);
			Assert.Equal(3, document["tick"].ToInt64());
			// The document keeps the position's x as a field of its own.
			Assert.Equal(13, document["x"].AsDouble);
			Assert.Equal("Bertha", document["Name"].AsString);
			Assert.Equal("FieldLayer", document["layer"].AsString);

			var frame = proxy.SerializeToFrame();
			Assert.Equal(sheep.ID.ToString(), frame.AgentId);
			Assert.Equal("Sheep", frame.AgentType);
			Assert.Equal(3, frame.Tick);
			Assert.Equal(new[] { 13, 52.0 }, frame.PositionArray);
			// Frames keep Wool as the enum value, while the JSON above holds the string "Coarse".
			Assert.Equal(new object[] { 3, "Bertha", 410.5, Wool.Coarse }, frame.Values);

			Assert.Equal(410.5, proxy.SerializeValueFor("Weight"));
			Assert.Contains(("Name", "Bertha", typeof(string)), proxy.SerializeProperties());
			Assert.Equal(frame.Values, proxy.SerializePropertyValues());
		}

		[Fact]
		public void OnlyAPositionedAgentLiesInABox()
		{
			var run = new OutputRun();
			var proxy = run.ProxyOf(run.Sheep[0]);
			var box = new BoundingBox(Position.CreatePosition(0, 0), Position.CreatePosition(20, 60));

			// The box spans 0..20 by 0..60, so the sheep at (10, 53.5) lies inside until its
			// position is cleared.
			Assert.True(proxy.IsPositionSerializable(box));
			run.Sheep[0].Position = null;
			Assert.False(proxy.IsPositionSerializable(box));
		}

		[Fact]
		public void AnIgnoredPropertyReachesNoOutputForm()
		{
			var run = new OutputRun();
			var sheep = run.Sheep[1];
			var proxy = run.ProxyOf(sheep);
			// Changing Weight shows the frame takes up the new 390 while Secret stays out.
			sheep.Weight = 390;

			Assert.Null(JObject.Parse(proxy.SerializeToJson())["Secret"]);
			Assert.DoesNotContain(proxy.SerializeProperties(), property => property.Item1 == "Secret");
			Assert.False(proxy.SerializeToDocument().Contains("Secret"));
			Assert.Equal(new object[] { 2, "Clara", 390.0, Wool.Coarse }, proxy.SerializeToFrame().Values);
			Assert.DoesNotContain("hidden", MessagePackSerializer.Deserialize<object[]>(proxy.Serialize()));
		}

		[Fact]
		public void EachRegisteredAgentKeepsOneProxy()
		{
			var run = new OutputRun();
			var logger = run.LoggerOf<Sheep>();

			var proxies = logger.EntityProxies.ToList();

			// Both sides are sorted because the order of EntityProxies is not asserted, only that
			// the ids match the spawned sheep.
			Assert.Equal(run.Sheep.Select(sheep => sheep.ID).OrderBy(id => id), proxies.Select(proxy => proxy.Id).OrderBy(id => id));
			// Enumerating EntityProxies a second time must give equal proxies in the same order.
			Assert.Equal(proxies, logger.EntityProxies);
			Assert.Equal(3, proxies.Select(proxy => proxy.ProxyKey).Distinct().Count());
			Assert.All(proxies, proxy => Assert.Same(run.Context, proxy.Context));
		}

		[Fact]
		public void FiltersFrequencyAndTicksDecideWhichAgentsAreWritten()
		{
			// Sheep exclude the Weight value 380, are written every second tick and also at tick
			// 3; cows include only one name.
			var run = new OutputRun(
				sheep: """, "outputFilter": [ { "name": "Weight", "values": [ 380.0 ], "operator": "exclude" } ], "outputFrequency": 2, "outputTicks": [ 3 ]""",
				cow: """, "outputFilter": [ { "name": "Name", "values": [ "Berta" ], "operator": "include" } ]""");

			// Names of the proxies of type T that may be written at the given tick, sorted for
			// comparison.
			string[] Written<T>(long tick) => run.LoggerOf<T>().EntityProxies
				.Where(proxy => MapperHelper.CanEntityBeWritten(proxy, tick))
				.Select(proxy => (string)proxy.SerializeValueFor("Name")).OrderBy(name => name).ToArray();

			// Tick 1: cows pass on their include filter alone, while no sheep is written because 1
			// is neither a multiple of 2 nor listed.
			Assert.Equal(new[] { "Berta" }, Written<Cow>(1));
			Assert.Empty(Written<Sheep>(1));
			// Tick 2 hits the frequency and the exclude filter drops one of the three sheep; tick
			// 3 is written only because it is listed; tick 5 meets neither rule.
			Assert.Equal(new[] { "Berta", "Dora" }, Written<Sheep>(2));
			Assert.Equal(new[] { "Berta", "Dora" }, Written<Sheep>(3));
			Assert.Empty(Written<Sheep>(5));
		}
	}
}
