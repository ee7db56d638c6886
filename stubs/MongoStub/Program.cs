// Stand-in for a MongoDB server, for tests only: it speaks just the part of the wire protocol that the
// MongoDB .NET driver 2.30 uses for the wrappers' calls and keeps every collection in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStub
{
	/// <summary>
	/// Listens on 127.0.0.1 (port from the first argument, default 27017) and answers OP_QUERY and OP_MSG commands.
	/// </summary>
	public static class Program
	{
		private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;

		/// <summary>"database.collection" → its documents in insertion order.</summary>
		private static readonly Dictionary<string, List<BsonDocument>> Collections = new Dictionary<string, List<BsonDocument>>();

		/// <summary>Open cursors: id → namespace and the documents not yet returned.</summary>
		private static readonly Dictionary<long, (string Ns, Queue<BsonDocument> Left)> Cursors =
			new Dictionary<long, (string, Queue<BsonDocument>)>();

		private static readonly object Gate = new object();
		private static long _nextCursorId;
		private static int _nextRequestId, _nextConnectionId;

		public static async Task Main(string[] args)
		{
			var port = args.Length > 0 ? int.Parse(args[0]) : 27017;
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine($"MongoStub listening on 127.0.0.1:{port}");
			while (true)
			{
				var client = await listener.AcceptTcpClientAsync();
				_ = Task.Run(() => Serve(client, Interlocked.Increment(ref _nextConnectionId)));
			}
		}

		private static async Task Serve(TcpClient client, int connectionId)
		{
			using (client)
			{
				try
				{
					var stream = client.GetStream();
					var header = new byte[16];
					while (await ReadExact(stream, header))
					{
						var length = BitConverter.ToInt32(header, 0);
						var requestId = BitConverter.ToInt32(header, 4);
						var opCode = BitConverter.ToInt32(header, 12);
						var body = new byte[length - 16];
						if (!await ReadExact(stream, body)) return;

						var reader = new BinaryReader(new MemoryStream(body));
						byte[] reply;
						if (opCode == OpQuery)
						{
							reader.ReadInt32(); // flags
							var fullName = ReadCString(reader);
							reader.ReadInt32(); // numberToSkip
							reader.ReadInt32(); // numberToReturn
							var query = ReadDocument(reader);
							if (query.ElementCount > 0 && query.GetElement(0).Name == "$query")
								query = query[0].AsBsonDocument;
							var db = fullName.EndsWith(".$cmd") ? fullName.Substring(0, fullName.Length - 5) : null;
							var result = db == null
								? Error(2, "only commands on <db>.$cmd are supported with OP_QUERY")
								: Run(db, query, connectionId);
							reply = Frame(requestId, OpReply, w =>
							{
								w.Write(0); // responseFlags
								w.Write(0L); // cursorID
								w.Write(0); // startingFrom
								w.Write(1); // numberReturned
								w.Write(result.ToBson());
							});
						}
						else if (opCode == OpMsg)
						{
							var flags = reader.ReadUInt32();
							var end = body.Length - ((flags & 1) != 0 ? 4 : 0); // checksum at the end when flagged
							BsonDocument command = null;
							var sequences = new List<(string, BsonArray)>();
							while (reader.BaseStream.Position < end)
							{
								if (reader.ReadByte() == 0)
								{
									command = ReadDocument(reader);
									continue;
								}

								var sectionEnd = reader.BaseStream.Position + reader.ReadInt32();
								var identifier = ReadCString(reader);
								var documents = new BsonArray();
								while (reader.BaseStream.Position < sectionEnd) documents.Add(ReadDocument(reader));
								sequences.Add((identifier, documents));
							}

							foreach (var (identifier, documents) in sequences) command[identifier] = documents;
							var result = Run(command.GetValue("$db", "admin").AsString, command, connectionId);
							if ((flags & 2) != 0) continue; // moreToCome: the client expects no answer
							reply = Frame(requestId, OpMsg, w =>
							{
								w.Write(0u); // flagBits
								w.Write((byte) 0);
								w.Write(result.ToBson());
							});
						}
						else
						{
							return; // any other opcode: close the connection
						}

						await stream.WriteAsync(reply);
					}
				}
				catch (IOException)
				{
				}
			}
		}

		private static async Task<bool> ReadExact(NetworkStream stream, byte[] buffer)
		{
			var read = 0;
			while (read < buffer.Length)
			{
				var n = await stream.ReadAsync(buffer, read, buffer.Length - read);
				if (n == 0) return false;
				read += n;
			}

			return true;
		}

		private static string ReadCString(BinaryReader reader)
		{
			var bytes = new List<byte>();
			byte b;
			while ((b = reader.ReadByte()) != 0) bytes.Add(b);
			return Encoding.UTF8.GetString(bytes.ToArray());
		}

		private static BsonDocument ReadDocument(BinaryReader reader)
		{
			var length = reader.ReadInt32();
			reader.BaseStream.Position -= 4;
			return BsonSerializer.Deserialize<BsonDocument>(reader.ReadBytes(length));
		}

		/// <summary>A message with the standard header (length, requestID, responseTo, opCode) before the payload.</summary>
		private static byte[] Frame(int responseTo, int opCode, Action<BinaryWriter> payload)
		{
			var buffer = new MemoryStream();
			var writer = new BinaryWriter(buffer);
			writer.Write(0);
			writer.Write(Interlocked.Increment(ref _nextRequestId));
			writer.Write(responseTo);
			writer.Write(opCode);
			payload(writer);
			writer.Seek(0, SeekOrigin.Begin);
			writer.Write((int) buffer.Length);
			return buffer.ToArray();
		}

		private static BsonDocument Error(int code, string message) =>
			new BsonDocument { { "ok", 0.0 }, { "errmsg", message }, { "code", code } };

		/// <summary>Runs one command; the first element of the command document names it.</summary>
		private static BsonDocument Run(string db, BsonDocument command, int connectionId)
		{
			var name = command.ElementCount > 0 ? command.GetElement(0).Name : "";
			var ns = db + "." + (command.ElementCount > 0 && command[0].IsString ? command[0].AsString : "");
			try
			{
				lock (Gate)
				{
					switch (name.ToLowerInvariant())
					{
						case "hello":
						case "ismaster":
							return new BsonDocument
							{
								{ "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
								{ "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 },
								{ "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow },
								{ "logicalSessionTimeoutMinutes", 30 }, { "connectionId", connectionId },
								{ "minWireVersion", 0 }, { "maxWireVersion", 17 }, { "readOnly", false }, { "ok", 1.0 }
							};
						case "ping":
						case "endsessions":
							return new BsonDocument("ok", 1.0);
						case "buildinfo":
							return new BsonDocument
							{
								{ "version", "6.0.0" }, { "versionArray", new BsonArray { 6, 0, 0, 0 } }, { "ok", 1.0 }
							};
						case "drop":
							if (!Collections.Remove(ns)) return Error(26, "ns not found");
							return new BsonDocument { { "ns", ns }, { "nIndexesWas", 1 }, { "ok", 1.0 } };
						case "createindexes":
							// No index is stored, and the counts come from the request alone, so a
							// second createIndexes again reports its indexes as new, unlike
							// MongoDB, which counts the indexes that already exist.
							var created = !Collections.ContainsKey(ns);
							if (created) Collections[ns] = new List<BsonDocument>();
							return new BsonDocument
							{
								{ "createdCollectionAutomatically", created }, { "numIndexesBefore", 1 },
								{ "numIndexesAfter", 1 + command["indexes"].AsBsonArray.Count }, { "ok", 1.0 }
							};
						case "insert":
							return Insert(ns, command["documents"].AsBsonArray);
						case "delete":
							return Delete(ns, command["deletes"].AsBsonArray);
						case "find":
							return Find(ns, command);
						case "getmore":
							return GetMore(command);
						case "killcursors":
							var ids = command["cursors"].AsBsonArray;
							// Every requested id is reported as killed, even one that was not
							// open, whereas MongoDB lists unknown ids under cursorsNotFound.
							foreach (var id in ids) Cursors.Remove(id.ToInt64());
							return new BsonDocument
							{
								{ "cursorsKilled", ids }, { "cursorsNotFound", new BsonArray() },
								{ "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() }, { "ok", 1.0 }
							};
						default:
							return Error(59, $"no such command: '{name}'");
					}
				}
			}
			catch (Exception e)
			{
				return Error(2, e.Message);
			}
		}

		private static List<BsonDocument> Collection(string ns) =>
			Collections.TryGetValue(ns, out var list) ? list : Collections[ns] = new List<BsonDocument>();

		private static BsonDocument Insert(string ns, BsonArray documents)
		{
			var list = Collection(ns);
			foreach (var value in documents)
			{
				var document = value.AsBsonDocument;
				// Documents are added without any uniqueness check on _id, unlike MongoDB, which
				// rejects a duplicate _id with a duplicate key error.
				if (!document.Contains("_id")) document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
				list.Add(document);
			}

			return new BsonDocument { { "n", documents.Count }, { "ok", 1.0 } };
		}

		private static BsonDocument Delete(string ns, BsonArray deletes)
		{
			var removed = 0;
			if (Collections.TryGetValue(ns, out var list))
			{
				foreach (var value in deletes)
				{
					var delete = value.AsBsonDocument;
					var hits = Matcher.Select(list, delete["q"].AsBsonDocument);
					if (delete.GetValue("limit", 0).ToInt32() == 1) hits = hits.Take(1).ToList();
					foreach (var hit in hits) list.Remove(hit);
					removed += hits.Count;
				}
			}

			return new BsonDocument { { "n", removed }, { "ok", 1.0 } };
		}

		/// <summary>
		/// Only filter, limit, projection, batchSize and singleBatch are read; sort and skip are
		/// ignored here, while MongoDB applies them.
		/// </summary>
		private static BsonDocument Find(string ns, BsonDocument command)
		{
			var source = Collections.TryGetValue(ns, out var list) ? list : new List<BsonDocument>();
			IEnumerable<BsonDocument> hits = Matcher.Select(source, command.GetValue("filter", new BsonDocument()).AsBsonDocument);
			var limit = Math.Abs(command.GetValue("limit", 0).ToInt64());
			if (limit > 0) hits = hits.Take((int) limit);
			var projection = command.GetValue("projection", BsonNull.Value);
			var rest = new Queue<BsonDocument>(hits.Select(d => Matcher.Project(d, projection as BsonDocument)));

			var batchSize = command.GetValue("batchSize", 101).ToInt32();
			var firstBatch = new BsonArray();
			while (rest.Count > 0 && firstBatch.Count < batchSize) firstBatch.Add(rest.Dequeue());
			long cursorId = 0;
			if (rest.Count > 0 && !command.GetValue("singleBatch", false).ToBoolean())
				Cursors[cursorId = ++_nextCursorId] = (ns, rest);

			return Cursor("firstBatch", firstBatch, cursorId, ns);
		}

		private static BsonDocument GetMore(BsonDocument command)
		{
			var cursorId = command["getMore"].ToInt64();
			if (!Cursors.TryGetValue(cursorId, out var cursor)) return Error(43, $"cursor id {cursorId} not found");
			var batchSize = command.GetValue("batchSize", int.MaxValue).ToInt32();
			var batch = new BsonArray();
			while (cursor.Left.Count > 0 && batch.Count < batchSize) batch.Add(cursor.Left.Dequeue());
			if (cursor.Left.Count == 0)
			{
				Cursors.Remove(cursorId);
				cursorId = 0;
			}

			return Cursor("nextBatch", batch, cursorId, cursor.Ns);
		}

		private static BsonDocument Cursor(string batchName, BsonArray batch, long cursorId, string ns) =>
			new BsonDocument
			{
				{ "cursor", new BsonDocument { { batchName, batch }, { "id", new BsonInt64(cursorId) }, { "ns", ns } } },
				{ "ok", 1.0 }
			};
	}
}
