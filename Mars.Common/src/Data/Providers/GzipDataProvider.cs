using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;

namespace Mars.Common.Data.Providers
{
    internal class GzipDataProvider : IDataProvider<string>, IDataProvider<Stream>
    {
        /// <summary>
        /// Decompresses the stream into memory and hands it to the general importer without a file
        /// name, so that each provider tried reads it from the start.
        /// </summary>
        public IEnumerable<IDomainData> Import(Stream source, InputConfiguration inputConfiguration = null)
        {
            using var gzipStream =
                new GZipStream(source, CompressionMode.Decompress);
            return DomainDataImporter.ImportStream(null, new MemoryStream(ProviderUtils.ReadAll(gzipStream)), inputConfiguration);
        }

        /// <inheritdoc cref="IDataProvider{TSource}.Import"/>
        public IEnumerable<IDomainData> Import(string source, InputConfiguration inputConfiguration = null)
        {
            // Opens the file and unpacks it while the caller enumerates. Both streams stay open
            // until enumeration ends or the enumerator is disposed.
            var fileInfo = new FileInfo(source);
            using var fileStream = fileInfo.OpenRead();
            using var gzipStream =
                new GZipStream(fileStream, CompressionMode.Decompress);
            foreach (var domainData in DomainDataImporter.Import(gzipStream, inputConfiguration)) yield return domainData;
        }
    }
}
