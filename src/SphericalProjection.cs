/*
 * Maps image coordinates to spherical ones with focal length f, and back again.
 */
using System;
using System.Drawing;

namespace SharpStitch
{
	public sealed class SphericalProjection : Projection
	{
		#region Constructors

		public SphericalProjection(int imageWidth, int imageHeight, double f)
	        : base(imageWidth, imageHeight, f)
        {
		}

		#endregion  // Constructors

		#region Methods

		override protected PointF TransformFwd(float x, float y)
		{
			// Computes x' = f·atan(x/f) and y' = f·atan(y/√(x²+f²)); e.g. x = f gives x' = f·π/4.
			return new PointF((float)(this.f * Math.Atan(x / this.f)), (float)(this.f * Math.Atan(y / Math.Sqrt(x * x + this.f * this.f))));
		}

		override protected PointF TransformInv(float x, float y)
		{
			// The square-root factor equals √(x²+f²)/f for the recovered x, which cancels the
			// denominator used in the forward y, so this exactly undoes TransformFwd.
			return new PointF((float)(this.f * Math.Tan(x / this.f)), (float)(this.f * Math.Tan(y / this.f) * Math.Sqrt(1 + Math.Pow(Math.Tan(x / this.f), 2))));
		}

		#endregion  // Methods
	}
}
