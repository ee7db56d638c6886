/*
 * Flat output record for one agent at one tick: identifiers, time, position, orientation, pitch
 * and an array of property values. Its attributes map it to JSON, BSON, MessagePack and relational
 * columns. MessagePack keys 0 to 8 fix the binary field order, so renumbering or reordering them
 * changes the serialized layout. Position itself is excluded from every serializer, and its
 * coordinates are emitted through the read-only PositionArray instead. Equality compares only the
 * tick and the agent id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using MessagePack;
using Mars.Interfaces.Environments;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;

namespace Mars.Core.Data.Entities
{
    /// <summary>
    /// Data layout of a single agent
    /// </summary>
    [MessagePackObject]
    public sealed class DataFrame : IEquatable<DataFrame>,
        IPositionable
    {
        #region database specific properties

        #region generic

        /// <summary>
        /// Relational primary key generated by the database; it is excluded from JSON, BSON and
        /// MessagePack output.
        /// </summary>
        [IgnoreMember]
        [System.ComponentModel.DataAnnotations.Key]
        [BsonIgnore]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [JsonIgnore]
        public int RID { get; set; }

        #endregion

        #region sql

        /// <summary>
        /// Stored in a column named ID in relational mappings, while JSON and BSON use the name
        /// agentId.
        /// </summary>
        [JsonProperty(PropertyName = "agentId", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        [Column("ID")]
        [BsonElement("agentId")]
        [BsonIgnoreIfNull]
        [Key(0)]
        public string AgentId { get; set; }

        [JsonProperty(PropertyName = "agentType", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        [Column("Type")]
        [BsonElement("type")]
        [BsonIgnoreIfNull]
        [Key(1)]
        public string AgentType { get; set; }

        /// <summary>
        /// With DefaultValueHandling.Ignore, a tick of zero is left out of JSON output; the same
        /// applies to a step of zero.
        /// </summary>
        [JsonProperty(PropertyName = "tick", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        [Column("Tick")]
        [BsonElement("tick")]
        [BsonIgnoreIfNull]
        [Key(2)]
        public long Tick { get; set; }

        [JsonProperty(PropertyName = "step", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        [Column("Step")]
        [BsonElement("step")]
        [BsonIgnoreIfNull]
        [Key(3)]
        public long Step { get; set; }

        [JsonProperty(PropertyName = "dateTime", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        [Column("DateTime")]
        [BsonElement("dateTime")]
        [BsonIgnoreIfNull]
        [Key(4)]
        public DateTime? DateTime { get; set; }


        /// <summary>
        /// Computed from Position on every read and has no setter; null when Position is null, and
        /// marked NotMapped so no relational column holds it.
        /// </summary>
        [JsonProperty(PropertyName = "position", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        [BsonElement("position")]
        [BsonIgnoreIfNull]
        [NotMapped]
        [Key(5)]
        public double[] PositionArray => Position?.PositionArray;
        
        [JsonProperty(PropertyName = "orientation", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        [Column("Orientation")]
        [BsonElement("orientation")]
        [BsonIgnoreIfNull]
        [Key(6)]
        public double? Orientation { get; set; }

        [JsonProperty(PropertyName = "pitch", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        [Column("Pitch")]
        [BsonElement("pitch")]
        [BsonIgnoreIfNull]
        [Key(7)]
        public double? Pitch { get; set; }

        /// <summary>
        /// Excluded from MessagePack and relational mappings, so only JSON and BSON carry this
        /// dictionary.
        /// </summary>
        [JsonProperty(PropertyName = "properties", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        [BsonElement("properties")]
        [BsonIgnoreIfNull]
        [NotMapped]
        [IgnoreMember]
        public IDictionary<string, object> Properties { get; set; }

        /// <summary>
        /// Ordered property values; AbstractEntityMapper sizes this array to the count of
        /// non-ignored output properties.
        /// </summary>
        [JsonProperty(PropertyName = "values", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        [BsonElement("values")]
        [BsonIgnoreIfNull]
        [Key(8)]
        public object[] Values { get; set; }

        #endregion

        #endregion

        /// <summary>
        /// Two frames match when tick and agent id match, whatever their type, position or values;
        /// for example, tick 3 with id a equals tick 3 with id a even if positions differ. If the
        /// other frame has a negative tick, the result is false, even when a frame is compared with
        /// itself.
        /// </summary>
        public bool Equals(DataFrame other)
        {
            if (other == null)
            {
                return false;
            }

            if (other.Tick < 0)
            {
                return false;
            }

            // Inside the class, the two-argument Equals is the static object.Equals, which boxes
            // both ticks and compares them by value.
            return Equals(Tick, other.Tick) && Equals(AgentId, other.AgentId);
        }
        
        /// <summary>
        /// Settable, unlike PositionArray; AbstractEntityMapper assigns it when it builds the
        /// frame.
        /// </summary>
        [BsonIgnore]
        [IgnoreMember]
        [BsonIgnoreIfNull]
        [JsonIgnore]
        public Position Position { get; set; }
    }
}
