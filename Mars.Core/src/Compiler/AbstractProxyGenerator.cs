/*
 * Static helpers that build C# source text for generated proxy classes from a `TypeElement`.
 * `GetPropertyClassElement` emits a backing field and a property per mapping property, with
 * serializer attributes and MessagePack key numbers. Other helpers emit name-sorted dictionaries,
 * arrays and document assignments over the output properties. The filter helpers work as a pair:
 * `GetValueFilterHashSetFields` declares fields named `{Name}_{index}`, and `GetFilterExpression`
 * builds the `IsSerializable` body that refers to them. Both number the filters by the same
 * counter, so the names line up. `GetOutputFilter` joins the two into one code fragment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mars.Common.Core;
using Mars.Core.Data.Wrapper;
using Mars.Core.Model;
using Mars.Interfaces.Model;

namespace Mars.Core.Data.Compiler
{
    /// <summary>
    ///     Mirrors the structure of a simulation model, creating agent wrappers used for scheduling and synchronizing.
    /// </summary>
    internal abstract class AbstractProxyGenerator : AbstractConfigLoader
    {
        public const string IndividualProxyPrefix = "IO_Proxy_Individual_";

        public const string TypeProxyPrefix = "IO_Proxy_Manager_";

        #region Compiling Helpers

        /// <summary>
        ///     Returns the output properties class elements.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="individualReference"></param>
        /// <param name="startIndex"></param>
        /// <returns></returns>
        protected static IEnumerable<string> GetPropertyClassElement(TypeElement config, string individualReference, int startIndex)
        {
            var properties = new List<string>();
            // Key numbering starts at `startIndex`. The index advances for every property that is
            // not ignored, including non-output ones that get no key. For example, with start 5,
            // output property A gets key 5, a non-ignored non-output B uses 6 without a key, an
            // ignored C uses none, and output D gets 7.
            var index = startIndex;

            // Only mapping properties become members, in the order in which `config.Properties`
            // enumerates them.
            foreach (var entry in config.Properties.Where(pair => pair.Value.IsMappingProperty)) {
                var outputProperty = entry.Value;
                // The emitted getter re-reads the value from the individual reference, or from the
                // type for static members, on every access and stores it in the backing field. A
                // value written through the setter is therefore replaced at the next read.
                properties.Add($@"
        
        private {outputProperty.TypeReference.FullQualifiedName()}{(IsNullableAndNotString(outputProperty) ? "?" : "")} _{outputProperty.Name};
        {(!outputProperty.Ignore && outputProperty.IsOutputProperty ? $@"
        [MessagePack.Key({index})] 
        [Newtonsoft.Json.JsonProperty(PropertyName = ""{outputProperty.Name}"")]
        [MongoDB.Bson.Serialization.Attributes.BsonElement(""{outputProperty.Name}"")]
        [MongoDB.Bson.Serialization.Attributes.BsonIgnoreIfNull]
        [System.ComponentModel.DataAnnotations.Schema.ColumnAttribute(""{outputProperty.Name}"")]
" : @"
        [MessagePack.IgnoreMember]
        [System.Text.Json.Serialization.JsonIgnore]
        [MongoDB.Bson.Serialization.Attributes.BsonIgnore]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
")}        public virtual {outputProperty.TypeReference.FullQualifiedName()}{(IsNullableAndNotString(outputProperty) ? "?" : "")} {outputProperty.Name} {{ 

            get
            {{
                _{outputProperty.Name} = {(!outputProperty.IsStatic ? $"{individualReference}.{outputProperty.Name}" : $"{config.TypeSimpleName}.{outputProperty.Name}")};
                return _{outputProperty.Name};
            }} 
            set {{
                _{outputProperty.Name} = value;
            }}            
            
        }}");

                if (outputProperty.Ignore) {
                    continue;
                }

                index++;
            }

            return properties;
        }

        private static bool IsNullableAndNotString(PropertyType outputProperty)
        {
            // String is left out so that no `?` is appended to it, even when it is flagged as a
            // nullable primitive.
            return outputProperty.IsNullablePrimitive && outputProperty.TypeReference != TypeUtils.TypeCatalog.StringType;
        }

        /// <summary>
        ///     Return the output property mapper.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        protected static string GetOutputPropertyDictionary(TypeElement config)
        {
            var outputString = "";

            // Sorted by name, and ignored properties are included here. Each entry ends with a
            // comma and a newline, the last one too, so the caller's initializer must accept a
            // trailing comma. Instance members are read through a variable named `agent` that must
            // exist in the generated scope.
            foreach (var type in config.OutputProperties.OrderBy(type => type.Name)) {
                outputString += "{ \"" + type.Name + "\", " +
                                (type.IsStatic
                                    ? config.TypeName + "." + type.Name
                                    : "agent." + type.Name) + " }";
                outputString += ",\n";
            }

            return outputString;
        }

        protected static string GetOutputPropertyArray(TypeElement config)
        {
            // Ignored properties are skipped, and the values are sorted by name, the same order
            // used by the property dictionary and the document assignment.
            return "new object[] {" + string.Join(", ", config.OutputProperties.Where(type => !type.Ignore).OrderBy(type => type.Name)
                .Select(type =>
                {
                    var s = type.IsStatic
                        ? config.TypeName + "." + type.Name
                        : "agent." + type.Name;
                    return s ?? "";
                })) + "}";
        }

        protected static string GetOutputFilter(TypeElement config)
        {
            // With no filters the result is empty, and the generated class keeps the base
            // `IsSerializable`, which returns true.
            if (config.TypeMapping.OutputFilter != null && config.TypeMapping.OutputFilter.Any()) {
                return $@"
                    {string.Join("\n", GetValueFilterHashSetFields(config))}
                    public override bool IsSerializable() {{    
                        return {string.Join(" && ", GetFilterExpression(config))};
                            }}
                    ";
            }

            return "";
        }

        protected static IEnumerable<string> GetFilterExpression(TypeElement config)
        {
            var typeMapping = config.TypeMapping;

            // Seeding the list with `true` keeps the joined `&&` expression valid even when no
            // filter produces a condition.
            var expressionList = new List<string> {
                "true"
            };
            if (typeMapping?.OutputFilter == null) {
                return expressionList;
            }

            var index = 0;
            foreach (var filter in typeMapping.OutputFilter) {
                // Incomplete filters produce no condition but still advance the index, keeping the
                // numbering aligned with the hash set field names.
                if (filter.Values == null || filter.Operator == null) {
                    index++;
                    continue;
                }

                if (filter.PropertyElement != null) {
                    var type = filter.PropertyElement.TypeReference;
                    // The null check comes first in the `&&` chain, so `GetHashCode` is never
                    // called on a null value in the generated code.
                    if (type.CanBeNull()) {
                        expressionList.Add($"{filter.Name} != null");
                    }

                    expressionList.Add(CreateExpression(filter, index));
                }
                else if (GlobalRestrictions.ReservedKeywords.Contains(filter.Name)) {
                    expressionList.Add(CreateExpression(filter, index));
                }

                index++;
            }

            return expressionList;
        }

        /// <exception cref="ArgumentException"></exception>
        protected static string CreateExpression(OutputFilter filter, int index)
        {
            // Matching is by `GetHashCode` alone, against the hashes stored in the field. For
            // example, a filter named `Color` at index 2 with `Include` gives
            // `Color_2.Contains(Color.GetHashCode())`. Any other operator throws and stops code
            // generation.
            switch (filter.Operator) {
                case ContainsOperator.Include:
                    return $"{filter.Name}_{index}.Contains({filter.Name}.GetHashCode())";
                case ContainsOperator.Exclude:
                    return $"!{filter.Name}_{index}.Contains({filter.Name}.GetHashCode())";
                default:
                    throw new ArgumentException($"filter operator for parameter {filter.Name} is unknown");
            }
        }

        /// <summary>
        ///     Returns the hash set field declarations holding the filter values.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        protected static List<string> GetValueFilterHashSetFields(TypeElement config)
        {
            var typeMapping = config.TypeMapping;
            var expressionList = new List<string>();

            if (typeMapping?.OutputFilter == null) {
                return expressionList;
            }

            var index = 0;
            foreach (var filter in typeMapping.OutputFilter) {
                // A field is declared only when `Values` exists. Every filter still consumes an
                // index, so each name referenced by `CreateExpression` has a matching field.
                if (filter.Values != null) {
                    var expression = $"public readonly HashSet<object> {filter.Name}_{index} = new HashSet<object> " +
                                     $"{{ {string.Join(",", TransformProperty(filter))} }};";

                    expressionList.Add(expression);
                }

                index++;
            }

            return expressionList;
        }

        private static IEnumerable<int> TransformProperty(OutputFilter filter)
        {
            // Null entries are dropped. An empty or all-null list yields an empty set, so an
            // `Include` filter then rejects every element.
            return filter.Values
                .Where(value => value != null)
                .Select(value => value.GetHashCode());
        }

        protected static string GetDocumentAssignment(string documentFeatureRef,
            TypeElement type)
        {
            var documentString = "";

            // Non-ignored output properties are processed in name order. Null values are skipped
            // rather than set, and enum values are stored as their names.
            foreach (var outputProperty in type.OutputProperties.Where(propertyType => !propertyType.Ignore).OrderBy(propertyType => propertyType.Name)) {
                if (outputProperty.TypeReference.IsEnum) {
                    documentString += "if(!object.Equals(" + outputProperty.Name + ", null)) " + documentFeatureRef + ".Set(\"" + outputProperty.Name + "\", " + outputProperty.Name + ".ToString());";
                }
                else {
                    documentString += "if(!object.Equals(" + outputProperty.Name + ", null)) " + documentFeatureRef + ".Set(\"" + outputProperty.Name + "\", " + outputProperty.Name + ");";
                }

                documentString += "\n";
            }

            return documentString;
        }

        protected static string GetPropertyDictionary(TypeElement config)
        {
            // Keys are property names in sorted order, with enums turned into their names as in
            // the document assignment. Every entry keeps a trailing comma, which a C# collection
            // initializer allows.
            string outputString = "new System.Collections.Generic.Dictionary<string, object> {";

            foreach (var property in config.OutputProperties.Where(type => !type.Ignore).OrderBy(type => type.Name)) {
                if (property.TypeReference.IsEnum) {
                    outputString += "{ \"" + property.Name + "\", " + property.Name + ".ToString()},";
                }
                else {
                    outputString += "{ \"" + property.Name + "\", " + property.Name + "},";
                }
            }

            return outputString + "}";
        }
        #endregion

        /// <summary>
        /// Passes the config loader on to the base class; this class stores nothing of its own.
        /// </summary>
        protected AbstractProxyGenerator(IConfigLoader config) : base(config)
        {
        }
    }
}
