using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mars.Common.IO.Csv;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;

namespace Mars.Common.Data.Providers
{
    /// <summary>
    /// Reads CSV rows into records, with header, delimiter and geometry columns from the input
    /// configuration. A row of another width throws <see cref="IO.Exceptions.MalformedCsvException"/>.
    /// </summary>
    public class CsvDomainDataProvider : IDataProvider<string>, IDataProvider<Stream>
    {
        /// <summary>
        /// Imports CSV text (a text with a line break) or the CSV file at the given path.
        /// </summary>
        public IEnumerable<IDomainData> Import(string source, InputConfiguration inputConfiguration = null)
        {
            var text = source.Contains('\n') ? source : File.ReadAllText(source);
            return Read(text, inputConfiguration);
        }

        public IEnumerable<IDomainData> Import(Stream source, InputConfiguration inputConfiguration = null)
        {
            return Read(ProviderUtils.ReadText(source), inputConfiguration);
        }

        private static List<IDomainData> Read(string text, InputConfiguration inputConfiguration)
        {
            var delimiter = inputConfiguration?.Delimiter ?? ',';
            var hasHeader = inputConfiguration?.HasHeader ?? true;
            var rows = CsvReader.ReadRows(new StringReader(text), delimiter).ToList();
            if (rows.Count == 0)
                return new List<IDomainData>();

            // without a header the columns are named by their index
            var names = hasHeader ? rows[0] : rows[0].Select((_, i) => i.ToString()).ToArray();
            var records = new List<IDomainData>();
            foreach (var row in rows.Skip(hasHeader ? 1 : 0))
            {
                var data = new Dictionary<string, object>();
                for (var i = 0; i < names.Length; i++)
                    data[names[i]] = row[i];
                records.Add(ProviderUtils.CreateRecord(data, inputConfiguration));
            }

            return records;
        }
    }
}
