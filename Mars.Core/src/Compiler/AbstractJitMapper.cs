/*
 * Base class for generated mappers that wrap a simulation element and carry the references it
 * needs (`Type`, `Context`, `ConfigLoader`, `Culture`). These references are assigned through
 * property setters before use. `Initialize` reads `Type` once to set `TypeName` and choose
 * `Culture`, so `Type` must be assigned before it runs. Of the members declared here, only
 * `TypeName` carries a serialization key. Every other member declared here is marked ignored for
 * MessagePack, Json, Bson and table mapping. `HasOutputProperties` computes its answer lazily from
 * `Type` and caches it. `ToString` returns `TypeName`, and the hash code is `ProxyKey`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using MessagePack;
using Mars.Core.Model;
using Mars.Interfaces;
using Mars.Interfaces.Model;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;
using ServiceStack.DataAnnotations;

namespace Mars.Core.Data.Compiler
{
    /// <summary>
    ///     A wrapper for an object used to allow runtime generation of type specific serializers and simulation
    ///     compatible property injection.
    /// </summary>
    [MessagePackObject]
    public abstract class AbstractJitMapper : IOutputLogger
    {
        /// <summary>
        /// Null means the output check has not run yet; after the first read of
        /// `HasOutputProperties` it holds the cached answer.
        /// </summary>
        private bool? _hasOutput;
        /// <summary>
        /// Set by the first `Initialize` call so that later calls return without touching
        /// `TypeName` or `Culture` again.
        /// </summary>
        private bool _isInitialized;

        /// <inheritdoc />
        [Key(3)]
        [JsonProperty(PropertyName = "type")]
        [BsonElement("type")]
        [NotMapped]
        public virtual string TypeName { get; private set; }

        /// <inheritdoc />
        [IgnoreMember]
        [JsonIgnore]
        [BsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        [ServiceStack.DataAnnotations.Ignore]
        public int ProxyKey { get; set; }

        /// <inheritdoc />
        [NotMapped]
        [BsonIgnore]
        [IgnoreMember]
        [ServiceStack.DataAnnotations.Ignore]
        [JsonIgnore]
        public IConfigLoader ConfigLoader { get; set; }

        /// <inheritdoc />
        [IgnoreMember]
        [JsonIgnore]
        [BsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        [NotMapped]
        [ServiceStack.DataAnnotations.Ignore]
        public CultureInfo Culture { get; set; }

        /// <inheritdoc />
        [IgnoreMember]
        [JsonIgnore]
        [BsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        [NotMapped]
        [ServiceStack.DataAnnotations.Ignore]
        public TypeElement Type { get; set; }

        [IgnoreMember]
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        [BsonIgnore]
        [NotMapped]
        [ServiceStack.DataAnnotations.Ignore]
        public virtual IGeneratedTypeLogger TypeLogger { get; set; }

        /// <summary>
        /// Needs `Type` to be assigned, and reads through to its mapping on every access without
        /// caching it.
        /// </summary>
        [IgnoreMember]
        [System.Text.Json.Serialization.JsonIgnore]
        [BsonIgnore]
        [NotMapped]
        [ServiceStack.DataAnnotations.Ignore]
        [JsonIgnore]
        public TypeMapping Mapping => Type.TypeMapping;

        [IgnoreMember]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        [JsonIgnore]
        [BsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        [ServiceStack.DataAnnotations.Ignore]
        public virtual int OutputFrequency { get; set; }

        [IgnoreMember]
        [JsonIgnore]
        [BsonIgnore]
        [NotMapped]
        [System.Text.Json.Serialization.JsonIgnore]
        [ServiceStack.DataAnnotations.Ignore]
        public virtual ISet<long> OutputTicks { get; set; }

        [IgnoreMember]
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        [BsonIgnore]
        [NotMapped]
        [ServiceStack.DataAnnotations.Ignore]
        public bool HasOutputProperties {
            get {
                // Computed on first access from `Type.OutputProperties`, for example a count of 3
                // gives true. Later changes to that collection are not seen because the cached
                // value is returned from then on.
                if (_hasOutput == null) {
                    var hasOutput = Type.OutputProperties.Count > 0;
                    _hasOutput = hasOutput;
                    return hasOutput;
                }

                return _hasOutput.Value;
        }
    }

        /// <inheritdoc />
        [IgnoreMember]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        [JsonIgnore]
        [BsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        [ServiceStack.DataAnnotations.Ignore]
        public ISimulationContext Context { get; set; }

        /// <summary>
        ///     Initialize the Proxies with necessary simulation information.
        /// </summary>
        public virtual void Initialize()
        {
            // Repeated calls return here, so a `Type` assigned after the first call does not
            // change `TypeName` or `Culture`.
            if (_isInitialized) {
                return;
            }

            _isInitialized = true;
            TypeName = Type.TypeSimpleName;
            var simulationConfig = Type.ModelDescription.SimulationConfig;
            // Uses the configured culture only when both the simulation config and its
            // input/output options exist. Otherwise it falls back to the invariant culture so that
            // number and date formatting does not depend on the machine.
            Culture = simulationConfig?.Globals.InputOutputOptions != null ? simulationConfig.Globals.InputOutputOptions.CultureInfo : CultureInfo.InvariantCulture;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return TypeName;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // The hash is the `ProxyKey` alone, which is 0 until it is assigned, so two mappers
            // with equal keys hash alike.
            return ProxyKey;
        }
    }
}
