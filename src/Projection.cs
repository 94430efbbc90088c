using System.Drawing;

namespace SharpStitch
{
	/// <summary>
	/// Base class for projections of an image onto a surface. Points are taken relative to the
	/// image centre before projecting and moved back after, so the centre pixel maps onto itself
	/// and a projected image stays in its own pixel frame.
	/// </summary>
	public abstract class Projection
	{
		#region Fields

		/// <summary>
		/// Focal length in pixels.
		/// </summary>
		protected double f;
		private float centerX;
		private float centerY;

		#endregion	// Fields

		#region Constructors

		public Projection(int imageWidth, int imageHeight, double f)
		{
			this.f = f;
			this.centerX = imageWidth / 2;
			this.centerY = imageHeight / 2;
		}

		#endregion	// Constructors

		#region Methods

		/// <summary>
		/// Creates the projection of the given type for an image; null for ProjectionType.None.
		/// </summary>
		public static Projection FromType(ProjectionType type, int imageWidth, int imageHeight, double f)
		{
			Projection projection = null;
			switch (type)
			{
				case ProjectionType.Cylindrical:
					projection = new CylindricalProjection(imageWidth, imageHeight, f);
					break;
				case ProjectionType.Spherical:
					projection = new SphericalProjection(imageWidth, imageHeight, f);
					break;
			}
			return projection;
		}

		public PointF TransformForward(float x, float y)
		{
			PointF p = TransformFwd(x - this.centerX, y - this.centerY);
			return new PointF(p.X + this.centerX, p.Y + this.centerY);
		}

		public PointF TransformInverse(float x, float y)
		{
			PointF p = TransformInv(x - this.centerX, y - this.centerY);
			return new PointF(p.X + this.centerX, p.Y + this.centerY);
		}

		/// <summary>
		/// Projects a point given relative to the image centre.
		/// </summary>
		protected abstract PointF TransformFwd(float x, float y);

		/// <summary>
		/// Undoes TransformFwd.
		/// </summary>
		protected abstract PointF TransformInv(float x, float y);

		#endregion	// Methods
	}
}
