/*
 * Links images as a simple chain. Each node is matched only to the next one, and an estimator fits
 * a transform from the matched pairs. On success the first node of the two gets a single link to
 * its successor. The linked nodes are then gathered starting from the first node into one group,
 * so the result always holds exactly one component.
 */
using System;
using System.Collections;
using System.IO;

namespace SharpStitch
{
	public sealed class SimpleRecognizer : Recognizer
	{
		#region Fields

		private ICorrespondenceFinder correspondenceFinder;

		#endregion  // Fields

		#region Constructors

		public SimpleRecognizer(ICorrespondenceFinder correspondenceFinder)
		{
			this.correspondenceFinder = correspondenceFinder;
		}

		#endregion  // Constructors

		#region Methods

		public override ImageNode[][] Recognize(ImageNode[] nodes, IEstimator estimator, TransformType transformType)
		{
			// Runs n-1 times, e.g. four nodes yield the pairs (0,1), (1,2) and (2,3).
			for (int i = 0; i < nodes.Length - 1; i++)
			{
				ImageNode node1 = nodes[i];
				ImageNode node2 = nodes[i + 1];
				
				Console.Write("  {0} <-> {1}... ", Path.GetFileName(node1.Path), Path.GetFileName(node2.Path));

				KeypointPair[] pairs = correspondenceFinder.GetPairs(node1, node2);

				KeypointPair[] filteredPairs = null;

				Transform transform = Transform.FromType(transformType);
				double error = 0;

				if (estimator.EstimateTransform(pairs, ref filteredPairs, transform, ref error))
				{
					Console.WriteLine("{0} pairs filtered.", filteredPairs.Length);

					NodeTransform nodeTransform = new NodeTransform(node2, filteredPairs, transform);
					// Replaces any earlier links of node1 with this single one.
					node1.NodeTransforms = new NodeTransform[] { nodeTransform };
				}
				else
				{
					Console.WriteLine("no correspondence.");
				}
			}

			ArrayList list = new ArrayList(nodes);
			ImageNode[] connected = GetConnectedComponent(nodes[0], list, transformType);

			return new ImageNode[][] { connected };
		}

		#endregion  // Methods
	}
}
