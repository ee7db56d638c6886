/*
 * Describes a rectangular window by lower-left and upper-right coordinate arrays.
 */
namespace Mars.Core.Data.Entities
{
    public class WindowFilter
    {
        public double[] LowerLeft { get; set; }

        public double[] UpperRight { get; set; }
    }
}
