/*
 * Reads a whitespace-separated ASCII raster file from a path into one raster band. Header lines
 * such as ncols, nrows, corner coordinates, cell size and nodata set the band's layout, and every
 * other non-empty line is read as a row of cell values. While the rows are filled in, the reader
 * keeps the minimum, maximum, count and mean of all cells that do not equal the nodata value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mars.Common.Core;
using Mars.Interfaces.Data;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Model;

namespace Mars.Common.Data.Providers
{
    public class AscDataProvider : IDataProvider<string>
    {
        public IEnumerable<IDomainData> Import(string source, InputConfiguration inputConfiguration = null)
        {
            // The method is an iterator, so the file is opened and parsed only when the result is
            // enumerated, and exactly one band is yielded.
            var rasterBand = new RasterBandData
            {
                InputConfiguration = inputConfiguration
            };
            // The lower-left corner stays at the origin unless the header sets xllcorner or
            // yllcorner.
            var lowerLeftCorner = Position.CreatePosition(0, 0);
            Position upperRightCorner = null;
            var row = 0;
            var knownData = 0;
            double totalValue = 0;
            using (var reader = new StreamReader(File.OpenRead(source)))
            {
                while (reader.Peek() >= 0)
                {
                    var line = reader.ReadLine();
                    if (string.IsNullOrEmpty(line))
                        continue;
                    // Splitting on single spaces and dropping empty pieces tolerates runs of
                    // spaces; tabs are not treated as separators.
                    var lineContent =
                        line.Split(' ')
                            .Where(block => !string.IsNullOrEmpty(block))
                            .ToArray();
                    if (!lineContent.Any())
                        continue;

                    //process, whether the content is metadata
                    var key = lineContent[0].ToLower();
                    // Header keys match regardless of case; any unknown first token is treated as
                    // a data row by the default branch.
                    switch (key)
                    {
                        case "ncols":
                            rasterBand.Width = lineContent[1].Value<int>();
                            if (rasterBand.Width == 0)
                                throw new FileLoadException(key + " needs to be greater than 0.");
                            continue;
                        case "nrows":
                            rasterBand.Height = lineContent[1].Value<int>();
                            if (rasterBand.Height == 0)
                                throw new FileLoadException(key + " needs to be greater than 0.");
                            continue;
                        case "xllcorner":
                            lowerLeftCorner.X = lineContent[1].Value<double>();
                            continue;
                        case "yllcorner":
                            lowerLeftCorner.Y = lineContent[1].Value<double>();
                            continue;
                        case "dx":
                            rasterBand.CellWidth = lineContent[1].Value<double>();
                            if (rasterBand.CellWidth <= 0)
                                throw new FileLoadException(key + " needs to be greater than 0.");
                            continue;
                        case "dy":
                            rasterBand.CellHeight = lineContent[1].Value<double>();
                            if (rasterBand.CellHeight <= 0)
                                throw new FileLoadException(key + " needs to be greater than 0.");
                            continue;
                        // cellsize sets both cell dimensions at once, while dx and dy set them one
                        // at a time.
                        case "cellsize":
                            rasterBand.CellHeight = lineContent[1].Value<double>();
                            rasterBand.CellWidth = rasterBand.CellHeight;
                            if (rasterBand.CellHeight < 0 || rasterBand.CellWidth < 0)
                                throw new FileLoadException(key + " needs to be greater than 0.");
                            continue;
                        case "nodata_value":
                            rasterBand.NoDataValue = lineContent[1].Value<double>();
                            continue;

                        // The matrix and the bounding box are built from header values known at
                        // the first data row, so every header line must come before the data; for
                        // example ncols 4, nrows 3, cellsize 10 and a lower-left corner of (100,
                        // 200) give an upper-right corner of (140, 230).
                        default:
                            if (rasterBand.Matrix == null)
                                rasterBand.Matrix = new double[rasterBand.Width, rasterBand.Height];
                            if (upperRightCorner == null)
                            {
                                upperRightCorner = Position.CreateGeoPosition(
                                    lowerLeftCorner.Longitude + rasterBand.CellWidth * rasterBand.Width,
                                    lowerLeftCorner.Latitude + rasterBand.CellHeight * rasterBand.Height);
                                rasterBand.Box = new BoundingBox(lowerLeftCorner, upperRightCorner);
                            }

                            // Every data row must hold exactly ncols values, otherwise parsing
                            // stops with an exception.
                            if (lineContent.Length != rasterBand.Width)
                            {
                                throw new ArgumentException(string.Format(
                                    "The header width of {0} is inconsistent to the content of {1} values",
                                    rasterBand.Width, lineContent.Length));
                            }

                            for (var column = 0; column < rasterBand.Width; column++)
                            {
                                // Rows are stored bottom-up: with nrows 3, file rows 0, 1 and 2 go
                                // to indices 2, 1 and 0; a row beyond nrows gives a negative index
                                // and the array access throws.
                                var index = rasterBand.Height - row - 1;
                                double value = lineContent[column].Value<double>();

                                //set data
                                rasterBand.Matrix[column, index] = value;
                                // Nodata cells are still written to the matrix but are left out of
                                // the statistics; equality is judged with a tolerance of 1e-9.
                                if (!rasterBand.NoDataValue.HasValue || Math.Abs(rasterBand.NoDataValue.Value - value) > 1e-9)
                                {
                                    // known value
                                    totalValue += value;
                                    knownData++;
                                    if (!rasterBand.Maximum.HasValue || rasterBand.Maximum < value)
                                        rasterBand.Maximum = value;
                                    if (!rasterBand.Minimum.HasValue || rasterBand.Minimum > value)
                                        rasterBand.Minimum = value;
                                }
                            }

                            row++;
                            break;
                    }
                }

                // For example, the cells 1, -9999 and 3 with nodata -9999 give Count 2, Mean 2,
                // Minimum 1 and Maximum 3; with no known cells Mean stays unset and Count is 0.
                if (knownData > 0)
                    rasterBand.Mean = totalValue / knownData;
                rasterBand.Count = knownData;
            }
            yield return rasterBand;
        }
    }
}
