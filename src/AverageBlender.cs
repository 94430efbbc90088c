using System.Drawing;

namespace SharpStitch
{
	/// <summary>
	/// Simple blender which performs the average of the value of each color based on
	/// whether this is the first image blended or not.
	/// </summary>
	public sealed class AverageBlender : IBlender
	{
		#region methods
		/// <summary>
		/// Blends a portion of an image with the canvas.
		/// </summary>
		public void Blend(IImage canvas, int offsetX, int offsetY, int xStart, int yStart, int xEnd, int yEnd, IImage image, Projection simpleTransform, Transform transform, Interpolator interpolator)
		{
			int w = image.Width;
			int h = image.Height;
			int x = 0, y = 0;
			PointF p = PointF.Empty;
			for (y=yStart;y<=yEnd;y++)
				for(x=xStart;x<=xEnd;x++)
				{
					// transform XY
					p = transform.TransformPoint(x-offsetX, y-offsetY);
					if (simpleTransform != null)
						p = simpleTransform.TransformInverse(p.X, p.Y);
					// Pixels that map outside the source image are left unchanged.
					if (p.X<0 || p.Y<0 || p.X>=w || p.Y>=h)
						continue;

					int r = interpolator.GetValue(image, 0, p.X, p.Y);
					int g = interpolator.GetValue(image, 1, p.X, p.Y);
					int b = interpolator.GetValue(image, 2, p.X, p.Y);

					// The first image to cover a pixel is copied as is.
					if (canvas[3,x,y] == 0)
					{
						canvas[0,x,y] = (ushort)r;
						canvas[1,x,y] = (ushort)g;
						canvas[2,x,y] = (ushort)b;
						canvas[3,x,y] = ushort.MaxValue;
					}
					else
					{
						// Halving weighs canvas and image equally. For example, 100 and 200 give
						// 150. A third image gets 1/2, and each earlier one ends up with 1/4.
						canvas[0,x,y] = (ushort)((canvas[0,x,y]+r)>>1);
						canvas[1,x,y] = (ushort)((canvas[1,x,y]+g)>>1);
						canvas[2,x,y] = (ushort)((canvas[2,x,y]+b)>>1);
						canvas[3,x,y] = ushort.MaxValue;
					}
				}
		}
		#endregion
	}
}
