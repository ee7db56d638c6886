/*
 * Holds the JSON-bound configuration of one model type: its inputs, outputs, processing steps and
 * individual mappings. The shorthand properties File, Value, InputConfiguration and OutputTarget
 * read and write the first entry of Inputs or Outputs, and they create that entry when the list is
 * empty, so flat keys end up in the same lists as list-style JSON. Inputs, Outputs,
 * IndividualMapping and OutputFilter are created on first read. IsTemporalChanging and
 * ParameterMapping are computed once on first access and then cached. Subclasses supply ModelType.
 */
using System.Collections.Generic;
using System.Linq;
using Mars.Interfaces.Layers;
using Mars.Interfaces.Model.Converters;
using Newtonsoft.Json;

namespace Mars.Interfaces.Model
{
	public abstract class TypeMapping : IdentifiableElement
	{
		private IDataContainer _dataContainer;
		private List<IndividualMapping> _individualMapping;

		// Encapsulates all input handling of a simulation model e.g File specification and input configuration
		private List<Input> _inputs;

		private bool? _isTemporalChanging;
		private List<OutputFilter> _outputFilter;

		private List<Output> _outputs;

		/// <summary>
		/// Keyed by ParameterName and filled only by the ParameterMapping getter.
		/// </summary>
		private Dictionary<string, IndividualMapping> _parameterMapping;

		[JsonProperty("file", NullValueHandling = NullValueHandling.Ignore)]
		public string File
		{
			// Null when there is no input yet; reading never creates one.
			get => BaseInput?.File;

			set
			{
				// Writing a file when Inputs is empty adds a new Input, which becomes index 0 and
				// carries the value.
				if (BaseInput == null)
				{
					BaseInput = new Input();
				}

				BaseInput.File = value;
			}
		}

