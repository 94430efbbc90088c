using System;
using System.Collections;

namespace SharpStitch
{
	/// <summary>
	/// Serial brute force search correspondence finder implementation.
	/// <example>
	/// How to use this class:
	/// 1) Create a new instance.
	/// 2) Call GetPairs() method passing 2 ImageNodes with calculated keypoints/feature vectors.
	/// </example>
	/// </summary>
	public sealed class LinearCorrespondenceFinder : ICorrespondenceFinder
	{
		#region methods
		/// <summary>
		/// Returns the best matching keypoint pairs from the keypoints and feature vectors of both specified nodes.
		/// </summary>
		public KeypointPair[] GetPairs(ImageNode node1, ImageNode node2)
		{
			ArrayList pairsList = new ArrayList();

			double bestDist = double.MaxValue;
			Keypoint best = null;
			double dist = 0;
			double tmp;
			foreach (Keypoint p1 in node1.Keypoints)
			{
				bestDist = Double.MaxValue;
				best = null;

				foreach (Keypoint p2 in node2.Keypoints)
				{
					dist = 0;

					// Euclidean distance
					for (int i=0; i<p2.FV.Length; i++)
					{
						tmp = p1.FV[i] - p2.FV[i];
						dist += tmp*tmp;
					}
					dist = Math.Sqrt(dist);

					// Strict comparison: on ties, the first keypoint found is kept.
					if (dist < bestDist)
					{
						bestDist = dist;
						best = p2;
					}
				}

				// best stays null only when node2 has no keypoints. The search costs one distance
				// per keypoint combination.
				if (best != null)
					pairsList.Add(new KeypointPair(p1, best));
			}

			return (KeypointPair[])pairsList.ToArray(typeof(KeypointPair));
		}
		#endregion
	}
}
