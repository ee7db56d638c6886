using System.Collections.Generic;
using System.Linq;
using Mars.Interfaces.Model;

namespace Mars.Core.Model
{
    /// <summary>
    /// Checks a simulation config against the model description.
    /// </summary>
    internal static class Validator
    {
        /// <summary>
        /// A result for each config mapping that names no described type, and for each required
        /// property of a mapped type that has neither a mapping nor an input.
        /// </summary>
        public static IList<ValidationResult> Validate(ModelDescription description, SimulationConfig config)
        {
            var results = new List<ValidationResult>();
            foreach (var mapping in config.TypeMappings)
            {
                var type = description.Types.FirstOrDefault(t =>
                    t.Name.Equals(mapping.Name) || t.TypeName.Equals(mapping.Name) ||
                    t.MetaType.Name.Equals(mapping.Name));
                if (type == null)
                {
                    results.Add(new ValidationResult(
                        $"The mapping '{mapping.Name}' names no type of the model description", mapping));
                    continue;
                }

                var hasInput = mapping.Inputs.Any(input => input.File != null || input.Value != null) ||
                               mapping.DataContainer.DataTable != null;
                if (hasInput) continue;

                foreach (var property in type.Properties.Values.Where(property => property.Required))
                {
                    var name = property.Description.Name ?? property.Name;
                    if (mapping.IndividualMapping.Any(m => m.Name == name || m.Name == property.Name)) continue;

                    results.Add(new ValidationResult(
                        $"The required property '{name}' of type '{type.Name}' has no mapping and no input",
                        mapping, type));
                }
            }

            return results;
        }
    }
}
