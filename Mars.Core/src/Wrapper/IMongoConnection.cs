using System;
using MongoDB.Driver;

namespace Mars.Core.Data.Wrapper
{
    /// <summary>
    /// A connection to one MongoDB database.
    /// </summary>
    public interface IMongoConnection : IDisposable
    {
        IMongoCollection<T> GetCollection<T>(string name);

        void DropCollection(string name);
    }
}
