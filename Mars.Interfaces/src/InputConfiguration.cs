using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mars.Interfaces.Model.Converters;
using Mars.Interfaces.Model.Options;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Layers;
using MessagePack;
using Newtonsoft.Json;

namespace Mars.Interfaces.Model
{
	/// <summary>
	/// MessagePack serializes this class with property names as keys, so renaming a public property
	/// changes the stored key.
	/// </summary>
	[MessagePackObject(true)]
	public class InputConfiguration : AbstractEndpointOptions
	{
		/// <summary>
		/// Caches IsTemporalChanging once it is first read; the valid-time names set after that
		/// first read do not change the result.
		/// </summary>
		private bool? _isTemporalChanging;
		/// <summary>
		/// Created lazily so readers never get null; a null set here is replaced by an empty
		/// dictionary on the next get.
		/// </summary>
		private IDictionary<int, object> _context;
		private string[] _pointColumnNames;

		/// <summary>
		/// Parameterless constructor kept for JSON and MessagePack deserialization.
		/// </summary>
		public InputConfiguration()
		{
		}

		/// <summary>
		/// Keyed by int; holds per-input state for delegate processing and is never null when read.
		/// </summary>
		public IDictionary<int, object> DelegateProcessingContext
		{
			get => _context ??= new Dictionary<int, object>();
			set => _context = value;
		}
		
		/// <summary>
		/// For moving and changing all entities/individuals by a specific point based attribute based on a timestamp 
		/// </summary>
		[JsonProperty("validTimeAtAttribute", NullValueHandling = NullValueHandling.Ignore)]
		public string ValidTimeAtAttributeName { get; set; }

		/// <summary>
		/// For moving and changing all entities/individuals by a specific point based attribute based on a timestamp range
		/// </summary>
		[JsonProperty("validTimeFromAttribute", NullValueHandling = NullValueHandling.Ignore)]
		public string ValidTimeFromAttributeName { get; set; }

		/// <summary>
		/// For moving and changing all entities/individuals by a specific point based attribute based on a timestamp range
		/// </summary>
		[JsonProperty("validTimeToAttribute", NullValueHandling = NullValueHandling.Ignore)]
		public string ValidTimeToAttributeName { get; set; }

		/// <summary>
		/// In case that any data element can appear or disappear after some time 
		/// </summary>
		[JsonIgnore]
		public bool IsTemporalChanging => _isTemporalChanging ??= (!string.IsNullOrEmpty(ValidTimeFromAttributeName)
		                                                           && !string.IsNullOrEmpty(ValidTimeToAttributeName))
		                                                          || !string.IsNullOrEmpty(ValidTimeAtAttributeName);

		/// <summary>
		/// Point, Line or Polygon based geometry attribute 
		/// </summary>
		[JsonProperty("geometryAttributeName")] public string GeometryColumnName { get; set; }

		/// <summary>
		/// Position of a Point at Point or WKT based data
		/// </summary>
		[JsonProperty] public string[] PointColumnNames
		{
			// Stays null unless set, so callers must check for null before indexing.
			get => _pointColumnNames;

			// Accepts two or more names, for example x and y, or x, y and z; one name or an empty
			// array throws.
			set
			{
				// A null value is taken as no point columns.
				if (value?.Length < 2)
				{
					throw new ArgumentException("When specifying multiple attribute names for a point geometry, at least 2 attributes have to be defined");
				}

				// The array is stored as given, so later edits by the caller are seen here.
				_pointColumnNames = value;
			}
		}

		/// <summary>
		/// Reads from the JSON key "isRaster", not from the property name.
		/// </summary>
		[JsonProperty("isRaster")] public bool IsGridRaster { get; set; }

		/// <summary>
		/// Topic pattern of the MQTT subscription
		/// </summary>
		[JsonProperty("mqttTopicPattern", NullValueHandling = NullValueHandling.Ignore)]
		public string StreamTopicPattern { get; set; }

		/// <summary>
		/// Hostname of the MQTT broker
		/// </summary>
		[JsonProperty("mqttBrokerHostName", NullValueHandling = NullValueHandling.Ignore)]
		public string BrokerHostName { get; set; }

		/// <summary>
		/// Attribute name of source position at origin and destination
		/// </summary>
		[JsonProperty("sourceProperty", NullValueHandling = NullValueHandling.Ignore)]
		public string SourcePropertyName { get; set; }

		/// <summary>
		/// Attribute name of target position at origin and destination
		/// </summary>
		[JsonProperty("targetProperty", NullValueHandling = NullValueHandling.Ignore)]
		public string TargetPropertyName { get; set; }

