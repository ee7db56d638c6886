/*
 * Describes a circular area by a source coordinate array and a radius.
 */
namespace Mars.Core.Data.Entities
{
    public class CircleFilter
    {
        public double[] Source { get; set; }

        public double Radius { get; set; }
    }
}
