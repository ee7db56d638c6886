using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;

namespace Mars.Common.Data.Providers
{
    /// <summary>
    /// Fetches a resource over HTTP and imports its body by the file name at the end of the URL
    /// path; without an extension there, the stream formats are tried in turn.
    /// </summary>
    public class HttpDataProvider : IDataProvider<string>, IDataProvider<Uri>
    {
        private static readonly HttpClient Client = new HttpClient();

        public IEnumerable<IDomainData> Import(string source, InputConfiguration inputConfiguration = null)
        {
            return Import(new Uri(source.Trim()), inputConfiguration);
        }

        public IEnumerable<IDomainData> Import(Uri source, InputConfiguration inputConfiguration = null)
        {
            var body = Client.GetByteArrayAsync(source).GetAwaiter().GetResult();
            var name = Path.GetFileName(source.AbsolutePath);
            if (string.IsNullOrEmpty(Path.GetExtension(name)))
                name = null;
            using var stream = new MemoryStream(body);
            return DomainDataImporter.ImportStream(name, stream, inputConfiguration).ToList();
        }
    }
}
