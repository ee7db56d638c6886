using System.Collections.Generic;
using System.Linq;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;
using NetTopologySuite.IO;

namespace Mars.Common.Data.Providers
{
    /// <summary>
    /// Reads WKT text, one geometry per line, into a record per geometry. Text that is no WKT
    /// throws <see cref="Exceptions.ParseException"/>.
    /// </summary>
    public class WktDataProvider : IDataProvider<string>
    {
        public IEnumerable<IDomainData> Import(string source, InputConfiguration inputConfiguration = null)
        {
            var reader = new WKTReader();
            try
            {
                return source.Split('\n')
                    .Where(line => !string.IsNullOrWhiteSpace(line))
                    .Select(line => (IDomainData) new VectorStructuredData
                    {
                        Geometry = reader.Read(line.Trim()),
                        InputConfiguration = inputConfiguration
                    })
                    .ToList();
            }
            catch (NetTopologySuite.IO.ParseException e)
            {
                throw new Exceptions.ParseException(e.Message, e);
            }
        }
    }
}
