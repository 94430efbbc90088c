/*
 * Tests each exchangeable part on its own. The SURF and Harris detectors run on drawn images. The
 * linear, kd-tree, rejecting and NCC finders run on small hand-made feature vectors or image
 * windows. KDTree search is checked against a full scan, the four blenders on small canvases, and
 * the three interpolators on a six-pixel ramp. Node builds nodes whose keypoints carry given
 * feature vectors, so the expected pairs follow from plain distances.
 */
using System;
using System.IO;
using SharpStitch;
using Xunit;

namespace SharpStitch.Tests
{
	/// <summary>
	/// The rule of each detector, finder, blender and interpolator on its own.
	/// </summary>
	public class PartsTests
	{
		/// <summary>
		/// Keypoint i sits at (i, 0) with features[i] as its descriptor; a null entry gives a
		/// keypoint without a descriptor.
		/// </summary>
		private static ImageNode Node(string path, params double[][] features)
		{
			ImageNode node = new ImageNode(path);
			node.Keypoints = new Keypoint[features.Length];
			for (int i = 0; i < features.Length; i++)
			{
				node.Keypoints[i] = new Keypoint(i, 0);
				node.Keypoints[i].FV = features[i];
			}
			return node;
		}

		[Fact]
		public void SurfKeypointsAreMaximaOfTheirWindows()
		{
			SurfKeypointDetector detector = new SurfKeypointDetector();
			// The default radius, and the widest, which reaches past the border.
			foreach (int radius in new int[] { 4, 10 })
			{
				detector.NonmaxRadius = radius;
				Keypoint[] points = detector.GetPoints(Pictures.Draw(300, 240, 1));

				Assert.NotEmpty(points);
				// No two keypoints may lie within NonmaxRadius of each other, measured as the
				// larger of the x and y distances.
				foreach (Keypoint a in points)
					foreach (Keypoint b in points)
						Assert.True(a == b || Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y)) > detector.NonmaxRadius);
			}
		}

		[Fact]
		public void HarrisKeypointsAreTheCornersOfABrightSquare()
		{
			// 65280 is 255 * 256. The square covers x and y 20 to 39 on a black field.
			IImage square = new IImage(60, 60, 3);
			for (int c = 0; c < 3; c++)
				for (int y = 20; y < 40; y++)
					for (int x = 20; x < 40; x++)
						square[c, x, y] = 65280;

			Keypoint[] points = new HarrisKeypointDetector().GetPoints(square);

			Assert.Equal(4, points.Length);
			foreach (Keypoint point in points)
			{
				// Each point must lie within 2 pixels of x 20 or 39 and of y 20 or 39, which is a
				// corner of the square.
				Assert.InRange(Math.Min(Math.Abs(point.X - 20), Math.Abs(point.X - 39)), 0, 2);
				Assert.InRange(Math.Min(Math.Abs(point.Y - 20), Math.Abs(point.Y - 39)), 0, 2);
			}
		}

		[Fact]
		public void LinearFinderPairsNearestFeatures()
		{
			ImageNode node1 = Node("a.png", new double[] { 0, 0 }, new double[] { 1, 1 });
			ImageNode node2 = Node("b.png", new double[] { 0.9, 1 }, new double[] { 5, 5 }, new double[] { 0.1, 0 });

			KeypointPair[] pairs = new LinearCorrespondenceFinder().GetPairs(node1, node2);

			// Squared distances: (0, 0) to (0.1, 0) is 0.01, and (1, 1) to (0.9, 1) is 0.01; (5,
			// 5) is no point's nearest. The pairs follow node1's keypoint order.
			Assert.Equal(2, pairs.Length);
			Assert.Same(node2.Keypoints[2], pairs[0].Point2);
			Assert.Same(node2.Keypoints[0], pairs[1].Point2);
		}

		[Fact]
		public void KDTreeFinderPairsEachDescribedKeypointWithItsNearest()
		{
			ImageNode node1 = Node("a.png", new double[] { 4, 4 }, null, new double[] { 0, 1 });
			ImageNode node2 = Node("b.png", new double[] { 0, 1.2 }, new double[] { 4.1, 3.9 }, new double[] { 9, 0 });

			KeypointPair[] pairs = new KDTreeCorrespondenceFinder().GetPairs(node1, node2);

			// The keypoint without features gets no pair. Squared, (4, 4) to (4.1, 3.9) is 0.02
			// and (0, 1) to (0, 1.2) is 0.04.
			Assert.Equal(2, pairs.Length);
			Assert.Same(node2.Keypoints[1], pairs[0].Point2);
			Assert.Same(node2.Keypoints[0], pairs[1].Point2);
			// A first node whose only keypoint has no features gives null, while an empty second
			// node gives an empty array.
			Assert.Null(new KDTreeCorrespondenceFinder().GetPairs(Node("c.png", (double[])null), node2));
			Assert.Empty(new KDTreeCorrespondenceFinder().GetPairs(node1, Node("d.png")));
		}

		/// <summary>
		/// Each point gets eight features, each in [0, 10).
		/// </summary>
		private static Keypoint RandomPoint(Random random)
		{
			Keypoint point = new Keypoint(0, 0);
			point.FV = new double[8];
			for (int d = 0; d < 8; d++)
				point.FV[d] = 10 * random.NextDouble();
			return point;
		}

		[Fact]
		public void KDTreeWithEnoughStepsFindsTheNearestPoint()
		{
			Random random = new Random(4);
			KDPointCollection collection = new KDPointCollection();
			for (int i = 0; i < 200; i++)
				collection.Add(RandomPoint(random));
			KDTree tree = new KDTree(collection, 8);
			// A tree over no points gives an empty result.
			Assert.Empty(new KDTree(new KDPointCollection(), 8).NearestNeighbor(collection[0], 1, 1000));

			for (int i = 0; i < 50; i++)
			{
				Keypoint target = RandomPoint(random);
				KDPoint nearest = null;
				// The nearest point comes from a full scan using the tree's own distance, so for
				// each of 50 random targets among 200 points the tree search must return that same
				// point.
				foreach (Keypoint point in collection)
					if (nearest == null || tree.GetSquaredDistance(target, point) < tree.GetSquaredDistance(target, nearest))
						nearest = point;

				Assert.Same(nearest, tree.NearestNeighbor(target, 1, 1000)[0]);
			}
		}

		[Fact]
		public void KDTreeRejectFinderDropsAmbiguousMatches()
		{
			ImageNode node1 = Node("a.png", new double[] { 0, 0 }, new double[] { 10, 10 });
			ImageNode node2 = Node("b.png", new double[] { 0.1, 0 }, new double[] { 3, 0 }, new double[] { 9, 10 }, new double[] { 11, 10 });

			KeypointPair[] pairs = new KDTreeRejectCorrespondenceFinder().GetPairs(node1, node2);

			// (0, 0) has (0.1, 0) at squared distance 0.01 and the next, (3, 0), at 9, so it is
			// kept; (10, 10) has (9, 10) and (11, 10) both at 1, so it is dropped.
			Assert.Single(pairs);
			Assert.Same(node1.Keypoints[0], pairs[0].Point1);
			Assert.Same(node2.Keypoints[0], pairs[0].Point2);
			// An empty second node gives an empty array, not null.
			Assert.Empty(new KDTreeRejectCorrespondenceFinder().GetPairs(node1, Node("c.png")));
		}

		[Fact]
		public void NCCFinderPairsTheWindowThatCorrelates()
		{
			string folder = Pictures.NewFolder();
			IImage picture = Pictures.Draw(200, 120, 5);
			ImageNode node1 = new ImageNode(Pictures.SaveWindow(picture, 0, 120, Path.Combine(folder, "a.png"), 1));
			ImageNode node2 = new ImageNode(Pictures.SaveWindow(picture, 60, 120, Path.Combine(folder, "b.png"), 2));
			// (30, 60) is (90, 60) moved 60 to the left, the shift between the windows' starting
			// arguments, so only its window should correlate.
			node1.Keypoints = new Keypoint[] { new Keypoint(90, 60) };
			node2.Keypoints = new Keypoint[] { new Keypoint(40, 40), new Keypoint(30, 60), new Keypoint(50, 90) };

			KeypointPair[] pairs = new NCCCorrespondenceFinder().GetPairs(node1, node2);

			Assert.Single(pairs);
			Assert.Same(node2.Keypoints[1], pairs[0].Point2);
		}

		/// <summary>
		/// A 4-plane canvas, 10 pixels wide, with an image of value 1000 painted over x 0 to 5, and
		/// then an image of value 5000 blended over x 3 to 9.
		/// </summary>
		private static IImage BlendTwo(IBlender blender)
		{
			// As the summary states, the first Blend paints x 0 to 5 and the second x 3 to 9; the
			// -3 shift maps canvas x 3 onto the second image's x 0. The overlap is x 3 to 5.
			IImage canvas = new IImage(10, 1, 4);
			IImage first = new IImage(6, 1, 3);
			IImage second = new IImage(7, 1, 3);
			for (int c = 0; c < 3; c++)
			{
				for (int x = 0; x < 6; x++)
					first[c, x, 0] = 1000;
				for (int x = 0; x < 7; x++)
					second[c, x, 0] = 5000;
			}
			Transform shift = new TranslationTransform();
			shift.Coefficients = new double[] { -3, 0 };

			blender.Blend(canvas, 0, 0, 0, 0, 5, 0, first, null, new TranslationTransform(), new NearestNeighborInterpolator());
			blender.Blend(canvas, 0, 0, 3, 0, 9, 0, second, null, shift, new NearestNeighborInterpolator());
			return canvas;
		}

		private static ushort[] Row(IImage canvas, int plane)
		{
			ushort[] row = new ushort[canvas.Width];
			for (int x = 0; x < row.Length; x++)
				row[x] = canvas[plane, x, 0];
			return row;
		}

		[Fact]
		public void SimpleBlenderLetsTheLaterImageCover()
		{
			IImage canvas = BlendTwo(new SimpleBlender());

			// Plane 3 is 65535 wherever something was painted.
			Assert.Equal(new ushort[] { 1000, 1000, 1000, 5000, 5000, 5000, 5000, 5000, 5000, 5000 }, Row(canvas, 0));
			Assert.Equal(new ushort[] { 65535, 65535, 65535, 65535, 65535, 65535, 65535, 65535, 65535, 65535 }, Row(canvas, 3));
		}

		[Fact]
		public void AverageBlenderHalvesTheOverlap()
		{
			IImage canvas = BlendTwo(new AverageBlender());

			// Over the overlap, x 3 to 5, the result is (1000 + 5000) / 2 = 3000.
			Assert.Equal(new ushort[] { 1000, 1000, 1000, 3000, 3000, 3000, 5000, 5000, 5000, 5000 }, Row(canvas, 1));
		}

		[Fact]
		public void HorizontalBlenderRampsAcrossTheOverlap()
		{
			IImage canvas = BlendTwo(new HorizontalBlender());

			// The later image's weight rises from 0 at x 3 to 1 at x 5: that gives 1000, then 1000
			// + 0.5 * 4000 = 3000, then 5000.
			Assert.Equal(new ushort[] { 1000, 1000, 1000, 1000, 3000, 5000, 5000, 5000, 5000, 5000 }, Row(canvas, 2));
		}

		[Fact]
		public void PyramidBlenderTakesDetailFromCanvasLeftOfTheSeamAndFromImageRightOfIt()
		{
			IImage canvas = new IImage(64, 32, 4);
			IImage striped = new IImage(40, 32, 3);
			IImage flat = new IImage(40, 16, 3);
			for (int c = 0; c < 3; c++)
				for (int y = 0; y < 32; y++)
					for (int x = 0; x < 40; x++)
					{
						// Columns alternate 20000 and 30000, a step of 10000 between neighbours.
						// The flat image is 30000 but only 16 rows high.
						striped[c, x, y] = (ushort)(20000 + 10000 * (x % 2));
						if (y < 16)
							flat[c, x, y] = 30000;
					}
			Transform shift = new TranslationTransform();
			shift.Coefficients = new double[] { -24, 0 };
			HorizontalPyramidBlender blender = new HorizontalPyramidBlender();

			// The flat image's rectangle reaches below the image, over the striped one.
			blender.Blend(canvas, 0, 0, 0, 0, 39, 31, striped, null, new TranslationTransform(), new NearestNeighborInterpolator());
			blender.Blend(canvas, 0, 0, 24, 0, 63, 31, flat, null, shift, new NearestNeighborInterpolator());

			// The overlap is x 24 to 39, with its seam at 31.
			Assert.Equal(20000, canvas[0, 10, 8]);
			// On row 8 the stripes keep their full step left of the seam, while right of it the
			// flat image's lack of detail takes over.
			Assert.InRange(Math.Abs(canvas[0, 27, 8] - canvas[0, 26, 8]), 9000, 11000);
			Assert.InRange(Math.Abs(canvas[0, 36, 8] - canvas[0, 35, 8]), 0, 100);
			Assert.Equal(30000, canvas[0, 50, 8]);
			Assert.Equal(65535, canvas[3, 63, 15]);
			// Row 28 lies below the flat image, so the stripes carry on across the seam, and plane
			// 3 stays 0 where only the flat image's rectangle reaches.
			Assert.InRange(Math.Abs(canvas[0, 36, 28] - canvas[0, 35, 28]), 9000, 11000);
			Assert.Equal(0, canvas[3, 50, 28]);
		}

		private static IImage Ramp()
		{
			IImage image = new IImage(6, 1, 1);
			for (int x = 0; x < 6; x++)
				image[0, x, 0] = (ushort)(1000 * x + 100);
			return image;
		}

		[Fact]
		public void BilinearInterpolatorWeighsByDistance()
		{
			// The ramp values are 100, 1100, 2100 and so on. At 2.25 the result is 2100 + 0.25 *
			// 1000 = 2350; down the column, a quarter of the way from 0 to 1000 is 250.
			Assert.Equal(2350, new BilinearInterpolator().GetValue(Ramp(), 0, 2.25f, 0));

			IImage column = new IImage(1, 2, 1);
			column[0, 0, 1] = 1000;
			Assert.Equal(250, new BilinearInterpolator().GetValue(column, 0, 0, 0.25f));
		}

		[Fact]
		public void BicubicInterpolatorFollowsARamp()
		{
			// A cubic through four points of a straight line stays on that line, so halfway
			// between 2100 and 3100 gives 2600.
			Assert.Equal(2600, new BicubicInterpolator().GetValue(Ramp(), 0, 2.5f, 0));
		}

		[Fact]
		public void NearestNeighborInterpolatorRoundsAndMirrorsAtTheEdge()
		{
			NearestNeighborInterpolator interpolator = new NearestNeighborInterpolator();

			Assert.Equal(1100, interpolator.GetValue(Ramp(), 0, 1.4f, 0));
			Assert.Equal(2100, interpolator.GetValue(Ramp(), 0, 1.6f, 0));
			// 1.4 rounds to 1 (1100), 1.6 rounds to 2 (2100), and -2 mirrors to 2 (2100).
			Assert.Equal(2100, interpolator.GetValue(Ramp(), 0, -2f, 0));
		}
	}
}
