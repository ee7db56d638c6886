/*
 * Adapts a simulation entity for output. After base initialisation it caches the entity's position
 * source and layer name. It then prepares a DataFrame with one value slot per non-ignored output
 * property, and seeds the BSON document with the layer and coordinates. SerializeToDocument later
 * refreshes x and y from the live position, and IsPositionSerializable lets callers keep only
 * entities inside a bounding box. Initialize must run before either of them, because both read the
 * cached position source.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.CompilerServices;
using Mars.Core.Data.Entities;
using Mars.Interfaces.Agents;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Model;
using MessagePack;
using Newtonsoft.Json;
using MongoDB.Bson.Serialization.Attributes;

namespace Mars.Core.Data.Compiler
{
    public abstract class AbstractEntityMapper : AbstractMapper<IEntity>,
        IGeneratedEntityLogger
    {
        /// <summary>
        /// Set only when the agent type has a layer reference; it stays null otherwise, and then no
        /// layer entry is written.
        /// </summary>
        private string _layerName;

        private IPositionable _positionable;

        /// <summary>
        /// Read from the cached entity on every access, so it follows movement; null when the
        /// entity is not positionable.
        /// </summary>
        [IgnoreMember]
        [JsonProperty(PropertyName = "position", NullValueHandling = NullValueHandling.Ignore)]
        [BsonElement("position")]
        [BsonIgnoreIfNull]
        [NotMapped]
        public Position Position => _positionable?.Position;

        public override void Initialize()
        {
            base.Initialize();
            
            if (Entity is IPositionable positionable)
            {
                _positionable = positionable;
            }

            //resolve layer name
            if (Type is AgentType agentType && agentType.LayerReference != null)
            {
                _layerName = agentType.LayerReference.TypeSimpleName;
            }

            // Values gets one slot per output property not marked Ignore; for example, five
            // properties with one ignored give four slots.
            Frame = new DataFrame
            {
                Position = Position,
                AgentType = Type.TypeSimpleName,
                AgentId = IdString,
                Values = new object[Type.OutputProperties.Count(type => !type.Ignore)]
            };

            //assign values
            if (_layerName != null)
            {
                BsonDocument.Add("layer", _layerName);
            }

            //assign values
            if (Entity is IPositionable entityPositionable && entityPositionable.Position != null)
            {
                // Coordinates are written only when the entity has a position at initialisation
                // time.
                BsonDocument.Add("x", Position.X);
                BsonDocument.Add("y", Position.Y);
            }
        }

        public bool IsPositionSerializable(BoundingBox box)
        {
           if (box == null)
           {
               // A null box counts as no match rather than throwing.
               return false;
           }

           // An entity without a position lies in no box.
           return _positionable?.Position != null && box.Contains(_positionable.Position.X, _positionable.Position.Y);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override MongoDB.Bson.BsonDocument SerializeToDocument()
        {
            base.SerializeToDocument();

            //assign values
            if (Position != null)
            {
                // Indexer assignment overwrites the x and y entries added in Initialize, or
                // creates them if the entity had no position then.
                BsonDocument["x"] = Position.X;
                BsonDocument["y"] = Position.Y;
            }

            return BsonDocument;
        }
    }
}
