using System.ComponentModel.DataAnnotations;

namespace Mars.Common.Compat
{
    /// <summary>
    /// Used in the construction of LayerConfigurations to indicate that a specific
    /// constructor parameter is an integer with a specified DisplayName, Description, and valid
    /// range of values.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Parameter)]
    public class IntegerAttribute : RangeAttribute
    {
        /// <summary>
        /// Constructor specifying explicit range settings and numeric data type.
        /// </summary>
        /// <param name="minimum">Min value for the integer.</param>
        /// <param name="maximum">Max value for the integer.</param>
        public IntegerAttribute(int minimum = int.MinValue, int maximum = int.MaxValue)
            : base(minimum, maximum)
        {
        }

        /// <summary>The minimum value allowed.</summary>
        public int Minimum => (int) base.Minimum;

        /// <summary>The maximum value allowed.</summary>
        public int Maximum => (int) base.Maximum;
    }
}
