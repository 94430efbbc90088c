/*
 * Samples one channel at a fractional position from a 4x4 pixel neighbourhood: GetValue blends
 * each of four rows (yi-1 to yi+2, columns xi-1 to xi+2) with Cubic, then blends the four row
 * results down the column.
 */
using System;

namespace SharpStitch
{
	public sealed class BicubicInterpolator : Interpolator
	{
		public override ushort GetValue(IImage image, int c, float x, float y)
		{
			int xi = (int)Math.Floor(x);
			int yi = (int)Math.Floor(y);
			double dx = x - xi;
			double dy = y - yi;
			ushort v0 = GetCubicRow(image, c, xi - 1, yi - 1, dx);
			ushort v1 = GetCubicRow(image, c, xi - 1, yi    , dx);
			ushort v2 = GetCubicRow(image, c, xi - 1, yi + 1, dx);
			ushort v3 = GetCubicRow(image, c, xi - 1, yi + 2, dx);
			return Cubic(dy, v0, v1, v2, v3);
		}
		
		private ushort GetCubicRow(IImage image, int c, int x, int y, double offset)
		{
			// Row y, mirrored into the image by Clamp
			y = Clamp(y, image.Height);
			// Values at r0, r1, r2, r3
			ushort v0 = image[c, Clamp(x    , image.Width), y];
			ushort v1 = image[c, Clamp(x + 1, image.Width), y];
			ushort v2 = image[c, Clamp(x + 2, image.Width), y];
			ushort v3 = image[c, Clamp(x + 3, image.Width), y];
			// Cubic interpolation
			return Cubic(offset, v0, v1, v2, v3);
		}

		private ushort Cubic(double offset, ushort v0, ushort v1, ushort v2, ushort v3)
		{
			// Cubic in offset, scaled by 18 and divided back: offset 0 gives (v0 + 16*v1 + v2)/18,
			// offset 1 gives (v1 + 16*v2 + v3)/18; the result is rounded and clamped to 0..65535.
			double r = (((-7 * v0 + 21 * v1 - 21 * v2 + 7 * v3) * offset +
				(15 * v0 - 36 * v1 + 27 * v2 - 6 * v3)) * offset +
				(-9 * v0 + 9 * v2)) * offset + (v0 + 16 * v1 + v2);
			return (ushort)Math.Min(Math.Max(Math.Round(r / 18), 0), ushort.MaxValue);
		}
	}
}
