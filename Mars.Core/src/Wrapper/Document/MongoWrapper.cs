using System;
using System.Collections.Generic;
using System.Linq;
using Mars.Core.Data.Entities;
using MongoDB.Driver;
using Mars.Core.Model;
using Mars.Interfaces.Model.Options;

namespace Mars.Core.Data.Wrapper.Document
{
	internal class MongoWrapper : AbstractWrapper<MongoOptions>, IMongoWrapper
	{
		private IMongoCollection<DataFrame> _frameCollection;

		/// <summary>
		/// Initializes a new instance of the <see cref="MongoWrapper"/> class.
		/// </summary>
		/// <param name="configLoader">The configuration object.</param>
		/// <param name="serializerManager">The serializer manager.</param>
		/// <param name="mongoConnection">The connection to a mongo db</param>
		/// <param name="options">Options for creating the database adapter</param>
		/// <exception cref="ArgumentException">Missing mongo connection</exception>
		public MongoWrapper(IConfigLoader configLoader,
			ISerializerManager serializerManager,
			IMongoConnection mongoConnection,
			MongoOptions options) 
			: base(configLoader, serializerManager, options)
		{
			Connection = mongoConnection ?? throw new ArgumentException(
				"Missing mongo connection in mongodb wrapper. Check out, that the connection are configured correctly");
		}

		private IMongoConnection Connection { get; }

		private IMongoCollection<DataFrame> FrameCollection
		{
			// Fetched lazily on first use. The name is the simulation identifier with "-kf"
			// appended, so each simulation keeps its own frame collection.
			get => _frameCollection ?? 
			       (_frameCollection = Connection.GetCollection<DataFrame>(ConfigLoader.SimulationIdentifier + "-kf"));
			set => _frameCollection = value;
		}

		/// <summary>
		/// Unordered insertion lets the server continue after a failing document; validation is
		/// skipped for throughput.
		/// </summary>
		private static readonly InsertManyOptions InsertionOptions = new InsertManyOptions
		{
			IsOrdered = false,
			BypassDocumentValidation = true
		};
		
		public override void SaveSnapshot(long currentTick, IGeneratedTypeLogger typeLogger)
		{
			// Only entities that MapperHelper accepts for this tick are written as frames.
			WriteEntityKeyFrames(typeLogger.EntityProxies
				.Where(logger => MapperHelper.CanEntityBeWritten(logger, currentTick))
				.Select(AbstractWrapper.FrameSelector));
		}

		private void WriteEntityKeyFrames(IEnumerable<DataFrame> results)
		{
			// The write finishes before SaveSnapshot returns, and its errors reach the caller. A
			// tick without frames writes nothing, because the driver refuses an empty batch.
			var frames = results.ToList();
			if (frames.Count > 0)
				FrameCollection.InsertMany(frames, InsertionOptions);
		}

		public override void Dispose()
		{
			Connection.Dispose();
			// Clearing the cached collection means a later access would fetch it again from the
			// disposed connection.
			FrameCollection = null;
		}
	}
}
