/*
 * Groups images into panoramas from their keypoints. All keypoints go into one k-d tree, each
 * keypoint gets its K nearest neighbours from any image, and each image takes the M images its
 * keypoints hit most as candidates. The estimator fits a transform to each candidate's pairs, and
 * a link is kept only when enough pairs survive. Linked nodes are then split into connected
 * components, and each component becomes one returned group. Three PNG files with keypoint lines
 * are written along the way.
 */
using System;
using System.Drawing;
using System.Collections;
using System.IO;

namespace SharpStitch
{
	public sealed class PanoramaRecognizer : Recognizer
	{
		/// <summary>
		/// Neighbours kept per keypoint; the tree is asked for K + 1 because the query point finds
		/// itself.
		/// </summary>
		private const int K								= 4;
		/// <summary>
		/// Divisor that sets the search budget of the approximate nearest-neighbour search.
		/// </summary>
		private const int BBF_FRACTION					= 100;
		/// <summary>
		/// Number of candidate images checked for each image.
		/// </summary>
		private const int M								= 6;
		// Auto-Panorama Probabilistic Parameters
		private const double ALPHA						= 8.0;
		private const double BETA						= 0.3;
		private const double REJECTION_TRESHOLD			= 0.2;
	
		/// <summary>
		/// Returns only groups of two or more images; images with no accepted link, or that end up
		/// alone, are left out. GetConnectedComponent sets Transform on every returned node, and
		/// NodeTransforms is set on each node that has an accepted link.
		/// </summary>
		public override ImageNode[][] Recognize(ImageNode[] nodes, IEstimator estimator, TransformType transformType)
		{
			// Demo: save the image with initial keypoints drawn
			DemoSaveNodes(nodes, "correspondences_before");

			ArrayList subList = new ArrayList();

			// Create KDTree
			KDPointCollection coll = new KDPointCollection();
			foreach (ImageNode n in nodes)
			{
				foreach (Keypoint k in n.Keypoints)
				{
					coll.Add(k);
				}
			}

			// The tree dimension comes from the first keypoint, so every feature vector must have
			// that length.
			KDTree tree = new KDTree(coll, ((Keypoint)coll[0]).FV.Length);

			// Calculate K-Nearest Neighbors
			Console.Write("  Matching features ({0} total) ", coll.Count);
			// The search budget grows with the keypoint count but never falls below 100: 50000
			// keypoints allow 500 nodes, 5000 allow 100.
			int maxNodesToBeChecked = Math.Max(coll.Count / BBF_FRACTION, BBF_FRACTION);
			for (int k = 0; k < coll.Count; k++)
			{
				if (k % 1000 == 0)
				{
					Console.Write('.');
				}
				Keypoint kp = (Keypoint)coll[k];
				KDPointCollection s = tree.NearestNeighbor(kp, K + 1, maxNodesToBeChecked);
				s.RemoveAt(0); // First value is always self
				kp.Keypoints = s;
			}
			
			// Demo: save the image with matching keypoints drawn
			DemoSaveNodes(nodes, "correspondences_all");

			Console.WriteLine();
			
			// Discard ambiguous matches
			for (int imgindex = 0; imgindex < nodes.Length; imgindex++)
			{
				ImageNode imgnode = nodes[imgindex];

				// Count possible matches
				MatchingNode[] possibleMatches = new MatchingNode[nodes.Length];
				for (int i = 0; i < possibleMatches.Length; i++)
				{
					possibleMatches[i] = new MatchingNode(i);
				}

				foreach (Keypoint k in imgnode.Keypoints)
				{
					if (k.Keypoints != null && k.Keypoints.Count > 0)
					{
						foreach (Keypoint kp in k.Keypoints)
						{
							// Neighbours in the same image are not counted, and below they give
							// no pairs, so the image is never its own match.
							if (kp.ImageIndex != imgindex)
								possibleMatches[kp.ImageIndex].Matches++;
						}
					}
				}

				// Sorted by match count, highest first, with ties in no set order; the image
				// itself stays in the array with zero matches.
				Array.Sort(possibleMatches);

				ArrayList l = new ArrayList();
				// For each possible match
				for (int m = 0; m < Math.Min(M, possibleMatches.Length); m++)
				{
					MatchingNode possibleMatch	= possibleMatches[m];
					ArrayList pairs				= new ArrayList();

					// Copy pairs
					foreach (Keypoint kp in imgnode.Keypoints)
					{
						if (kp.Keypoints != null && kp.Keypoints.Count > 0)
						{
							foreach (Keypoint kpp in kp.Keypoints)
							{
								// Pairs come only from neighbours in the candidate image, so one
								// keypoint adds at most K pairs.
								if (kpp.ImageIndex == possibleMatch.ImageIndex && kpp.ImageIndex != imgindex)
								{
									pairs.Add(new KeypointPair(kp, kpp));
								}
							}
						}
					}
					KeypointPair[] pairsArray	= (KeypointPair[])pairs.ToArray(typeof(KeypointPair));
					KeypointPair[] filteredPairsArray	= null;
					Transform tr						= Transform.FromType(transformType);
					double sum							= 0;

					// The test below keeps a link only with more than 8 + 0.3 * pairs inliers:
					// with 40 pairs, 21 inliers pass and 20 are rejected.
					Console.Write("  {0} <-> {1}... ", Path.GetFileName(imgnode.Path),
						Path.GetFileName(nodes[possibleMatch.ImageIndex].Path));
					
					// Estimate transform with RANSAC
					if (estimator.EstimateTransform(pairsArray, ref filteredPairsArray, tr, ref sum) &&
						filteredPairsArray.Length > (ALPHA + BETA * pairsArray.Length))
					{
						Console.WriteLine("{0} pairs filtered.", filteredPairsArray.Length);
						// The link stores the target node, its inlier pairs and the fitted
						// transform, which GetConnectedComponent later inverts.
						l.Add(new NodeTransform(nodes[possibleMatch.ImageIndex], filteredPairsArray, tr));
					}
					else
					{
						Console.WriteLine("rejected.");
					}
				}

				if (l.Count > 0)
				{
					imgnode.NodeTransforms	= (NodeTransform[])l.ToArray(typeof(NodeTransform));
					subList.Add(imgnode);
				}
			}

			DemoSaveNodes(nodes, "correspondences_matched");

			// Find connected subgraphs
			ArrayList components = new ArrayList();
			// Each pass removes at least its start node from subList, so the loop ends; one-node
			// components are dropped. A linked image with no accepted links of its own is never in
			// subList and so never joins a component.
			while (subList.Count > 0)
			{
				// Find the node with the most matches as a starting point.
				int matches			= 0;
				int max				= int.MinValue;
				int index			= 0;
				for (int i = 0; i < subList.Count; i++)
				{
					ImageNode n = (ImageNode)subList[i];
					matches = 0;
					foreach (NodeTransform t in n.NodeTransforms)
					{
						matches += t.Pairs.Length;
					}

					if (matches > max)
					{
						max		= matches;
						index	= i;
					}
				}

				ImageNode[] component = GetConnectedComponent((ImageNode)subList[index], subList, transformType);
				if (component != null && component.Length > 1)
				{
					components.Add(component);
				}
			}

			// Convert to array
			ImageNode[][] ret = new ImageNode[components.Count][];
			for (int i = 0; i < ret.Length; i++)
			{
				ret[i] = (ImageNode[])components[i];
			}
			return ret;
		}

