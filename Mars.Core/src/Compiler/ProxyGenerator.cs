/*
 * Generates the C# source of a MessagePack-serialisable proxy class for a model type description,
 * compiles it in memory with Roslyn, loads the resulting assembly and returns the proxy type. The
 * proxy derives from AbstractLayerMapper for layers and from AbstractEntityMapper otherwise.
 * GetProxyType caches each result against its TypeElement, so a description is compiled only once.
 * Compile references every loaded assembly plus a fixed set the generated code needs, and it
 * throws with the errors and the full source when compilation fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Mars.Common.Core;
using Mars.Core.Model;
using Mars.Interfaces.Layers;
using Mars.Interfaces.Model;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Mars.Core.Data.Compiler
{
    /// <summary>
    ///     Writes and compiles the output proxy class of a model type.
    /// </summary>
    internal class ProxyGenerator : AbstractProxyGenerator
    {
        /// <summary>
        /// A cache entry lives only as long as its TypeElement key. GetValue runs Compile only when
        /// the key has no entry yet.
        /// </summary>
        private static readonly ConditionalWeakTable<TypeElement, Type> ProxyTypes = new();

        /// <summary>
        /// Keyed by assembly file path, so each file is read into a MetadataReference once and then
        /// shared by all later compilations.
        /// </summary>
        private static readonly ConcurrentDictionary<string, MetadataReference> References = new();

        public ProxyGenerator(IConfigLoader config) : base(config)
        {
        }

        /// <summary>
        ///     The compiled proxy class of the type, compiled once per type description.
        /// </summary>
        public Type GetProxyType(TypeElement type) => ProxyTypes.GetValue(type, Compile);

        /// <summary>
        ///     The C# source of the class <c>IO_Proxy_Individual_&lt;TypeSimpleName&gt;</c>.
        /// </summary>
        private static string GenerateCode(TypeElement type)
        {
            // Layer proxies write no position to JSON. Their frame is created on demand, while
            // entity proxies copy their position into it.
            var isLayer = type is LayerType;
            // Cast expression used inside the generated members to reach the typed object. For a
            // type Model.Sheep it gives "((Model.Sheep) Entity)".
            var individual = $"(({type.MetaType.FullQualifiedName()}) Entity)";
            // The filter hash sets are public fields, which MessagePack would demand a key for.
            var filter = type.TypeMapping == null
                ? ""
                : GetOutputFilter(type).Replace("public readonly HashSet<object>",
                    "[MessagePack.IgnoreMember] public readonly HashSet<object>");
            // Builds one switch case per output property for SerializeValueFor. For a property
            // Energy it gives: case "Energy": return Energy; any other name reaches the default
            // and yields null.
            var valueCases = string.Join("\n", type.OutputProperties
                .Select(property => $"                case \"{property.Name}\": return {property.Name};"));

            // In this interpolated verbatim string, doubled braces and quotes produce single ones
            // in the output. The using line is left out for types in the global namespace. The
            // class name must match the name Compile looks up.
            return $@"using System.Collections.Generic;
using System.Linq;
{(string.IsNullOrEmpty(type.MetaType.Namespace) ? "" : $"using {type.MetaType.Namespace};")}

[MessagePack.MessagePackObject]
public class {IndividualProxyPrefix}{type.TypeSimpleName} : global::Mars.Core.Data.Compiler.{(isLayer ? "AbstractLayerMapper" : "AbstractEntityMapper")}
{{
{string.Join("\n", GetPropertyClassElement(type, individual, 5))}

{filter}

    public override byte[] Serialize() => MessagePack.MessagePackSerializer.Serialize(this);

    public override byte[] SerializeCompressed() => MessagePack.MessagePackSerializer.Serialize(this, CompressionOptions);

    public override void Serialize(System.IO.Stream stream) => MessagePack.MessagePackSerializer.Serialize(stream, this);

    public override void SerializeCompressed(System.IO.Stream stream) => MessagePack.MessagePackSerializer.Serialize(stream, this, CompressionOptions);

    public override string SerializeToJson()
    {{
        var values = new Dictionary<string, object> {{ {{ ""tick"", Tick }}, {{ ""step"", Step }}, {{ ""type"", TypeName }}, {{ ""id"", IdString }} }};
        if (DateTime.HasValue) values[""dateTime""] = DateTime;
        {(isLayer ? "" : @"if (base.Position != null) values[""position""] = base.Position.PositionArray;")}
        foreach (var pair in {GetPropertyDictionary(type)}) values[pair.Key] = pair.Value;
        return Newtonsoft.Json.JsonConvert.SerializeObject(values);
    }}

    public override string SerializeToJsonCompressed() => MessagePack.MessagePackSerializer.SerializeToJson(this);

    public override MongoDB.Bson.BsonDocument SerializeToDocument()
    {{
        base.SerializeToDocument();
        {GetDocumentAssignment("BsonDocument", type)}
        return BsonDocument;
    }}

    public override global::Mars.Core.Data.Entities.DataFrame SerializeToFrame()
    {{
        var agent = {individual};
        {(isLayer ? "Frame ??= new global::Mars.Core.Data.Entities.DataFrame { AgentType = TypeName, AgentId = IdString };" : "Frame.Position = base.Position;")}
        Frame.Values = {GetOutputPropertyArray(type)};
        return base.SerializeToFrame();
    }}

    public override IEnumerable<(string, object, System.Type)> SerializeProperties()
    {{
        return {GetPropertyDictionary(type)}.Select(pair => (pair.Key, pair.Value, Type.Properties[pair.Key].TypeReference)).ToList();
    }}

    public override IEnumerable<object> SerializePropertyValues()
    {{
        var agent = {individual};
        return {GetOutputPropertyArray(type)};
    }}

    public override object SerializeValueFor(string propertyName)
    {{
        switch (propertyName)
        {{
{valueCases}
                default: return null;
        }}
    }}
}}
";
        }

        private static Type Compile(TypeElement type)
        {
            var code = GenerateCode(type);
            // A new Guid in the assembly name keeps repeated compilations of the same simple type
            // name distinct.
            var compilation = CSharpCompilation.Create($"{IndividualProxyPrefix}{type.TypeSimpleName}_{Guid.NewGuid():N}",
                new[] { CSharpSyntaxTree.ParseText(code, new CSharpParseOptions(LanguageVersion.Latest)) },
                GetReferences(type),
                new CSharpCompilationOptions(Microsoft.CodeAnalysis.OutputKind.DynamicallyLinkedLibrary));

            using var stream = new MemoryStream();
            // Emits into memory, so no file is written.
            var result = compilation.Emit(stream);
            if (!result.Success)
            {
                // Only errors go into the exception message; warnings do not stop the load.
                var errors = result.Diagnostics.Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error);
                throw new InvalidOperationException(
                    $"The output proxy of type {type.TypeName} does not compile:\n{string.Join("\n", errors)}\n{code}");
            }

            // With throwOnError set to true, a missing class raises an exception instead of
            // returning null.
            return Assembly.Load(stream.ToArray()).GetType(IndividualProxyPrefix + type.TypeSimpleName, true);
        }

        /// <summary>
        ///     The loaded assemblies, after loading those the generated code names.
        /// </summary>
        private static IEnumerable<MetadataReference> GetReferences(TypeElement type)
        {
            // Assemblies the generated code names, added even if they are not yet loaded. The
            // netstandard and System.Runtime assemblies are loaded by name to supply the facade
            // types.
            var needed = new[]
            {
                type.MetaType.Assembly, typeof(AbstractEntityMapper).Assembly, typeof(MessagePack.MessagePackSerializer).Assembly,
                typeof(MessagePack.KeyAttribute).Assembly,
                typeof(Newtonsoft.Json.JsonConvert).Assembly, typeof(MongoDB.Bson.BsonDocument).Assembly,
                typeof(System.ComponentModel.DataAnnotations.Schema.ColumnAttribute).Assembly,
                typeof(System.Text.Json.Serialization.JsonIgnoreAttribute).Assembly, typeof(Enumerable).Assembly,
                typeof(HashSet<>).Assembly, Assembly.Load("netstandard"), Assembly.Load("System.Runtime")
            };

            // Dynamic assemblies and assemblies without a file location cannot become file
            // references. Distinct removes the overlap between the needed assemblies and the
            // loaded ones.
            return AppDomain.CurrentDomain.GetAssemblies()
                .Concat(needed)
                .Where(assembly => !assembly.IsDynamic && !string.IsNullOrEmpty(assembly.Location))
                .Select(assembly => assembly.Location)
                .Distinct()
                .Select(location => References.GetOrAdd(location, path => MetadataReference.CreateFromFile(path)))
                .ToList();
        }
    }
}
