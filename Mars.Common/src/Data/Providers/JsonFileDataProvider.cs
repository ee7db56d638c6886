/*
 * Reads the whole file at the given path as text and passes it to the injected JSON text provider,
 * so parsing and record creation match inline JSON.
 */
using System.Collections.Generic;
using System.IO;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;

namespace Mars.Common.Data.Providers
{
    /// <summary>
    /// Reads a JSON file with the given text provider.
    /// </summary>
    public class JsonFileDataProvider : IDataProvider<string>
    {
        private readonly JsonTextDataProvider _textProvider;

        public JsonFileDataProvider(JsonTextDataProvider textProvider)
        {
            _textProvider = textProvider;
        }

        public IEnumerable<IDomainData> Import(string source, InputConfiguration inputConfiguration = null)
        {
            return _textProvider.Import(File.ReadAllText(source), inputConfiguration);
        }
    }
}
