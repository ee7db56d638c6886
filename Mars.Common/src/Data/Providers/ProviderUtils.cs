using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace Mars.Common.Data.Providers
{
    /// <summary>
    /// Pieces the providers share: reading a stream whole and building a record.
    /// </summary>
    internal static class ProviderUtils
    {
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// The bytes from the stream's position on; a seekable stream is set back to where it was,
        /// so that the next provider can try the same content.
        /// </summary>
        public static byte[] ReadAll(Stream stream)
        {
            var start = stream.CanSeek ? stream.Position : 0;
            try
            {
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }
            finally
            {
                if (stream.CanSeek)
                    stream.Position = start;
            }
        }

        /// <summary>
        /// The stream's content as UTF-8 text; bytes that are no UTF-8 throw, so binary content is
        /// not taken for text.
        /// </summary>
        public static string ReadText(Stream stream)
        {
            using var reader = new StreamReader(new MemoryStream(ReadAll(stream)), StrictUtf8, true);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// The stream's content as an XML document.
        /// </summary>
        public static XDocument LoadXml(Stream stream)
        {
            return XDocument.Load(new MemoryStream(ReadAll(stream)));
        }

        /// <summary>
        /// A record of the given attributes; its geometry is a point from the configured point
        /// columns or the WKT of the configured geometry column, where these hold values.
        /// </summary>
        public static VectorStructuredData CreateRecord(IDictionary<string, object> data,
            InputConfiguration inputConfiguration)
        {
            return new VectorStructuredData
            {
                Data = data,
                Geometry = ReadGeometry(data, inputConfiguration),
                InputConfiguration = inputConfiguration
            };
        }

        private static Geometry ReadGeometry(IDictionary<string, object> data, InputConfiguration inputConfiguration)
        {
            var pointColumns = inputConfiguration?.PointColumnNames;
            if (pointColumns != null)
            {
                var ordinates = new double[pointColumns.Length];
                for (var i = 0; i < pointColumns.Length; i++)
                {
                    if (!data.TryGetValue(pointColumns[i], out var value) || value == null)
                        return null;
                    ordinates[i] = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                }

                var coordinate = ordinates.Length > 2
                    ? new CoordinateZ(ordinates[0], ordinates[1], ordinates[2])
                    : new Coordinate(ordinates[0], ordinates[1]);
                return GeometryFactory.Default.CreatePoint(coordinate);
            }

            var geometryColumn = inputConfiguration?.GeometryColumnName;
            if (geometryColumn != null && data.TryGetValue(geometryColumn, out var geometry))
            {
                switch (geometry)
                {
                    case Geometry given:
                        return given;
                    case string wkt when !string.IsNullOrWhiteSpace(wkt):
                        return new WKTReader().Read(wkt);
                }
            }

            return null;
        }
    }
}
