/*
 * Opens a zip archive from a path or a stream and imports each file entry through
 * DomainDataImporter.ImportStream, which chooses the format by the entry's full name. The records
 * of all entries are joined in archive order.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;

namespace Mars.Common.Data.Providers
{
    /// <summary>
    /// Reads each file of a zip archive with the provider that its entry name picks.
    /// </summary>
    public class ZipDataProvider : IDataProvider<string>, IDataProvider<Stream>
    {
        public IEnumerable<IDomainData> Import(string source, InputConfiguration inputConfiguration = null)
        {
            using var archive = ZipFile.OpenRead(source);
            return Read(archive, inputConfiguration);
        }

        public IEnumerable<IDomainData> Import(Stream source, InputConfiguration inputConfiguration = null)
        {
            // The stream is copied into memory first, so the archive can seek whatever stream was
            // passed.
            using var archive = new ZipArchive(new MemoryStream(ProviderUtils.ReadAll(source)), ZipArchiveMode.Read);
            return Read(archive, inputConfiguration);
        }

        private static List<IDomainData> Read(ZipArchive archive, InputConfiguration inputConfiguration)
        {
            var records = new List<IDomainData>();
            foreach (var entry in archive.Entries)
            {
                // folders have no name of their own
                if (string.IsNullOrEmpty(entry.Name))
                    continue;
                // Each entry is copied into a seekable memory stream and rewound, so the importer
                // can try several providers on the same bytes.
                using var content = new MemoryStream();
                using (var entryStream = entry.Open())
                    entryStream.CopyTo(content);
                content.Position = 0;
                records.AddRange(DomainDataImporter.ImportStream(entry.FullName, content, inputConfiguration));
            }

            return records;
        }
    }
}
