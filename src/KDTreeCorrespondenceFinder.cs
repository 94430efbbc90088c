using System;
using System.Collections;

namespace SharpStitch
{
	/// <summary>
	/// Serial correspondence finder using KD trees.
	/// <example>
	/// How to use this class:
	/// 1) Create a new instance.
	/// 2) (Optional) Change settings.
	/// 3) Call GetPairs() method passing 2 ImageNodes with calculated keypoints/feature vectors as parameters.
	/// </example>
	/// </summary>
	public sealed class KDTreeCorrespondenceFinder : ICorrespondenceFinder
	{
		#region fields
		const int BBF_FRACTION = 100;	// ("forest" of 100 elements)
		private int bbfFraction = BBF_FRACTION;	// KD-Tree BBF ("forest" of N elements)
		#endregion
		
		#region properties
		/// <summary>
		/// KD-Tree BBF ratio.
		/// </summary>
		public int BBFFraction 
		{
			get {return bbfFraction;}
			// Clamped to [1, 10000].
			set {bbfFraction = Math.Min(Math.Max(value, 1), 10000);}
		}
		#endregion

		#region methods
		/// <summary>
		/// Returns a keypoint pair list from the keypoints and feature vectors of both specified nodes.
		/// </summary>
		/// <returns>
		/// Can be null or produce a <code>NullReferenceException</code> exception if a keypoint doesn't have
		/// a calculated feature vector.
		/// </returns>
		public KeypointPair[] GetPairs(ImageNode node1, ImageNode node2)
		{
			KDPointCollection c = new KDPointCollection();
			foreach (Keypoint p in node2.Keypoints)
				c.Add(p);

			// init 1st kd-tree
			int dim = -1;
			// The dimension comes from the first described keypoint of node1. Vectors in node2 are
			// assumed to have the same length.
			for (int i=0; i<node1.Keypoints.Length;i++)
				if (node1.Keypoints[i].FV != null)
				{
					dim = node1.Keypoints[i].FV.Length;
					break;
				}

			// Returns null when no keypoint of node1 has a feature vector.
			if (dim == -1) 
				return null;

			KDTree kd = new KDTree(c, dim);
			KDPointCollection kds;

			ArrayList pairsList = new ArrayList();
			// Integer division: 250 keypoints with a fraction of 100 gives 2, and fewer keypoints
			// than the fraction gives 0.
			int maxNodes = node1.Keypoints.Length/bbfFraction;

			// comparing 1st -> 2nd
			foreach (Keypoint p1 in node1.Keypoints)
				if (p1.FV != null)
				{
					// Every described point is paired with its single nearest neighbour, with no
					// distance or ratio check.
					kds = kd.NearestNeighbor(p1, 1, maxNodes);
					if (kds.Count > 0)
						pairsList.Add(new KeypointPair(p1, (Keypoint)(kds[0])));
				}

			return (KeypointPair[])pairsList.ToArray(typeof(KeypointPair));
		}
		#endregion
	}
}
