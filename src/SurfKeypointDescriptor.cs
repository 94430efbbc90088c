using System;
using System.Collections;

namespace SharpStitch
{
	/// <summary>
	/// SURF descriptors implementation.
	/// </summary>
	public sealed class SurfKeypointDescriptor : IKeypointDescriptor
	{
		#region fields
		private const int REGION_SIZE = 8;
		private const int SUBREGION_SIZE = 4;
		private const int BIN_COUNT = 4;
		private int regionSize = REGION_SIZE;
		#endregion
		
		#region properties
		/// <summary>
		/// Size of the entire region (not per subregion). Must be in [4, 20] and a multiple of 4.
		/// </summary>
		public int RegionSize
		{
			get {return this.regionSize;}
			set {this.regionSize = Math.Min(Math.Max(value, 4), 20);}
		}
		#endregion

		#region methods
		/// <summary>
		/// Describes/calculates feature vectors of the specified keypoints of the given image.
		/// </summary>
		/// <returns>The same list of keypoints as the ones passed but with calculated feature vectors ('FV' field).</returns>
		public Keypoint[] DescribeKeypoints(IImage image, Keypoint[] points)
		{
			ArrayList kpList = new ArrayList();

			// Margin of 16 pixels on every side. With a width of 100, X may range from 16 to 83
			// inclusive.
			int distToBorder = SUBREGION_SIZE*BIN_COUNT;
			int width = image.Width - distToBorder - 1;
			int height = image.Height - distToBorder - 1;

			// Points too close to the border are dropped, so the result may be shorter than the
			// input. Only the kept points get FV, which is assigned on the passed objects
			// themselves.
			foreach (Keypoint p in points)
				if (p.X >= distToBorder && p.Y >= distToBorder && p.X <= width && p.Y <= height)
				{
					p.FV = ComputeFV(image, p.X, p.Y);
					kpList.Add(p);
				}

			return (Keypoint[])kpList.ToArray(typeof(Keypoint));
		}

		/// <summary>
		/// Computes the four-vector (resultant vector) [ sum(dx) sum(|dx|) sum(dy) sum(|dy|) ] for each
		/// one of the quadrants.
		/// </summary>
		/// <param name="sx">Region start X.</param>
		/// <param name="sy">Region start Y.</param>
		/// <returns>Normalized feature vector.</returns>
		private double[] ComputeFV(IImage image, int sx, int sy)
		{
			// The window starts 4 pixels up and left, so 2x2 subregions of 4x4 pixels cover
			// sx-4..sx+3. The differences below also read one pixel further.
			int regionOffset = SUBREGION_SIZE;
			sx -= regionOffset;
			sy -= regionOffset;

			int subRegionCountPerSide = BIN_COUNT/2;

			// 2x2 subregions times 4 sums gives 16 entries.
			double[] desc = new double[subRegionCountPerSide*subRegionCountPerSide*4];

			int dx = 0;
			int dy = 0;
			int descIndex = 0;
			int j=0;

			for(int i=0, y=sy; i<subRegionCountPerSide; i++)
			{
				for(int k=0, x=sx;k<subRegionCountPerSide;k++)
				{
					dx = 0;
					dy = 0;

					for(j=0;j<SUBREGION_SIZE;j++)
					{
						for(int l=0;l<SUBREGION_SIZE;l++)
						{
							// Forward differences: each step reads the pixel to the right and the
							// pixel below.
							dx += image[x+l+1, y+j] - image[x+l, y+j];
							dy += image[x+l, y+j+1] - image[x+l, y+j];
						}
					}

					desc[descIndex++] = dx;
					desc[descIndex++] = Math.Abs(dx);
					desc[descIndex++] = dy;
					desc[descIndex++] = Math.Abs(dy);

					x += SUBREGION_SIZE;
				}
				y += SUBREGION_SIZE;
			}

			double len = 0;
			for (int i=0; i<desc.Length; i++)
				len += desc[i]*desc[i];
			len = Math.Sqrt(len);

			// A flat patch gives an all-zero vector, which is returned unnormalised so there is no
			// division by zero.
			if (len != 0f)
				for (int i=0; i<desc.Length; i++)
					desc[i] /= len;

			return desc;
		}
		#endregion
	}
}
