using System;
using System.Collections;

namespace SharpStitch
{
	/// <summary>
	/// Harris corner detection implementation.
	/// </summary>
	public sealed class HarrisKeypointDetector : IKeypointDetector
	{
		#region fields
		private const float K = 0.2f;						// Harris corner detection constant "k" (must be in [0.04, 0.4])
		private const float TRESHOLD = 1.0e6f;				// corner value treshold (must be in [10^5, 10^7])
		private float k = K;
		private float treshold = TRESHOLD;
		#endregion

		#region methods/constructors
		// properties
		/// <summary>
		/// Gets or sets the Harris corner detection constant "k" (must be in [0.04, 0.4]).
		/// </summary>
		public float KValue
		{
			get {return k;}
			// Out-of-range values are clamped rather than rejected; for example, 0.5 becomes 0.4.
			set {this.k = Math.Min(Math.Max(value, 0.04f), 0.4f);}
		}
		/// <summary>
		/// Gets or sets the corner value treshold (must be in [10^5, 10^7]).
		/// </summary>
		public float Treshold
		{
			get {return this.treshold;}
			set {this.treshold = Math.Min(Math.Max(value, 1.0e5f), 1.0e7f);}
		}

		/// <summary>
		/// Finds the keypoints in the specified image.
		/// </summary>
		public Keypoint[] GetPoints(IImage input)
		{
			ArrayList pointsList = new ArrayList();

			Convolution conv = new Convolution();

			// Horizontal gradient kernel: kernels are indexed [column, row], so this is the right
			// column minus the left one.
			int[,] kernelGradientX = new int[,] {{-1, -1, -1}, {0, 0, 0}, {1, 1, 1}};
			int[,] kernelGradientY = new int[,] {{-1, 0, 1}, {-1, 0, 1}, {-1, 0, 1}};

			// Box kernel of ones. The divisor 9 passed below turns it into a 3x3 average.
			int[,] kernelBox = new int[,] {{1, 1, 1}, {1, 1, 1}, {1, 1, 1}};

			int[,] gradientXY = new int[input.Width, input.Height];

			int[,] gradientX = conv.ConvolveArray(input, kernelGradientX, 255);
			int[,] gradientY = conv.ConvolveArray(input, kernelGradientY, 255);

			for (int y=0; y<input.Height; y++)
				for (int x=0; x<input.Width; x++)
				{
					// The cross product must be taken first, because the next two lines overwrite
					// gradientX and gradientY with their squares.
					gradientXY[x,y] = gradientX[x,y]*gradientY[x,y];
					gradientX[x,y] = gradientX[x,y]*gradientX[x,y];
					gradientY[x,y] = gradientY[x,y]*gradientY[x,y];
				}
			// The products are smoothed after multiplying. Smoothing the gradients first and then
			// squaring would give a different structure matrix.
			gradientX = conv.ConvolveArray(gradientX, kernelBox, 9);
			gradientY = conv.ConvolveArray(gradientY, kernelBox, 9);
			gradientXY = conv.ConvolveArray(gradientXY, kernelBox, 9);

			float[,] harris = new float[input.Width, input.Height];

			float response = 0;
			long mgdx, mgdy, mgs;
			mgdx = mgdy = mgs = 0;	// M = | mGdx, mGs; mGs, mGdy |

			// Border pixels are skipped and stay zero, so the 8-neighbour test below never reads
			// outside the array.
			for(int y=1;y<input.Height-1;y++)
				for(int x=1;x<input.Width-1;x++)
				{
					mgdx = gradientX[x,y];
					mgdy = gradientY[x,y];
					mgs = gradientXY[x,y];
					// Corner response det(M) - k*trace(M)^2, built from the smoothed products.
					response = mgdx*mgdy-mgs*mgs-k*((mgdx+mgdy)*(mgdx+mgdy));

					if (response>treshold)
						harris[x,y] = response;
					else
						harris[x,y] = 0;
				}

			// non-maximal supression and keypoint detection
			for(int y=1;y<input.Height-1;y++)
				for(int x=1;x<input.Width-1;x++)
				{
					// The comparisons are strict. Equal neighbouring maxima both fail, and a
					// zeroed pixel can never pass, so sub-threshold pixels never become keypoints.
					if (
						(harris[x,y]>harris[x-1,y-1]) && (harris[x,y]>harris[x,y-1]) &&
						(harris[x,y]>harris[x+1,y-1]) && (harris[x,y]>harris[x-1,y]) &&
						(harris[x,y]>harris[x+1,y]) && (harris[x,y]>harris[x-1,y+1]) &&
						(harris[x,y]>harris[x,y+1]) && (harris[x,y]>harris[x+1,y+1])
						)
					{
						pointsList.Add(new Keypoint(x, y));
					}
				}
			return (Keypoint[])pointsList.ToArray(typeof(Keypoint));
		}
		#endregion
	}
}