		/// <summary>
		/// Transform each vertex of a polyline into nodes of a graph
		/// </summary>
		[JsonProperty("geometryAsNodesEnabled")]
		public bool GeometryAsNodesEnabled { get; set; }

		/// <summary>
		/// Should junctions or crossroads where two or more line-based geometries intersect be transformed into nodes of a graph? 
		/// </summary>
		[JsonProperty("inferNodesOnEdgeIntersections")]
		public bool InferNodesOnEdgeIntersections { get; set; }

		/// <summary>
		/// Within what range should vertices of different geometries be linked.
		/// <br/><br/>
		/// <em>Example: Streets nearby a bus stop</em> 
		/// </summary>
		[JsonProperty("inferHelperNodeWithinRadiusInM")]
		public float? InferHelperNodeWithinRadiusInM { get; set; }

		/// <summary>
		/// Lower bound tolerance to the distance between a pair of vertices at which point they will be connected.
		/// Used to avoid simulation artifacts in which agents move from a start to a destination ignoring the graph.
		/// It specifies the minimum distance in meters a unit needs to travel to account for their movement.
		/// </summary>
		[JsonProperty("nodeTolerance", NullValueHandling = NullValueHandling.Ignore)]
		public float? NodeToleranceInMeter { get; set; }

		/// <summary>
		/// File base name or relative path
		/// </summary>
		[JsonProperty("file", NullValueHandling = NullValueHandling.Ignore)]
		public string File { get; set; }

		/// <summary>
		/// How should the from-to-nodes be linked?
		/// </summary>
		[JsonProperty("nodeIntegrationKind")]
		public NodeIntegrationKind NodeIntegrationKind { get; set; }

		/// <summary>
		/// Transportation modalities usable on the imported network
		/// </summary>
		[JsonProperty("modalities", NullValueHandling = NullValueHandling.Ignore)]
		public ISet<SpatialModalityType> Modalities { get; set; }

		/// <summary>
		/// Indicator to decide if the network can be traveled in forward and backward direction
		/// </summary>
		[JsonProperty("isBidirectedGraph")]
		public bool IsBiDirectedImport { get; set; }

		/// <summary>
		/// Store OSM data by using a NetTopologySuite STRTree  
		/// </summary>
		[JsonProperty("worldIndex", NullValueHandling = NullValueHandling.Ignore)]
		public bool WorldIndex { get; set; }

		/// <summary>
		/// Invalidate existing caching and store route-, meta-graph etc.
		/// </summary>
		[JsonProperty("useCache", NullValueHandling = NullValueHandling.Ignore)]
		public bool UseCache { get; set; }

		/// <summary>
		/// Store and use a cache to find the fastest paths between vertices of the graph
		/// </summary>
		[JsonProperty("useCompressPathDatabase", NullValueHandling = NullValueHandling.Ignore)]
		public bool UseCompressedPathDatabase { get; set; }

		/// <summary>
		/// Should any helper nodes be added? Without helper nodes, only the geometries as provided by the geometry
		/// attribute will be transformed into a graph.
		/// </summary>
		[JsonProperty("noHelperNodes", NullValueHandling = NullValueHandling.Ignore)]
		public bool NoHelperNodes { get; set; }
		
		/// <summary>
		/// For streaming use cases, the data source encoding of the geometry details
		/// </summary>
		[Newtonsoft.Json.JsonConverter(typeof(EncodingConverter))]
		[JsonProperty("encoding", NullValueHandling = NullValueHandling.Ignore)]
		public Encoding Encoding { get; set; } = Encoding.UTF8; // default

		/// <summary>
		/// For streaming use cases, the key of each message received by the binding or channel.
		/// It will be compared to any entity id later on.  
		/// </summary>
		[JsonProperty("temporalSourceAttribute", NullValueHandling = NullValueHandling.Ignore)]
		public string TemporalSourceAttribute { get; set; } = "source"; // default

		/// <summary>
		/// The reference to any entity id, that will be used upon creation or destruction
		/// </summary>
		[JsonProperty("temporalJoinAttribute", NullValueHandling = NullValueHandling.Ignore)]
		public string TemporalJoinReference { get; set; } = "id"; // default

		/// <summary>
		/// Does the (CSV) file contain any column names  
		/// </summary>
		[JsonProperty( "hasHeader")]
		public bool HasHeader { get; set; } = true;
		
		/// <summary>
		/// Value separator of the CSV file
		/// </summary>
		[JsonProperty("delimiter")]
		public char Delimiter { get; set; } = ',';
	}
}
