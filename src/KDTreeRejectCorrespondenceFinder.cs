/*
 * Matches keypoints of the first node to those of the second. It builds a k-d tree over the second
 * node's keypoints and queries the two nearest neighbours of each first-node keypoint. A match is
 * kept only when the nearest neighbour is clearly closer than the runner-up. The threshold and the
 * search effort are set through clamped properties.
 */
using System;
using System.Collections;

namespace SharpStitch
{
	// Picked up from SIFT, not fully described in the paper.
	
	public sealed class KDTreeRejectCorrespondenceFinder : ICorrespondenceFinder
	{
		#region Fields

		private const double REJECTION_TRESHOLD = 0.5f;
		private const int BBF_FRACTION = 100;
		
		private double rejectionTreshold = REJECTION_TRESHOLD;
		private int bbfFraction = BBF_FRACTION;
		
		#endregion	// Fields

		#region Properties

		public double RejectionTreshold
		{
			get { return this.rejectionTreshold; }
			set
			{
				// Clamped to 0.1–0.9; the ratio is taken on squared distances, so 0.5 accepts a
				// plain-distance ratio below about 0.71.
				this.rejectionTreshold = Math.Min(Math.Max(value, 0.1), 0.9);
			}
		}

		public int BBFFraction
		{
			get { return this.bbfFraction; }
			set
			{
				this.bbfFraction = Math.Min(Math.Max(value, 1), 10000);
			}
		}

		#endregion	// Properties

		#region Methods
		
		public KeypointPair[] GetPairs(ImageNode node1, ImageNode node2)
		{
			KDPointCollection points = new KDPointCollection();
			foreach (Keypoint keypoint in node2.Keypoints)
				points.Add(keypoint);

			// The descriptor length comes from the first keypoint of node1 that has a descriptor;
			// if none has one, no pairs can be formed and null is returned.
			int dimensions = -1;
			for (int i = 0; i < node1.Keypoints.Length; i++)
				if (node1.Keypoints[i].FV != null)
				{
					dimensions = node1.Keypoints[i].FV.Length;
					break;
				}

			if (dimensions == -1)
				return null;

			KDTree tree = new KDTree(points, dimensions);
			ArrayList list = new ArrayList();

			// Limits the best-bin-first search, e.g. 500 keypoints with fraction 100 allow 5
			// nodes.
			int bbfMaxNodes = node1.Keypoints.Length / this.bbfFraction;

			foreach (Keypoint keypoint in node1.Keypoints)
			{
				if (keypoint.FV == null)
					continue;

				KDPointCollection result = tree.NearestNeighbor(keypoint, 2, bbfMaxNodes);
				// Without a second neighbour there is no ratio either.
				if (result.Count < 2)
					continue;

				double distance1 = tree.GetSquaredDistance(keypoint, result[0]);
				double distance2 = tree.GetSquaredDistance(keypoint, result[1]);

				// A zero second distance would make the ratio divide by zero, so such keypoints
				// are skipped.
				if (distance2 == 0)
					continue;

				double quotient = distance1 / distance2;

				if (quotient < this.rejectionTreshold)
					list.Add(new KeypointPair(keypoint, (Keypoint)result[0]));
			}

			return (KeypointPair[])list.ToArray(typeof(KeypointPair));
		}

		#endregion	// Methods
	}
}
