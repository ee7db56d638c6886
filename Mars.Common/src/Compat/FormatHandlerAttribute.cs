using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Mars.Common.Compat
{
    /// <summary> Attribute for format handler. </summary>
    public abstract class FormatHandlerAttribute : Attribute
    {
        /// <summary> Constructor. </summary>
        ///
        /// <param name="extension">    The extension. </param>
        public FormatHandlerAttribute(string extension)
        {
            // The value is stored as given. Upper-casing happens only when the handler dictionary
            // is filled.
            Extension = extension;
        }

        /// <summary> Gets or sets the extension. </summary>
        ///
        /// <value> The extension. </value>
        public string Extension { get; set; }

        /// <summary> Gets normalized extension. </summary>
        ///
        /// <remarks>
        ///     Normalization: remove '.' and convert file extension to upper-case.
        /// </remarks>
        /// <param name="fileName"> Filename of resource (i.e. abc.shp). </param>
        ///
        /// <returns>
        ///     The extracted and normalized extension, if set; 'Empty String' if not.
        /// </returns>
        public static string GetNormalizedExtension(string fileName)
        {
            // For "abc.shp" this gives ".shp", then ".SHP", and the dot is removed to give "SHP".
            // A name without an extension gives an empty string, and the empty check keeps
            // Substring from running on it.
            var extension = Path.GetExtension(fileName);
            extension = extension.ToUpperInvariant();
            if (!string.IsNullOrEmpty(extension)) extension = extension.Substring(1);
            return extension;
        }

        /// <summary> Gets a handler. </summary>
        ///
        /// <typeparam name="TInterface">   Type of the handler interface. </typeparam>
        /// <typeparam name="TAttribute">   Type of the handler attribute. </typeparam>
        /// <param name="fileExtension">         The file extension. </param>
        /// <param name="handlerTypes">     The handler types. </param>
        /// <param name="cache">            The cache. </param>
        ///
        /// <returns>   The handler. </returns>
        public static TInterface GetHandler<TInterface, TAttribute>(string fileExtension, Dictionary<string, Type> handlerTypes, Dictionary<string, TInterface> cache) 
            where TInterface : class where TAttribute : FormatHandlerAttribute
        {
            // Handlers may be requested from parallel imports, so the cache and the handler types
            // are read and written under the lock that also guards their filling.
            lock (handlerTypes)
            {
                // read from cache
                if (cache.TryGetValue(fileExtension, out var instance))
                {
                    // The cache key is used exactly as passed, so "shp" and "SHP" are cached
                    // separately.
                    return instance;
                }

                // The assemblies are scanned only when the extension is unknown. An extension that has
                // no handler triggers a full rescan on every call.
                if (!handlerTypes.ContainsKey(fileExtension))
                    PopulateDictionaryWithHandlersFromAllAssemblies<TInterface, TAttribute>(handlerTypes);

                // the following returns null if the extension didn't exist
                if (handlerTypes.TryGetValue(fileExtension, out var handlerType) && handlerType != null)
                {
                    // Each extension gets a single instance, created once and reused. The handler type
                    // needs a public parameterless constructor.
                    cache[fileExtension] = instance = (TInterface) Activator.CreateInstance(handlerType);
                }

                // This returns null when no handler type is registered for the extension.
                return instance;
            }
        }

        /// <summary> Searches for all attributed handlers. </summary>
        ///
        /// <typeparam name="TInterface"> Type of the interface. </typeparam>
        /// <typeparam name="TAttribute"> Type of the attribute. </typeparam>
        /// <param name="dictionary">               The dictionary. </param>
        public static void PopulateDictionaryWithHandlersFromAllAssemblies<TInterface, TAttribute>(
            Dictionary<string, Type> dictionary) where TAttribute : FormatHandlerAttribute
        {
            // import is always done in parallel, thus the below map stuff is locked.
            lock (dictionary)
            {
                // Matches are collected first and added to the dictionary afterwards, so a failing
                // assembly leaves no partial entries from its types.
                var types = new List<Tuple<Type, TAttribute[]>>();
                var attributeType = typeof(TAttribute);
                var interfaceType = typeof(TInterface);
                // check for all handlers
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // search the attribute
                    try
                    {
                        foreach (var type in assembly.GetTypes())
                        {
                            var attributes = type.GetCustomAttributes(attributeType, true);
                            // A type counts only if it carries the attribute and also implements
                            // TInterface. An attribute on an unrelated class is ignored.
                            if (attributes.Length <= 0 || !interfaceType.IsAssignableFrom(type)) continue;
                            var set = attributes.Cast<TAttribute>().ToArray();
                            types.Add(Tuple.Create(type, set));
                        }
                    }
                    catch (Exception e)
                    {
                        // On a type-load failure, the first loader exception is thrown in its
                        // place. Any other exception skips that assembly silently.
                        var exception = e as ReflectionTypeLoadException;
                        if (exception != null)
                            foreach (var loaderException in exception.LoaderExceptions)
                                throw loaderException;
                    }
                }

                foreach (var type in types)
                foreach (var attribute in type.Item2)
                {
                    // Keys are upper-cased here to match GetNormalizedExtension.
                    var ext = attribute.Extension.ToUpperInvariant();
                    // The first type registered for an extension wins. Later duplicates, and
                    // entries already present, are kept unchanged. The order follows the assembly
                    // and type enumeration.
                    if (!dictionary.ContainsKey(ext))
                        dictionary.Add(ext, type.Item1);
                }
            }
        }
    }
}
