/*
 * Renders image nodes onto one shared canvas. Clear fills every pixel with a colour. Each Paint
 * call clips a node's bounds to the canvas, loads the node's image, hands the region, offsets and
 * inverse transform to the blender, and then unloads the image. The canvas, offsets, blender and
 * interpolator are fixed at construction and reused for every node.
 */
using System;
using System.Drawing;

namespace SharpStitch
{
	public sealed class CanvasPainter
	{
		#region Fields

		private IImage canvas;
		private int offsetX;
		private int offsetY;
		private IBlender blender;
		private Interpolator interpolator;

		#endregion	// Fields

		#region Properties

		public IImage Canvas
		{
			get { return this.canvas; }
		}

		#endregion	// Properties

		#region Constructors

		public CanvasPainter(IImage canvas, int offsetX, int offsetY, IBlender blender, Interpolator interpolator)
		{
			this.canvas = canvas;
			this.offsetX = offsetX;
			this.offsetY = offsetY;
			this.blender = blender;
			this.interpolator = interpolator;
		}

		#endregion	// Constructors

		#region Methods

		public void Clear(Color color)
		{
			if (this.canvas == null)
				throw new SharpStitchException("Canvas image cannot be null.");

			// Scales each 8-bit channel into the 16-bit range, e.g. 128 becomes 32640.
			ushort r = (ushort)(color.R * 255);
			ushort g = (ushort)(color.G * 255);
			ushort b = (ushort)(color.B * 255);

			for (int y = 0; y < this.canvas.Height; y++)
				for (int x = 0; x < this.canvas.Width; x++)
				{
					this.canvas[0, x, y] = r;
					this.canvas[1, x, y] = g;
					this.canvas[2, x, y] = b;
					// Alpha 0 marks the pixel as unpainted; the blender writes full alpha only
					// where a node covers it.
					this.canvas[3, x, y] = 0;
				}
		}

		public void Paint(ImageNode node)
		{
			// Clamps the node bounds to valid canvas indices, e.g. Left -20 becomes 0 and Right
			// 900 on an 800-wide canvas becomes 799; the blender treats the end values as
			// inclusive.
			int xStart = Math.Min(Math.Max(node.Bounds.Left, 0), this.canvas.Width - 1);
			int xEnd = Math.Min(Math.Max(node.Bounds.Right, 0), this.canvas.Width - 1);
			int yStart = Math.Min(Math.Max(node.Bounds.Top, 0), this.canvas.Height - 1);
			int yEnd = Math.Min(Math.Max(node.Bounds.Bottom, 0), this.canvas.Height - 1);

			node.LoadImage();
			IImage image = node.Image;

			// The inverse is passed because the blender walks canvas pixels and maps each one back
			// into the source image.
			Transform tInverse = node.Transform.Inverse();

			this.blender.Blend(this.canvas, this.offsetX, this.offsetY, xStart, yStart, xEnd, yEnd, image, node.SimpleTransform, tInverse, this.interpolator);

			node.UnloadImage();
		}

		#endregion	// Methods
	}
}
