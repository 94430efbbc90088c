using System;
using System.Drawing;

namespace SharpStitch
{
	public sealed class CylindricalProjection : Projection
	{
		#region Constructors

		public CylindricalProjection(int imageWidth, int imageHeight, double f)
			: base(imageWidth, imageHeight, f)
		{
		}

		#endregion  // Constructors

		#region Methods

		/// <summary>
		/// Maps image-plane coordinates relative to the centre onto the angle around a cylinder and
		/// the height on it, both scaled by focal length f.
		/// </summary>
		override protected PointF TransformFwd(float x, float y)
		{
			return new PointF((float)(this.f * Math.Atan(x / this.f)), (float)(this.f * y / Math.Sqrt(x * x + this.f * this.f)));
		}

		override protected PointF TransformInv(float x, float y)
		{
			return new PointF((float)(this.f * Math.Tan(x / this.f)), (float)(y / Math.Cos(x / this.f)));
		}

		#endregion  // Methods
	}
}
