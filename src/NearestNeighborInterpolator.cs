/*
 * Samples one channel at the pixel nearest a float position, rounding each coordinate and
 * reflecting out-of-range indices back inside through Clamp.
 */
using System;

namespace SharpStitch
{
	/// <summary>
	/// Nearest neighbor interpolator implementation.
	/// </summary>
	public sealed class NearestNeighborInterpolator : Interpolator
	{
		#region methods
		public override ushort GetValue(IImage image, int c, float x, float y)
		{
			int ix = this.Clamp((int)Math.Round(x), image.Width);
			int iy = this.Clamp((int)Math.Round(y), image.Height);
			return image[c, ix, iy];
		}
		#endregion
	}
}
