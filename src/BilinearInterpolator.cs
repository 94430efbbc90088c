using System;

namespace SharpStitch
{
	/// <summary>
	/// Linear blend of the four surrounding pixels, clamped to the image.
	/// </summary>
	public sealed class BilinearInterpolator : Interpolator
	{
		public override ushort GetValue(IImage image, int c, float x, float y)
		{
			double x1	= Math.Floor(x);
			double x2	= Math.Ceiling(x);
			double y1	= Math.Floor(y);
			double y2	= Math.Ceiling(y);
			int ix1		= Clamp((int)x1, image.Width);
			int ix2		= Clamp((int)x2, image.Width);
			int iy1		= Clamp((int)y1, image.Height);
			int iy2		= Clamp((int)y2, image.Height);
			double r1	= 0;
			double r2	= 0;
			double r	= 0;

			// When x is a whole number floor equals ceiling, and dividing by x2 - x1 would be
			// zero: each row then gives its pixel in that column.
			if (ix1 == ix2)
			{
				r1 = image[c, ix1, iy1];
				r2 = image[c, ix1, iy2];
			}
			else
			{
				r1 = ((x2 - x) * image[c, ix1, iy1] + (x - x1) * image[c, ix2, iy1]) / (x2 - x1);
				r2 = ((x2 - x) * image[c, ix1, iy2] + (x - x1) * image[c, ix2, iy2]) / (x2 - x1);
			}

			if (iy1 == iy2)
			{
				r = r1;
			}
			else
			{
				// Blends the two row results by the fraction of y.
				r = ((y2 - y) * r1 + (y - y1) * r2) / (y2 - y1);
			}

			return (ushort)Math.Round(Math.Min(Math.Max(r, 0), ushort.MaxValue));
		}
	}
}
