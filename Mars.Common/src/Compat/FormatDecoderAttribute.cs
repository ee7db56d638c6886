using System;
using System.Collections.Generic;

namespace Mars.Common.Compat
{
    /// <summary>   Attribute for format decoder. </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class FormatDecoderAttribute : FormatHandlerAttribute
    {
        /// <summary>   Constructor. </summary>
        ///
        /// <param name="extension">    The extension. </param>
        public FormatDecoderAttribute(string extension) : base(extension)
        {
        }

        /// <summary>   Gets a decoder. </summary>
        ///
        /// <typeparam name="TDecoder"> Type of the decoder. </typeparam>
        /// <param name="fileExtension">  The file extension. </param>
        /// <param name="decoderTypes">     The decoder types. </param>
        /// <param name="cache">            The cache. </param>
        ///
        /// <returns>   The decoder. </returns>
        public static TDecoder GetDecoders<TDecoder>(string fileExtension,
            Dictionary<string, Type> decoderTypes, Dictionary<string, TDecoder> cache)
            where TDecoder : class
        {
            // The lookup keys are upper-case extensions without the dot, so pass a value from
            // GetNormalizedExtension. For example, "abc.shp" gives "SHP".
            return GetHandler<TDecoder, FormatDecoderAttribute>(fileExtension, decoderTypes, cache);
        }
    }
}
