using System;
using System.Collections;
using System.Drawing;

namespace SharpStitch
{
	/// <summary>
	/// RANSAC estimator: fits the transform to random minimal samples of the pairs, keeps the
	/// largest set of pairs that a sample's fit agrees with, and estimates the transform once more
	/// from that set. It draws samples until, with CONFIDENCE, one of them held nFit pairs of that
	/// set, but no more than MAX_ROUNDS.
	/// </summary>
	public sealed class RansacEstimator : IEstimator
	{
		#region Fields

		private const int MAX_ROUNDS				= 50000;
		private const double CONFIDENCE				= 0.99;	// that one sample held nFit inliers of the best set
		private const double DISTANCE_TRESHOLD		= 3.0;	// pixels between mapped Point1 and Point2
		private const int SEED						= 0;

		private Random random = new Random(SEED);

		#endregion	// Fields

		#region Methods

		/// <summary>
		/// Pairs without a Point2 are not used. Returns false when fewer than NFit pairs agree.
		/// </summary>
		public bool EstimateTransform(KeypointPair[] inputPairs, ref KeypointPair[] outputPairs, Transform transform, ref double error)
		{
			if (inputPairs == null)
				return false;

			ArrayList usable = new ArrayList();
			foreach (KeypointPair pair in inputPairs)
				if (pair.Point2 != null)
					usable.Add(pair);

			KeypointPair[] pairs = (KeypointPair[])usable.ToArray(typeof(KeypointPair));
			int nFit = transform.NFit;
			if (pairs.Length < nFit)
				return false;

			ArrayList best = new ArrayList();
			KeypointPair[] sample = new KeypointPair[nFit];
			// With w the share of the pairs that the best set holds, (1 - w^nFit)^round is the chance
			// that no sample so far held nFit of them: the loop ends after
			// log(1 - CONFIDENCE) / log(1 - w^nFit) rounds.
			for (int round = 0; round < MAX_ROUNDS && Math.Pow(1 - Math.Pow((double)best.Count / pairs.Length, nFit), round) > 1 - CONFIDENCE; round++)
			{
				// Partial shuffle: the first nFit places get distinct pairs.
				for (int i = 0; i < nFit; i++)
				{
					int j = this.random.Next(i, pairs.Length);
					KeypointPair swap = pairs[i];
					pairs[i] = pairs[j];
					pairs[j] = swap;
					sample[i] = pairs[i];
				}

				if (!transform.Estimate(sample))
					continue;

				ArrayList inliers = new ArrayList();
				foreach (KeypointPair pair in pairs)
					if (GetDistanceSq(pair, transform) <= DISTANCE_TRESHOLD * DISTANCE_TRESHOLD)
						inliers.Add(pair);

				if (inliers.Count > best.Count)
					best = inliers;
			}

			outputPairs = (KeypointPair[])best.ToArray(typeof(KeypointPair));
			transform.Estimate(outputPairs);
			error = 0;
			foreach (KeypointPair pair in outputPairs)
				error += GetDistanceSq(pair, transform);

			return outputPairs.Length >= nFit;
		}

		/// <summary>
		/// Squared distance between Point2 and Point1 mapped by the transform.
		/// </summary>
		private double GetDistanceSq(KeypointPair pair, Transform transform)
		{
			PointF p = transform.TransformPoint(pair.Point1.X, pair.Point1.Y);
			double dx = p.X - pair.Point2.X;
			double dy = p.Y - pair.Point2.Y;
			return dx * dx + dy * dy;
		}

		#endregion	// Methods
	}
}
