using System;
using Mars.Interfaces.Model.Options;
using MongoDB.Driver;

namespace Mars.Core.Data.Wrapper.Document
{
	/// <summary>
	/// A connection to the database that the options name, on the server they name.
	/// </summary>
	public class MongoConnection : IMongoConnection
	{
		private readonly IMongoDatabase _database;

		public MongoConnection(MongoOptions options)
		{
			var settings = new MongoClientSettings
			{
				Server = new MongoServerAddress(options.Host, options.Port),
				DirectConnection = true,
				ServerSelectionTimeout = TimeSpan.FromSeconds(5)
			};
			if (!string.IsNullOrEmpty(options.HostUserName))
				settings.Credential = MongoCredential.CreateCredential("admin", options.HostUserName, options.HostPassword);

			_database = new MongoClient(settings).GetDatabase(options.DatabaseName);
		}

		public IMongoCollection<T> GetCollection<T>(string name) => _database.GetCollection<T>(name);

		public void DropCollection(string name) => _database.DropCollection(name);

		/// <summary>
		/// Releases nothing: the driver shares one cluster among all clients with equal settings for
		/// the life of the process, so disposing it here would break the other connections.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
