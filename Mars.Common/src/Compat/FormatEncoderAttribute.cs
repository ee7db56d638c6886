using System;
using System.Collections.Generic;

namespace Mars.Common.Compat
{
    /// <summary> Attribute for format encoder. </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class FormatEncoderAttribute : FormatHandlerAttribute
    {
        /// <summary> Constructor. </summary>
        ///
        /// <param name="extension">    The extension. </param>
        public FormatEncoderAttribute(string extension) : base(extension)
        {
        }

        /// <summary> Gets an encoder. </summary>
        ///
        /// <typeparam name="TEncoder"> Type of the encoder. </typeparam>
        /// <param name="fileExtension">  The file extension. </param>
        /// <param name="encoderTypes">     The encoder types. </param>
        /// <param name="cache">            The cache. </param>
        ///
        /// <returns>   The encoder. </returns>
        public static TEncoder GetEncoder<TEncoder>(string fileExtension,
            Dictionary<string, Type> encoderTypes, Dictionary<string, TEncoder> cache)
            where TEncoder : class
        {
            // The lookup keys are upper-case extensions without the dot, so pass a value from
            // GetNormalizedExtension. For example, "abc.shp" gives "SHP".
            return GetHandler<TEncoder, FormatEncoderAttribute>(fileExtension, encoderTypes, cache);
        }
    }
}
