/*
 * Passes an XML file or stream to the stream overload of the injected XML text provider, so both
 * inputs are read the same way.
 */
using System.Collections.Generic;
using System.IO;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;

namespace Mars.Common.Data.Providers
{
    /// <summary>
    /// Reads an XML file or stream with the given text provider.
    /// </summary>
    public class XmlFileDataProvider : IDataProvider<string>, IDataProvider<Stream>
    {
        private readonly XmlTextDataProvider _textProvider;

        public XmlFileDataProvider(XmlTextDataProvider textProvider)
        {
            _textProvider = textProvider;
        }

        public IEnumerable<IDomainData> Import(string source, InputConfiguration inputConfiguration = null)
        {
            // The file stream lives only for this call. That is enough, because the text provider
            // loads the XML and builds its record list before returning.
            using var stream = File.OpenRead(source);
            return _textProvider.Import(stream, inputConfiguration);
        }

        public IEnumerable<IDomainData> Import(Stream source, InputConfiguration inputConfiguration = null)
        {
            return _textProvider.Import(source, inputConfiguration);
        }
    }
}
