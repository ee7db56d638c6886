using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Runtime.CompilerServices;
using MessagePack;
using Mars.Core.Data.Entities;
using Mars.Interfaces.Model;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;

namespace Mars.Core.Data.Compiler
{
    /// <summary>
    ///     A compiling wrapper for a simulation model or element. It is responsable for the serialization and agent filter
    ///     selection. BSON-, MsgPack and Json- Serializer attributes are currently added via reflection-emit.
    /// </summary>
    [MessagePackObject]
    public abstract class AbstractMapper<TModel> : AbstractJitMapper, IGeneratedLogger<TModel>
    {
        private Guid _id;
        /// <summary>
        /// Built once in Initialize and refreshed on every SerializeToDocument call, so all calls
        /// return the same document instance.
        /// </summary>
        protected BsonDocument BsonDocument;

        /// <summary>
        /// Never assigned here; SerializeToFrame needs a derived type to create it first.
        /// </summary>
        protected DataFrame Frame;

        /// <summary>
        /// Shared by all wrappers of a given TModel; LZ4 block compression is used by the
        /// compressed serializers.
        /// </summary>
        protected static readonly MessagePackSerializerOptions CompressionOptions = MessagePackSerializer.DefaultOptions.WithCompression(MessagePackCompression.Lz4Block);

        /// <inheritdoc />
        [Newtonsoft.Json.JsonIgnore]
        [BsonIgnore]
        [IgnoreMember]
        [ColumnAttribute("RID")]
        public virtual long RId { get; set; }

        /// <inheritdoc />
        [Key(0)]
        [JsonProperty(PropertyName = "tick")]
        [BsonElement("tick")]
        [ColumnAttribute("Tick")]
        public virtual long Tick {
            // Tick, Step and DateTime hold no state of their own; setting them writes into the
            // shared simulation context and affects every wrapper that uses it.
            get => Context.CurrentTick;
            set => Context.CurrentTick = value;
        }

        /// <inheritdoc />
        [Key(1)]
        [JsonProperty(PropertyName = "step")]
        [BsonElement("step")]
        [ColumnAttribute("Step")]
        public virtual long Step {
            get => Context.CurrentStep;
            set { Context.CurrentStep = value; }
        }

        /// <inheritdoc />
        [Key(2)]
        [JsonProperty(PropertyName = "dateTime", NullValueHandling = NullValueHandling.Ignore)]
        [BsonElement("dateTime")]
        [System.ComponentModel.DataAnnotations.Schema.Column("DateTime")]
        [BsonIgnoreIfNull]
        public virtual DateTime? DateTime { get => Context.CurrentTimePoint; set => Context.CurrentTimePoint = value; }

        /// <summary>
        ///     Gets or sets the model instance.
        /// </summary>
        [IgnoreMember]
        [System.Text.Json.Serialization.JsonIgnore]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        [BsonIgnore]
        public virtual TModel Entity { get; set; }

        /// <inheritdoc />
        [IgnoreMember]
        [JsonIgnore]
        [BsonIgnore]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public Guid Id {
            get => _id;
            // IdString is kept in sync only through this setter; assigning IdString directly
            // leaves Id unchanged.
            set {
                _id = value;
                // Keeps the whole standard 36-character form, so IdString equals the ID as text.
                IdString = value.ToString();
            }
        }

        /// <inheritdoc />
        [Key(4)]
        [JsonProperty(PropertyName = "id")]
        [BsonElement("id")]
        [ColumnAttribute("ID")]
        [BsonIgnoreIfNull]
        public virtual string IdString { get; set; }

        /// <summary>
        ///     Initialize the Proxies with necessary simulation information.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            // Context and Type must be set before this call; the document is created once here,
            // and later calls only overwrite its step, tick and dateTime entries.
            BsonDocument = new BsonDocument {
                { "tick", Context.CurrentTick },
                { "step", Context.CurrentTick },
                { "type", Type.TypeSimpleName },
                { "id", IdString }
            };

            // dateTime is added only for time-referenced contexts, so the key is absent otherwise.
            if (Context.IsTimeReferenced) {
                BsonDocument.Add("dateTime", Context.CurrentTimePoint);
            }
        }

        /// <summary>
        /// Default accepts every entity; generated code overrides this when the type has output
        /// filters.
        /// </summary>
        public virtual bool IsSerializable() => true;

        /// <summary>
        ///     Serialize proxy data into Byte array - Could later be extended.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public abstract byte[] Serialize();

        /// <summary>
        ///     Serializes proxy data into compressed Byte array (LZ4 - Binary)
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public abstract byte[] SerializeCompressed();

        /// <summary>
        ///     Serializes proxy data into a json string.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public abstract string SerializeToJson();

        /// <summary>
        ///     Serializes proxy data into a BSON document.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public virtual BsonDocument SerializeToDocument()
        {
            // Step is overwritten here, so the tick value stored under "step" at initialization
            // does not reach the output.
            BsonDocument["step"] = Context.CurrentStep;
            BsonDocument["tick"] = Context.CurrentTick;
            if (Context.IsTimeReferenced) {
                BsonDocument["dateTime"] = Context.CurrentTimePoint;
            }

            return BsonDocument;
        }

        /// <summary>
        ///     serializes to a value list
        /// </summary>
        public virtual DataFrame SerializeToFrame()
        {
            // Only the time fields are refreshed; the rest of the frame is left as the derived
            // type filled it.
            Frame.Tick = Context.CurrentTick;
            Frame.Step = Context.CurrentStep;
            Frame.DateTime = Context.CurrentTimePoint;

            return Frame;
        }

        /// <summary>
        ///     serializes to a compressed json string
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public abstract string SerializeToJsonCompressed();


        /// <summary>
        ///     Serializes proxy data into stream - Could later be extended
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public abstract void Serialize(Stream stream);

        /// <summary>
        ///     Serializes proxy data into stream - Could later be extended
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public abstract void SerializeCompressed(Stream stream);


        /// <summary>
        /// Creates a tuple list of serialized properties with name/value/type
        /// </summary>
        /// <returns></returns>
        public abstract IEnumerable<(string, object, Type)> SerializeProperties();

        /// <summary>
        ///     Creates an enumerable of serialized property values
        /// </summary>
        public abstract IEnumerable<object> SerializePropertyValues();

        /// <summary>
        ///     Returns the serialized value of the given property.
        /// </summary>
        public abstract object SerializeValueFor(string propertyName);
    }
}
