namespace SharpStitch
{
	/// <summary>
	/// Gaussian elimination of linear equations <code>A * x = b</code>.
	/// </summary>
	public sealed class GaussianElimination
	{
		#region methods
		/// <summary>
		/// Calculates <code>x</code> vector from <code>A</code> and <code>b</code>.
		/// </summary>
		/// <param name="mat">Coefficient matrix.</param>
		/// <returns><code>x</code> vector or null if "no solution found".</returns>
		public double[] Solve(double[,] mat)
		{
			// triangular matrix
			int n = mat.GetLength(0);
			// mat is an augmented n x (n+1) matrix and is modified in place; column n holds b.
			int i=0, j=0, k=0;
			double swap, factor;
			double[] x;
			for (k=0; k<n-1; k++)
			{
				// Rows are swapped only when the pivot is exactly zero.
				if (mat[k,k] == 0.0f)
				{
					i = k+1;
					for(; i<n; i++)
						if (mat[i,k] != 0.0f)
						{ // swap lines
							// j runs to n inclusive so the right-hand column moves with the row.
							for (j=0; j<=n; j++)
							{
								swap = mat[k,j];
								mat[k,j] = mat[i,j];
								mat[i,j] = swap;
							}
							break;
						}
					// i reaches n only when no row below has a nonzero entry in this column.
					if (i == n) return null; // no solution
				}
				for (j=k+1;j<n;j++)
				{ // "erase" column
					factor = mat[j,k]/mat[k,k];
					for (i=0;i<=n;i++)
						mat[j,i] -= mat[k,i]*factor;
				}
			}

			// The last pivot is not looked at above; zero there leaves no unique solution either.
			if (mat[n-1,n-1] == 0.0f) return null;

			x = new double[n];

			for(i=n-1; i>=0; i--)
			{ // solve
				x[i] = 0.0f;
				for (j=i+1; j<n; j++)
					x[i] -= mat[i,j]*x[j];
				x[i] += mat[i,n];
				x[i] /= mat[i,i];
			}
			return x;
		}
		#endregion
	}
}
