using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;

namespace Mars.Common.Data.Providers
{
    /// <summary>
    /// Reads XML into a record per child of the root element, holding the child's attributes and
    /// the text of its child elements by their local names.
    /// </summary>
    public class XmlTextDataProvider : IDataProvider<string>, IDataProvider<Stream>
    {
        public IEnumerable<IDomainData> Import(string source, InputConfiguration inputConfiguration = null)
        {
            return Read(XDocument.Parse(source), inputConfiguration);
        }

        public IEnumerable<IDomainData> Import(Stream source, InputConfiguration inputConfiguration = null)
        {
            return Read(ProviderUtils.LoadXml(source), inputConfiguration);
        }

        private static List<IDomainData> Read(XDocument document, InputConfiguration inputConfiguration)
        {
            return document.Root.Elements()
                .Select(element => (IDomainData) ProviderUtils.CreateRecord(ReadData(element), inputConfiguration))
                .ToList();
        }

        /// <summary>
        /// The attributes (namespace declarations left out) and child elements of the element.
        /// </summary>
        private static IDictionary<string, object> ReadData(XElement element)
        {
            var data = new Dictionary<string, object>();
            foreach (var attribute in element.Attributes().Where(attribute => !attribute.IsNamespaceDeclaration))
                data[attribute.Name.LocalName] = attribute.Value;
            foreach (var child in element.Elements())
                data[child.Name.LocalName] = child.Value;
            return data;
        }
    }
}
