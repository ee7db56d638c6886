using System;

namespace Mars.Numerics {
    /// <summary>
    /// Distance functions on geographic coordinates.
    /// </summary>
    public static class Distance {
        /// <summary>
        /// Mean earth radius in metres used by <see cref="Haversine(double, double, double, double)"/>.
        /// </summary>
        public const double EarthRadiusInMeters = 6371000;

        /// <summary>
        /// Great-circle distance in metres between two points given in degrees.
        /// </summary>
        /// <param name="x1">Longitude of the first point.</param>
        /// <param name="y1">Latitude of the first point.</param>
        /// <param name="x2">Longitude of the second point.</param>
        /// <param name="y2">Latitude of the second point.</param>
        public static double Haversine(double x1, double y1, double x2, double y2) {
            const double toRadians = Math.PI / 180;
            var lat1 = y1 * toRadians;
            var lat2 = y2 * toRadians;
            var sinLat = Math.Sin((lat2 - lat1) / 2);
            var sinLon = Math.Sin((x2 - x1) * toRadians / 2);
            var a = sinLat * sinLat + Math.Cos(lat1) * Math.Cos(lat2) * sinLon * sinLon;
            return 2 * EarthRadiusInMeters * Math.Asin(Math.Sqrt(Math.Min(1, a)));
        }

        /// <summary>
        /// Great-circle distance in metres between two points given as {longitude, latitude, ...};
        /// further values are ignored.
        /// </summary>
        public static double Haversine(double[] a, double[] b) {
            return Haversine(a[0], a[1], b[0], b[1]);
        }
    }
}