		/// <summary>
		/// Draws each image into a square grid of cells sized like the first image, then lines
		/// between matched keypoints, and saves name.png in the working directory. Images without
		/// links show the neighbours of up to 10 random keypoints; linked images show their inlier
		/// pairs plus a thick blue line between cell centres.
		/// </summary>
		private void DemoSaveNodes(ImageNode[] nodes, string name)
		{
			int size				= (int)Math.Ceiling(Math.Sqrt(nodes.Length));
			int imageWidth			= nodes[0].ImageWidth;
			int imageHeight			= nodes[0].ImageHeight;
			int x					= 0;
			int y					= 0;

			Bitmap bitmap			= new Bitmap(size * imageWidth, size * imageHeight);
			Graphics graphics		= System.Drawing.Graphics.FromImage(bitmap);
			graphics.Clear(Color.White);

			for (int i = 0; i < nodes.Length; i++)
			{
				DemoGetPosition(size, imageWidth, imageHeight, i, out x, out y);
				Image source = Image.FromFile(nodes[i].Path);
				graphics.DrawImage(source,
					new Rectangle(x, y, imageWidth, imageHeight),
					new Rectangle(0, 0, source.Width, source.Height),
					GraphicsUnit.Pixel);
				source.Dispose();
			}

			int tx			= 0;
			int ty			= 0;
			Random rand		= new Random();
			Pen[] pens		= new Pen[nodes.Length];
			for (int i = 0; i < pens.Length; i++)
			{
				// Pen colour runs from red at index 0 to green at the last index: with 3 images c
				// is 0, 127 and 255.
				int c = pens.Length > 1 ? i * 255 / (pens.Length - 1) : 0;
				pens[i] = new Pen(Color.FromArgb(255 - c, c, 0));
			}
			Pen penMatch	= new Pen(Brushes.Blue, 32);
			for (int i = 0; i < nodes.Length; i++)
			{
				ImageNode n = nodes[i];
				DemoGetPosition(size, imageWidth, imageHeight, i, out x, out y);

				if (n.NodeTransforms == null)
				{
					for (int s = 0; s < 10 && nodes[i].Keypoints.Length > 0; s++)
					{
						Keypoint k = nodes[i].Keypoints[rand.Next(nodes[i].Keypoints.Length)];
						if (k.Keypoints != null)
						{
							foreach (Keypoint k2 in k.Keypoints)
							{
								DemoGetPosition(size, imageWidth, imageHeight, k2.ImageIndex, out tx, out ty);
								graphics.DrawLine(pens[k2.ImageIndex], x + k.X, y + k.Y, tx + k2.X, ty + k2.Y);
							}
						}
					}
				}
				else
				{
					foreach (NodeTransform t in n.NodeTransforms)
					{
						// The target cell is taken from the first pair's second point, so each
						// link needs at least one pair.
						int imgTarget = t.Pairs[0].Point2.ImageIndex;
						DemoGetPosition(size, imageWidth, imageHeight, imgTarget, out tx, out ty);
						foreach (KeypointPair k in t.Pairs)
						{
							graphics.DrawLine(pens[k.Point2.ImageIndex], x + k.Point1.X, y + k.Point1.Y,
								tx + k.Point2.X, ty + k.Point2.Y);
						}

						graphics.DrawLine(penMatch, x + imageWidth / 2, y + imageHeight / 2,
							tx + imageWidth / 2, ty + imageHeight / 2);
					}
				}
			}
			graphics.Dispose();
			bitmap.Save(name + ".png", System.Drawing.Imaging.ImageFormat.Png);
			bitmap.Dispose();
			foreach (Pen pen in pens)
				pen.Dispose();
			penMatch.Dispose();
		}

		/// <summary>
		/// Row-major cell origin: with size 3, index 4 lands in column 1, row 1.
		/// </summary>
		private void DemoGetPosition(int size, int imageWidth, int imageHeight, int index, out int x, out int y)
		{
			x = (index % size) * imageWidth;
			y = (index / size) * imageHeight;
		}
	}
}
