using System;

namespace SharpStitch
{
	/// <summary>
	/// Levenberg-Marquardt fit of the eight free coefficients of a projective transform (the ninth
	/// is 1) to keypoint pairs. It minimises the squared x and y distances between each Point2 and
	/// its Point1 mapped by the transform.
	/// </summary>
	public sealed class ProjectiveLevMar
	{
		#region Fields

		// Values of info, telling why the minimisation stopped.
		private const int INFO_EPSF = 1;		// relative decrease of the sum of squares below epsf
		private const int INFO_EPSX = 2;		// step below epsx
		private const int INFO_EPSG = 4;		// gradient below epsg
		private const int INFO_MAXITS = 5;		// maxits iterations done
		private const double LAMBDA = 1e-3;		// starting damping
		private const double LAMBDA_FACTOR = 10;

		private KeypointPair[] pairs;

		#endregion	// Fields

		#region Constructors

		public ProjectiveLevMar(KeypointPair[] pairs)
		{
			this.pairs = pairs;
		}

		#endregion	// Constructors

		#region Methods

		/// <summary>
		/// Minimises from the start values in x[1..n] (x[0] is not used) and leaves the result
		/// there. m is the number of residuals, two per pair. Every iteration tries one step; a
		/// step that does not lower the sum of squares is dropped and the damping raised.
		/// </summary>
		public void levenbergmarquardtminimize(int n, int m, ref double[] x, double epsg, double epsf, double epsx, int maxits, ref int info)
		{
			double[] r = new double[m];
			double[,] jacobian = new double[m, n];
			double sum = Evaluate(x, r, jacobian);
			double lambda = LAMBDA;
			info = INFO_MAXITS;

			for (int its = 0; its < maxits; its++)
			{
				// Normal equations (J'J + lambda * diag(J'J)) step = -J'r, augmented for Solve.
				double[,] a = new double[n, n + 1];
				double gradient = 0;
				for (int i = 0; i < n; i++)
				{
					for (int k = 0; k < m; k++)
					{
						for (int l = 0; l < n; l++)
							a[i, l] += jacobian[k, i] * jacobian[k, l];
						a[i, n] -= jacobian[k, i] * r[k];
					}
					gradient = Math.Max(gradient, Math.Abs(a[i, n]));
				}
				if (gradient <= epsg)
				{
					info = INFO_EPSG;
					return;
				}
				for (int i = 0; i < n; i++)
					a[i, i] *= 1 + lambda;

				double[] step = new GaussianElimination().Solve(a);
				if (step == null)
				{
					lambda *= LAMBDA_FACTOR;
					continue;
				}

				double[] xNew = (double[])x.Clone();
				double stepLength = 0;
				for (int i = 0; i < n; i++)
				{
					xNew[i + 1] += step[i];
					stepLength += step[i] * step[i];
				}

				double[] rNew = new double[m];
				double[,] jacobianNew = new double[m, n];
				double sumNew = Evaluate(xNew, rNew, jacobianNew);
				if (sumNew < sum)
				{
					double decrease = (sum - sumNew) / sum;
					x = xNew;
					r = rNew;
					jacobian = jacobianNew;
					sum = sumNew;
					lambda /= LAMBDA_FACTOR;
					if (decrease <= epsf)
					{
						info = INFO_EPSF;
						return;
					}
				}
				else
				{
					lambda *= LAMBDA_FACTOR;
				}

				if (Math.Sqrt(stepLength) <= epsx)
				{
					info = INFO_EPSX;
					return;
				}
			}
		}

		/// <summary>
		/// Fills the residuals (x then y of each pair) and their derivatives by the coefficients,
		/// and returns the sum of squared residuals.
		/// </summary>
		private double Evaluate(double[] x, double[] r, double[,] jacobian)
		{
			double sum = 0;
			for (int i = 0; i < this.pairs.Length; i++)
			{
				double px = this.pairs[i].Point1.X;
				double py = this.pairs[i].Point1.Y;
				double den = x[7] * px + x[8] * py + 1;
				double u = (x[1] * px + x[2] * py + x[3]) / den;
				double v = (x[4] * px + x[5] * py + x[6]) / den;
				int k = 2 * i;

				r[k] = u - this.pairs[i].Point2.X;
				r[k + 1] = v - this.pairs[i].Point2.Y;
				sum += r[k] * r[k] + r[k + 1] * r[k + 1];

				jacobian[k, 0] = jacobian[k + 1, 3] = px / den;
				jacobian[k, 1] = jacobian[k + 1, 4] = py / den;
				jacobian[k, 2] = jacobian[k + 1, 5] = 1 / den;
				jacobian[k, 6] = -u * px / den;
				jacobian[k, 7] = -u * py / den;
				jacobian[k + 1, 6] = -v * px / den;
				jacobian[k + 1, 7] = -v * py / den;
			}
			return sum;
		}

		#endregion	// Methods
	}
}
