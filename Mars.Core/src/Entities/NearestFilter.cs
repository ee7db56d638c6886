/*
 * Holds a source coordinate array and a count of nearest elements.
 */
namespace Mars.Core.Data.Entities
{
    public class NearestFilter
    {
        public double[] Source { get; set; }

        public int KElements { get; set; }
    }
}
