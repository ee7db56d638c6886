using System;
using System.Collections.Generic;
using Mars.Core.Data.Entities;
using Mars.Interfaces.Agents;
using Mars.Interfaces.Environments;
using MongoDB.Bson;

namespace Mars.Core.Data
{
    /// <summary>
    /// A generated logger of an agent or entity.
    /// </summary>
    public interface IGeneratedEntityLogger : IGeneratedLogger<IEntity>
    {
        /// <summary>
        /// The position of the entity, if it has one.
        /// </summary>
        Position Position { get; }

        /// <summary>
        /// True when the entity has a position inside the box.
        /// </summary>
        bool IsPositionSerializable(BoundingBox box);

        byte[] Serialize();

        byte[] SerializeCompressed();

        void Serialize(System.IO.Stream stream);

        void SerializeCompressed(System.IO.Stream stream);

        string SerializeToJson();

        string SerializeToJsonCompressed();

        BsonDocument SerializeToDocument();

        DataFrame SerializeToFrame();

        /// <summary>
        /// Name, value and type of each output property.
        /// </summary>
        IEnumerable<(string, object, Type)> SerializeProperties();

        IEnumerable<object> SerializePropertyValues();

        object SerializeValueFor(string propertyName);
    }
}
