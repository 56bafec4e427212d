/*
 * Checks that GetImageType picks an image format from a bit count passed as a string.
 */
using Xunit;

namespace XpsConversion.Tests
{
	public class XpsConversionTests
	{
		[Fact]
		public void GetImageTypeChoosesFormatByBitCount()
		{
			XpsConversion conv = new XpsConversion();
			Assert.Equal(ImageType.FILE_TIF, conv.GetImageType("1"));
			Assert.Equal(ImageType.FILE_PNG, conv.GetImageType("8"));
			Assert.Equal(ImageType.FILE_JPG, conv.GetImageType("24"));
			// Both 1 and 32 map to TIF, so the chosen format does not follow bit depth in order.
			Assert.Equal(ImageType.FILE_TIF, conv.GetImageType("32"));
		}
	}
}
