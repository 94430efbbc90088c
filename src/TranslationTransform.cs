using System.Drawing;

namespace SharpStitch
{
	/// <summary>
	/// Specifies a translation transformation of points in the plane.
	/// </summary>
	public sealed class TranslationTransform : Transform
	{
		#region fields
		private const int N_FIT = 1;
		#endregion

		#region properties
		/// <summary>
		/// Always returns 1.
		/// </summary>
		public override int NFit
		{
			get {return N_FIT;}
		}
		#endregion
		
		#region methods/constructors
		// constructors
		public TranslationTransform() : base(2) {}

		/// <summary>
		/// Estimates transformation coefficients from the given keypoint pairs using mean
		/// values in both dimensions.
		/// </summary>
		/// <param name="pairs">Keypoint pair list.</param>
		/// <returns>True if succeeded (array length is at least 1), otherwise false.</returns>
		public override bool Estimate(KeypointPair[] pairs)
		{
			// pairs must be non-null; on failure the coefficients are left at zero.
			this.Reset();
			if (pairs.Length<1)
				return false;

			int x=0, y=0;

			foreach (KeypointPair p in pairs)
			{
				// Offset from Point1 to Point2, summed in integer arithmetic.
				x += p.Point2.X - p.Point1.X;
				y += p.Point2.Y - p.Point1.Y;
			}

			// The mean offset: a sum of 7 over 2 pairs gives 3.5.
			c[0] = (double)x/pairs.Length; // COEFF_A = 0
			c[1] = (double)y/pairs.Length; // COEFF_B = 1

			return true;
		}

		/// <summary>
		/// Transforms a point with this transformation coefficients:
		/// <code>[x', y'] = [x+c0, y+c1].</code>
		/// </summary>
		public override PointF TransformPoint(float x, float y)
		{
			return new PointF((float)(x+c[0]), (float)(y+c[1]));
		}

		/// <summary>
		/// Returns the inverse of this transformation.
		/// </summary>
		public override Transform Inverse()
		{
			double ca = c[0], cb = c[1];
			// The inverse offset is the negated offset.
			double invOffsetX = -ca, invOffsetY = -cb;
			Transform trans = new TranslationTransform();
			trans.Coefficients = new double[] {invOffsetX, invOffsetY};
			return trans;
		}

		/// <summary>
		/// Returns the result of adding the passed transformation onto this one.
		/// </summary>
		public override Transform Add(Transform transform)
		{
			double ia = transform.Coefficients[0], ib = transform.Coefficients[1];
			double ca = c[0], cb = c[1];
			// Translations compose by adding offsets, so the order does not matter.
			double newOffsetX = ia + ca, newOffsetY = ib + cb;
			Transform trans = new TranslationTransform();
			trans.Coefficients = new double[] {newOffsetX, newOffsetY};
			return trans;
		}
		#endregion
	}
}
