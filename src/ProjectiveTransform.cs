using System.Drawing;

namespace SharpStitch
{
	/// <summary>
	/// Specifies a projective transformation of points in the plane.
	/// </summary>
	public sealed class ProjectiveTransform : Transform
	{
		#region fields
		private const int N_FIT = 4;
		#endregion

		#region properties
		/// <summary>
		/// Always returns 4.
		/// </summary>
		public override int NFit
		{
			get {return N_FIT;}
		}
		#endregion
		
		#region methods/constructors
		// constructors
		public ProjectiveTransform() : base(9)
		{ // default identity matrix
			// Identity matrix, stored row-major.
			c[0] = 1; c[1] = 0; c[2] = 0;
			c[3] = 0; c[4] = 1; c[5] = 0;
			c[6] = 0; c[7] = 0; c[8] = 1;
		}

		/// <summary>
		/// Estimates transformation coefficients from the given keypoint pairs.
		/// </summary>
		/// <param name="pairs">Keypoint pair list (must be length of at least 4).</param>
		/// <returns>True if succeeded, otherwise false.</returns>
		public override bool Estimate(KeypointPair[] pairs)
		{
			this.Reset();
			if (pairs.Length<4)
				return false;

			int i = 0, j = 0;

			if (pairs.Length == 4)
			{
				// we need to solve [A][H] = [B] for [H]
				double[,] A = new double[8, 9];
				for (i=0; i<4; i++)
				{
					int j0 = i*2;
					A[j0, 0] = pairs[i].Point1.X;
					A[j0, 1] = pairs[i].Point1.Y;
					A[j0, 2] = 1;
					A[j0, 3] = 0.0f;
					A[j0, 4] = 0.0f;
					A[j0, 5] = 0.0f;
					A[j0, 6] = -pairs[i].Point2.X * pairs[i].Point1.X;
					A[j0, 7] = -pairs[i].Point2.X * pairs[i].Point1.Y;
					A[j0, 8] = pairs[i].Point2.X;
					j0++;
					A[j0, 0] = 0.0f;
					A[j0, 1] = 0.0f;
					A[j0, 2] = 0.0f;
					A[j0, 3] = pairs[i].Point1.X;
					A[j0, 4] = pairs[i].Point1.Y;
					A[j0, 5] = 1;
					A[j0, 6] = -pairs[i].Point2.Y * pairs[i].Point1.X;
					A[j0, 7] = -pairs[i].Point2.Y * pairs[i].Point1.Y;
					A[j0, 8] = pairs[i].Point2.Y;
				}

				GaussianElimination elimination = new GaussianElimination();
				double[] H = elimination.Solve(A);

				// A singular system leaves the zeroed coefficients and returns false.
				if (H == null)
					return false;

				// A fresh array is assigned, so an array obtained earlier from Coefficients keeps
				// its old values.
				c = new double[9];
				for (j=0;j<8;j++)
					c[j] = H[j];
				c[8] = 1;
				return true;
			}

			// With more than four pairs, the coefficients are fitted over all pairs iteratively,
			// starting from the identity.
			ProjectiveLevMar lm = new ProjectiveLevMar(pairs);

			c = new double[9];
			c[0] = 1; c[1] = 0; c[2] = 0;
			c[3] = 0; c[4] = 1; c[5] = 0;
			c[6] = 0; c[7] = 0; c[8] = 1;

			int info = 0;

			double[] par = new double[9];
			// par is indexed from 1; par[0] is not passed on. Eight parameters are fitted and c[8]
			// stays 1.
			for (j=1;j<9;j++)
				par[j] = c[j-1];

			// Returns true regardless of info.
			lm.levenbergmarquardtminimize(8, pairs.Length*2, ref par, 1e-3, 1e-3, 1e-3, 10, ref info);

			for (j=0;j<8;j++)
				c[j] = par[j+1];

			return true;
		}

		/// <summary>
		/// Transforms a point.
		/// </summary>
		public override PointF TransformPoint(float x, float y)
		{
			double den = c[6]*x + c[7]*y + c[8];
			// A zero denominator maps the point to (0,0).
			if (den == 0f) return PointF.Empty;
			double tmpx = (c[0]*x + c[1]*y + c[2])/den;
			double tmpy = (c[3]*x + c[4]*y + c[5])/den;
			return new PointF((float)tmpx, (float)tmpy);
		}

		/// <summary>
		/// Returns the inverse of this transformation.
		/// </summary>
		public override Transform Inverse()
		{
			double p1 = c[0], p2 = c[1], p3 = c[2], p4 = c[3], p5 = c[4];
			double p6 = c[5]; double p7 = c[6]; double p8 = c[7]; double p9 = c[8];

			// Adjugate of the matrix, not divided by the determinant. Scaling a projective matrix
			// does not change the mapping, but c[8] is generally not 1 afterwards.
			double i00 = p5*p9-p6*p8;
			double i10 = p8*p3-p2*p9;
			double i20 = p2*p6-p3*p5;
			double i01 = p6*p7-p4*p9;
			double i11 = p9*p1-p3*p7;
			double i21 = p3*p4-p1*p6;
			double i02 = p4*p8-p5*p7;
			double i12 = p7*p2-p1*p8;
			double i22 = p1*p5-p2*p4;

			return new ProjectiveTransform() {Coefficients = new double[] {i00, i10, i20, i01, i11, i21, i02, i12, i22}};
		}

		/// <summary>
		/// Returns the result of adding the passed transformation onto this one.
		/// Does NOT check if the multiplication is 1 or less.
		/// </summary>
		public override Transform Add(Transform transform)
		{
			double ia = transform.Coefficients[0], ib = transform.Coefficients[1], ic = transform.Coefficients[2];
			double id = transform.Coefficients[3], ie = transform.Coefficients[4], iff = transform.Coefficients[5];
			double ig = transform.Coefficients[6], ih = transform.Coefficients[7], ii = transform.Coefficients[8];

			double ca = c[0], cb = c[1], cc = c[2], cd = c[3], ce = c[4];
			double cf = c[5], cg = c[6], ch = c[7], ci = c[8];

			// The result is the passed matrix times this one, so this transform is applied first
			// and the passed one after it.
			double a = ia*ca + ib*cd + ic*cg;
			double b = ia*cb + ib*ce + ic*ch;
			double cvar = ia*cc + ib*cf + ic*ci;

			double d = id*ca + ie*cd + iff*cg;
			double e = id*cb + ie*ce + iff*ch;
			double f = id*cc + ie*cf + iff*ci;

			double g = ig*ca + ih*cd + ii*cg;
			double h = ig*cb + ih*ce + ii*ch;
			double i = ig*cc + ih*cf + ii*ci;

			return new ProjectiveTransform() {Coefficients = new double[] {a, b, cvar, d, e, f, g, h, i}};
		}
		#endregion
	}
}
