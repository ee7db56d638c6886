/*
 * Holds a fallback data table plus per-type tables, which are built from type and table pairs
 * checked for nulls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Mars.Core.Data.Mapping
{
    public class DefaultSourceProvider
    {
        public DefaultSourceProvider(DataTable defaultSource, 
            IEnumerable<(Type agentType, DataTable data)> defaultSourceForType)
        {
            DefaultSource = defaultSource;
            // A null sequence leaves DefaultTypeSources null rather than empty.
            DefaultTypeSources = Convert(defaultSourceForType);
        }

        /// <summary>
        /// Leaves both properties null until they are set.
        /// </summary>
        public DefaultSourceProvider()
        {
        }

        public DataTable DefaultSource { get; set; }

        public IDictionary<Type, DataTable> DefaultTypeSources { get; set; }

        private static Dictionary<Type, DataTable> Convert(IEnumerable<(Type agentType, DataTable data)> input)
        {
            // Select is lazy, so the null checks run only while ToDictionary enumerates; a type
            // that appears twice makes ToDictionary throw.
            return input?.Select(tuple =>
                {
                    if (tuple.agentType == null)
                    {
                        throw new ArgumentNullException(nameof(tuple.Item1),
                            "No type provided for entity manager data source collection");
                    }

                    if (tuple.data == null)
                    {
                        throw new ArgumentNullException(nameof(tuple.Item2),
                            $"No data source provided for type {tuple.agentType.Name} in entity manager");
                    }

                    return tuple;
                })
                .ToDictionary(tuple => tuple.agentType, tuple => tuple.data);
        }
    }
}
