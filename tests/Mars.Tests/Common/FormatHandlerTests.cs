/*
 * Checks that the format attributes map a file extension to the class tagged with a matching
 * decoder or encoder attribute. The handler is built once and then reused from the cache, and the
 * lookup gives null when no class of that kind matches. It also checks that IntegerAttribute
 * accepts values between its bounds.
 */
using System;
using System.Collections.Generic;
using Mars.Common.Compat;
using Xunit;

namespace Mars.Tests.Common
{
	public interface ITestCodec
	{
	}

	[FormatDecoder("tdec")]
	public class TestDecoder : ITestCodec
	{
	}

	[FormatEncoder("tenc")]
	public class TestEncoder : ITestCodec
	{
	}

	public class FormatHandlerTests
	{
		/// <summary>
		/// The extension is normalized before the lookup. Both calls in a test share the same type
		/// and instance dictionaries, so the second call can be answered from the cache.
		/// </summary>
		private static ITestCodec Find(bool decoder, string file, Dictionary<string, Type> types,
			Dictionary<string, ITestCodec> cache)
		{
			var extension = FormatHandlerAttribute.GetNormalizedExtension(file);
			return decoder
				? FormatDecoderAttribute.GetDecoders(extension, types, cache)
				: FormatEncoderAttribute.GetEncoder(extension, types, cache);
		}

		[Theory]
		[InlineData(true, "map.tdec", typeof(TestDecoder))]
		[InlineData(false, "map.TEnc", typeof(TestEncoder))]
		public void FindsAndCachesAttributedHandler(bool decoder, string file, Type expected)
		{
			var types = new Dictionary<string, Type>();
			var cache = new Dictionary<string, ITestCodec>();

			var handler = Find(decoder, file, types, cache);

			Assert.IsType(expected, handler);
			// The same instance comes back and the cache holds one entry, which shows the handler
			// is created only once per extension.
			Assert.Same(handler, Find(decoder, file, types, cache));
			Assert.Single(cache);
		}

		[Theory]
		[InlineData(true, "map.unknown")]
		[InlineData(false, "map.tdec")]
		public void GivesNullForUnknownExtension(bool decoder, string file)
		{
			Assert.Null(Find(decoder, file, new Dictionary<string, Type>(), new Dictionary<string, ITestCodec>()));
		}

		[Theory]
		[InlineData(1, true)]
		[InlineData(10, true)]
		[InlineData(0, false)]
		[InlineData(11, false)]
		public void IntegerAttributeChecksRange(int value, bool valid)
		{
			// Both 1 and 10 are accepted while 0 and 11 are not, so both bounds are inclusive.
			Assert.Equal(valid, new IntegerAttribute(1, 10).IsValid(value));
		}
	}
}
