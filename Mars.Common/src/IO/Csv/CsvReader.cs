using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using Mars.Common.IO.Exceptions;

namespace Mars.Common.IO.Csv
{
    /// <summary>
    /// Reads CSV text after RFC 4180: fields may be quoted, a quote inside a quoted field is
    /// doubled, and every row has the width of the first one.
    /// </summary>
    public static class CsvReader
    {
        /// <summary>
        /// Reads a comma separated file with a header row into a table of text columns; empty
        /// fields become <see cref="DBNull"/>.
        /// </summary>
        public static DataTable MapData(string path)
        {
            var table = new DataTable();
            using var reader = new StreamReader(path);
            var first = true;
            foreach (var row in ReadRows(reader, ','))
            {
                if (first)
                {
                    foreach (var name in row)
                        table.Columns.Add(name, typeof(string));
                    first = false;
                    continue;
                }

                var dataRow = table.NewRow();
                for (var i = 0; i < row.Length; i++)
                    dataRow[i] = (object) row[i] ?? DBNull.Value;
                table.Rows.Add(dataRow);
            }

            return table;
        }

        /// <summary>
        /// The rows of the text, blank lines skipped; an empty unquoted field is null.
        /// </summary>
        /// <exception cref="MalformedCsvException">A row has another width than the first, or a quote is misplaced.</exception>
        internal static IEnumerable<string[]> ReadRows(TextReader reader, char delimiter)
        {
            var text = reader.ReadToEnd();
            var fields = new List<string>();
            var field = new StringBuilder();
            var quoted = false;
            var width = -1;
            var line = 1;
            var i = 0;

            while (i <= text.Length)
            {
                var end = i == text.Length;
                var c = end ? '\n' : text[i];

                if (c == '"' && field.Length == 0 && !quoted)
                {
                    // a quoted field: read up to the closing quote, "" stands for one quote
                    quoted = true;
                    i++;
                    while (true)
                    {
                        if (i >= text.Length)
                            throw new MalformedCsvException($"Unclosed quote in line {line}.");
                        if (text[i] == '"')
                        {
                            if (i + 1 < text.Length && text[i + 1] == '"')
                            {
                                field.Append('"');
                                i += 2;
                                continue;
                            }

                            i++;
                            break;
                        }

                        if (text[i] == '\n') line++;
                        field.Append(text[i++]);
                    }

                    continue;
                }

                if (c == delimiter)
                {
                    fields.Add(quoted || field.Length > 0 ? field.ToString() : null);
                    field.Clear();
                    quoted = false;
                    i++;
                    continue;
                }

                if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    i++;
                    var blank = fields.Count == 0 && field.Length == 0 && !quoted;
                    if (!blank)
                    {
                        fields.Add(quoted || field.Length > 0 ? field.ToString() : null);
                        if (width < 0)
                            width = fields.Count;
                        else if (fields.Count != width)
                            throw new MalformedCsvException(
                                $"Line {line} has {fields.Count} fields where the first row has {width}.");
                        yield return fields.ToArray();
                    }

                    fields.Clear();
                    field.Clear();
                    quoted = false;
                    line++;
                    continue;
                }

                if (quoted)
                    throw new MalformedCsvException($"Text after a closing quote in line {line}.");
                if (c == '"')
                    throw new MalformedCsvException($"Quote inside an unquoted field in line {line}.");
                field.Append(c);
                i++;
            }
        }
    }
}
