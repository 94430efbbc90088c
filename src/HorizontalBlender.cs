/*
 * Blends a warped image into a canvas region, ramping its weight linearly across x. A first pass
 * finds the covered column range; a second pass maps each canvas pixel into the image, samples
 * RGB, copies it onto empty pixels and mixes it with covered ones.
 */
using System;
using System.Drawing;

namespace SharpStitch
{
	/// <summary>
	/// Simple blender that performs linear blend horizontally.
	/// </summary>
	public sealed class HorizontalBlender : IBlender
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

			int min = int.MaxValue;
			int max = int.MinValue;
			for (y=yStart;y<=yEnd;y++)
				for(x=xStart;x<=xEnd;x++)
				{
					// A nonzero channel 3 marks a covered pixel, so min and max become the
					// leftmost and rightmost covered columns.
					if (canvas[3,x,y] != 0)
					{
						if (x<min) min = x;
						if (x>max) max = x;
					}
				}

			// When covered columns lie left of the region's midpoint, the image weight rises from
			// 0 at min to 1 at max; otherwise it falls from 1 to 0.
			bool is_min_near = ((min+max)<(xStart+xEnd));
			double slope = 0;
			double factor = 0;
			// Covered pixels in a single column still give the ramp one pixel's width.
			int span = Math.Max(max-min, 1);
			if (is_min_near)
			{
				slope = 1.0/span;
				// With min 10 and max 30, slope is 1/20 and factor -0.5, so x = 20 gets weight
				// 0.5.
				factor = (double)(-min)/span;
			}
			else
			{
				slope = -1.0/span;
				factor = (double)(max)/span;
			}

			double prev = 0;
			double curr = 0;
			for (y=yStart;y<=yEnd;y++)
				for(x=xStart;x<=xEnd;x++)
				{
					// transform XY
					p = transform.TransformPoint(x-offsetX, y-offsetY);
					if (simpleTransform != null)
						p = simpleTransform.TransformInverse(p.X, p.Y);
					if (p.X<0 || p.Y<0 || p.X>=w || p.Y>=h)
						continue;

					int r = interpolator.GetValue(image, 0, p.X, p.Y);
					int g = interpolator.GetValue(image, 1, p.X, p.Y);
					int b = interpolator.GetValue(image, 2, p.X, p.Y);

					if (canvas[3,x,y] == 0)
					{
						canvas[0,x,y] = (ushort)r;
						canvas[1,x,y] = (ushort)g;
						canvas[2,x,y] = (ushort)b;
						canvas[3,x,y] = ushort.MaxValue;
					}
					else
					{
						// Only covered pixels reach this branch, so x is within [min, max] and the
						// weight stays in 0 to 1.
						curr = x*slope+factor;	// linear 0-1
						prev = 1-curr;
						canvas[0,x,y] = (ushort)Math.Round(canvas[0,x,y]*prev+r*curr);
						canvas[1,x,y] = (ushort)Math.Round(canvas[1,x,y]*prev+g*curr);
						canvas[2,x,y] = (ushort)Math.Round(canvas[2,x,y]*prev+b*curr);
						canvas[3,x,y] = ushort.MaxValue;
					}
				}
		}
		#endregion
	}
}
