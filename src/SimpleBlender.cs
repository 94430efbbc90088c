/*
 * Paints a node image onto the canvas by inverse mapping. Each canvas pixel in the region is
 * shifted by the offsets and mapped through the transform and, if present, the projection's
 * inverse. It is then sampled when it lands inside the source image.
 */
using System.Drawing;

namespace SharpStitch
{
	public sealed class SimpleBlender : IBlender
	{
		#region Methods

		public void Blend(IImage canvas, int offsetX, int offsetY, int xStart, int yStart, int xEnd, int yEnd, IImage image, Projection simpleTransform, Transform transform, Interpolator interpolator)
		{
			int iw = image.Width;
			int ih = image.Height;
			
			int x = 0;
			int y = 0;
			PointF pin = PointF.Empty;

			for (y = yStart; y <= yEnd; y++)
				for (x = xStart; x <= xEnd; x++)
				{
					pin = transform.TransformPoint(x - offsetX, y - offsetY);
					if (simpleTransform != null)
						pin = simpleTransform.TransformInverse(pin.X, pin.Y);
					
					// Pixels that map outside the image keep their current values, so a later node
					// overwrites an earlier one only where it has coverage.
					if (pin.X >= 0 && pin.Y >= 0 && pin.X < iw && pin.Y < ih)
					{
						canvas[0, x, y] = interpolator.GetValue(image, 0, pin.X, pin.Y);
						canvas[1, x, y] = interpolator.GetValue(image, 1, pin.X, pin.Y);
						canvas[2, x, y] = interpolator.GetValue(image, 2, pin.X, pin.Y);
						canvas[3, x, y] = ushort.MaxValue;
					}
				}
		}

		#endregion	// Methods
	}
}
