using System.Drawing;
using TIS.Imaging;

namespace TWAINClient
{
	public static class Util
	{
		/// <summary>
		/// Turns the device's wide dynamic range on or off.
		/// </summary>
		public static void SetWDR(ICImagingControl icCtrl, bool enable)
		{
			icCtrl.WDR = enable;
		}
	}
}

namespace Util
{
	public static class ImageUtil
	{
		/// <summary>
		/// Returns a new bitmap turned clockwise by angle (a multiple of 90), then flipped.
		/// </summary>
		public static Bitmap TransformBitmap(Bitmap source, int angle, bool vflip, bool hflip)
		{
			var result = new Bitmap(source);
			result.RotateFlip((RotateFlipType)((angle / 90 % 4 + 4) % 4));
			if (hflip)
			{
				result.RotateFlip(RotateFlipType.RotateNoneFlipX);
			}
			if (vflip)
			{
				result.RotateFlip(RotateFlipType.RotateNoneFlipY);
			}
			return result;
		}

		/// <summary>
		/// Returns a new bitmap of the region, which must lie inside the source and not be empty.
		/// </summary>
		public static Bitmap CropImage(Bitmap source, Rectangle region)
		{
			if (region.Width == 0 || region.Height == 0)
			{
				throw new System.ArgumentException("The crop region " + region + " is empty.");
			}
			return source.Clone(region, source.PixelFormat);
		}
	}
}
