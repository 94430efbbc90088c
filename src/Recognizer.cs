/*
 * Base for recognizers that group linked images. Its helpers find the node with the most matched
 * pairs and collect every node reachable from a start node through NodeTransforms links, giving
 * each one a transform into the start node's frame.
 */
using System;
using System.Collections;

namespace SharpStitch
{
	public abstract class Recognizer
	{
		public abstract ImageNode[][] Recognize(ImageNode[] nodes, IEstimator estimator, TransformType transformType);

		/// <summary>
		/// Nodes without links count as 0; an empty list returns 0, and on ties the first index
		/// wins.
		/// </summary>
		protected int FindBestMatchingNodeIndex(ArrayList nodes)
		{
			int matches = 0;
			int max = int.MinValue;
			int index = 0;

			for (int i = 0; i < nodes.Count; i++)
			{
				ImageNode n = (ImageNode)nodes[i];
				matches = 0;

				if (n.NodeTransforms != null && n.NodeTransforms.Length > 0)
				{
					foreach (NodeTransform t in n.NodeTransforms)
					{
						matches += t.Pairs.Length;
					}
				}

				if (matches > max)
				{
					max = matches;
					index = i;
				}
			}

			return index;
		}
		
		protected ImageNode[] GetConnectedComponent(ImageNode startNode, ArrayList nodes, TransformType transformType)
		{
			ArrayList l = new ArrayList();
			GetConnectedComponent(startNode, null, null, l, nodes, transformType);
			return (ImageNode[])l.ToArray(typeof(ImageNode));
		}
		
		/// <summary>
		/// Depth-first walk that removes each visited node from nodes, so no node is visited twice;
		/// the start node gets a fresh transform of the requested type.
		/// </summary>
		private void GetConnectedComponent(ImageNode currentNode, ImageNode parentNode, Transform lastTransform, ArrayList component, ArrayList nodes, TransformType transformType)
		{
			if (component.Count == 0 || lastTransform == null)
			{
				currentNode.Transform = Transform.FromType(transformType);
			}
			else
			{
				// Combine transforms: the inverted link takes a point into the parent's frame, and
				// the parent's transform takes it on into the panorama.
				currentNode.Transform = lastTransform.Inverse().Add(parentNode.Transform);
			}

			component.Add(currentNode);
			if (nodes != null)
			{
				nodes.Remove(currentNode);
			}

			if (nodes.Count == 0 || currentNode.NodeTransforms == null || currentNode.NodeTransforms.Length == 0)
			{
				return;
			}

			foreach (NodeTransform n in currentNode.NodeTransforms)
			{
				if (nodes.Contains(n.Node))
				{
					GetConnectedComponent(n.Node, currentNode, n.Transform, component, nodes, transformType);
				}
			}
		}
	}
}