		[JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
		public object Value
		{
			get => BaseInput?.Value;

			set
			{
				if (BaseInput == null)
				{
					BaseInput = new Input();
				}

				BaseInput.Value = value;
			}
		}

		[JsonProperty("inputConfiguration", NullValueHandling = NullValueHandling.Ignore)]
		public InputConfiguration InputConfiguration
		{
			get => BaseInput?.InputConfiguration;

			set
			{
				if (BaseInput == null)
				{
					BaseInput = new Input();
				}

				BaseInput.InputConfiguration = value;
			}
		}

		[JsonProperty("inputs", NullValueHandling = NullValueHandling.Ignore)]
		public List<Input> Inputs { get => _inputs ??= new List<Input>(); set { _inputs = value; } }

		[JsonProperty("processing", NullValueHandling = NullValueHandling.Ignore)]
		public List<Processing> Processing { get; set; }

		[JsonIgnore]
		public bool IsTemporalChanging
		{
			get
			{
				if (_isTemporalChanging == null)
				{
					// Every input is checked, not only the first, and an input without a
					// configuration counts as not changing. The result is cached, so inputs added
					// after the first read leave it as it was.
					_isTemporalChanging = Inputs.Any(source => source.InputConfiguration?.IsTemporalChanging ?? false);
				}

				return _isTemporalChanging.Value;
			}
		}

		[JsonProperty("outputs", NullValueHandling = NullValueHandling.Ignore)]
		public List<Output> Outputs
		{
			get => _outputs ??= new List<Output>();
			set => _outputs = value;
		}

		/// <summary>
		/// This opens a live visualization if true. Requires that the UI is running. Needs Python.NET.  
		/// </summary>
		[JsonProperty("pythonVisualization", NullValueHandling = NullValueHandling.Ignore)]
		public bool? LiveVisualization { get; set; }

		/// <summary>
		/// Should properties be passed on to the UI as a JSON string?
		/// </summary>
		[JsonProperty("pythonVisualizationWithProperties", NullValueHandling = NullValueHandling.Ignore)]
		public bool LiveVisualizationWithProperties { get; set; }

		/// <summary>
		/// The target kind of the first output configuration.
		/// </summary>
		[JsonProperty("output", NullValueHandling = NullValueHandling.Ignore)]
		[JsonConverter(typeof(OutputTargetConverter))]
		public OutputTargetType? OutputTarget
		{
			// Reflects only the first Output; any further outputs keep their own targets.
			get => BaseOutput?.OutputTarget;

			set
			{
				if (BaseOutput == null)
				{
					BaseOutput = new Output();
				}

				BaseOutput.OutputTarget = value;
			}
		}

		/// <summary>
		/// JSON object model of an individual, it usually covers input and output, including column name mappings from source to target
		/// </summary>
		[JsonProperty("individual", NullValueHandling = NullValueHandling.Ignore)]
		public List<IndividualMapping> IndividualMapping
		{
			get => _individualMapping ??= new List<IndividualMapping>();
			set => _individualMapping = value;
		}

		/// <summary>
		/// This alias and the "mappings" and "mapping" aliases below are write-only and replace the
		/// same list as "individual", so whichever key is read last wins and none of them is
		/// written back.
		/// </summary>
		[JsonProperty("individuals", NullValueHandling = NullValueHandling.Ignore)]
		private List<IndividualMapping> IndividualMappings { set => IndividualMapping = value; }

		[JsonProperty("mappings", NullValueHandling = NullValueHandling.Ignore)]
		private List<IndividualMapping> Mappings { set => IndividualMapping = value; }

		[JsonProperty("mapping", NullValueHandling = NullValueHandling.Ignore)]
		private List<IndividualMapping> Mapping { set => IndividualMapping = value; }

		/// <summary>
		/// ToDictionary throws if two mappings share a ParameterName or if a name is null. The
		/// dictionary is built once from the list as it stands at first access.
		/// </summary>
		[JsonIgnore]
		public IDictionary<string, IndividualMapping> ParameterMapping =>
			_parameterMapping ??= IndividualMapping.ToDictionary(mapping => mapping.ParameterName,
				mapping => mapping);

		/// <summary>
		/// Using properties to filter out unwanted output
		/// </summary>
		[JsonProperty("outputFilter", NullValueHandling = NullValueHandling.Ignore)]
		public List<OutputFilter> OutputFilter
		{
			get => _outputFilter ??= new List<OutputFilter>();
			set => _outputFilter = value;
		}

		/// <summary>
		/// A set of ticks at which output should be written
		/// </summary>
		[JsonProperty("outputTicks", NullValueHandling = NullValueHandling.Ignore)]
		public HashSet<long> OutputTicks { get; set; }

		[JsonIgnore]
		public IDataContainer DataContainer
		{
			// Created lazily and kept out of JSON, so each deserialized mapping gets its own new
			// container.
			get => _dataContainer ??= new DataContainer();
			set => _dataContainer = value;
		}

		/// <summary>
		/// Defaults to Full, and an explicit null in JSON is skipped, so the default stays.
		/// </summary>
		[JsonProperty("outputKind", NullValueHandling = NullValueHandling.Ignore)]
		[JsonConverter(typeof(OutputKindConverter))]
		public OutputKind? OutputKind { get; set; } = Model.OutputKind.Full;

		/// <summary>
		/// Defaults to 1 when the JSON omits the key.
		/// </summary>
		[JsonProperty("outputFrequency", NullValueHandling = NullValueHandling.Ignore)] public int OutputFrequency { get; set; } = 1;

		/// <summary>
		/// Null for an empty list. The setter replaces index 0 or appends, so the value always
		/// becomes the first input.
		/// </summary>
		private Input BaseInput
		{
			get => Inputs.FirstOrDefault();

			set
			{
				if (Inputs.Count > 0)
				{
					Inputs[0] = value;
				}
				else
				{
					Inputs.Add(value);
				}
			}
		}

		/// <summary>
		/// Applies the same first-entry rule as BaseInput, this time to Outputs.
		/// </summary>
		private Output BaseOutput
		{
			get => Outputs.FirstOrDefault();

			set
			{
				if (Outputs.Count > 0)
				{
					Outputs[0] = value;
				}
				else
				{
					Outputs.Add(value);
				}
			}
		}

		/// <summary>
		/// The type element this mapping describes; LayerMapping returns its layer type here.
		/// </summary>
		[JsonIgnore] public abstract TypeElement ModelType { get; }
	}
}
