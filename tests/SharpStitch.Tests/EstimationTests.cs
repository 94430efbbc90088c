/*
 * Checks RansacEstimator on generated keypoint pairs, where fixed seeds fix both the pairs and
 * RANSAC's samples. It also checks how GetConnectedComponent turns the links between nodes into
 * each node's Transform, through a minimal Recognizer subclass. The tests share no state.
 */
using System;
using System.Collections;
using System.Drawing;
using SharpStitch;
using Xunit;

namespace SharpStitch.Tests
{
	/// <summary>
	/// RANSAC and the recognizer's chaining of node transforms.
	/// </summary>
	public class EstimationTests
	{
		/// <summary>
		/// Pairs that the transform makes, with Point2 rounded, followed by wrong pairs.
		/// </summary>
		private static KeypointPair[] MakePairs(Transform truth, int good, int wrong)
		{
			// Seed 2 makes every call with the same counts give the same pairs. Rounding puts good
			// pairs within half a pixel of the truth on each axis; wrong pairs get a random Point2
			// in the same 300 by 200 range.
			Random random = new Random(2);
			KeypointPair[] pairs = new KeypointPair[good + wrong];
			for (int i = 0; i < pairs.Length; i++)
			{
				Keypoint point1 = new Keypoint(random.Next(0, 300), random.Next(0, 200));
				PointF p = i < good ? truth.TransformPoint(point1.X, point1.Y) : new PointF(random.Next(0, 300), random.Next(0, 200));
				pairs[i] = new KeypointPair(point1, new Keypoint((int)Math.Round(p.X), (int)Math.Round(p.Y)));
			}
			return pairs;
		}

		[Fact]
		public void RansacFindsTranslationAndLeavesWrongPairsOut()
		{
			TranslationTransform truth = new TranslationTransform();
			// With integer coefficients and integer Point1, the good pairs' Point2 is exact before
			// the shift below.
			truth.Coefficients = new double[] { -110, 7 };
			KeypointPair[] pairs = MakePairs(truth, 20, 20);
			// Half of the good pairs lie one pixel further: the mean is -110.5.
			for (int i = 0; i < 20; i += 2)
				pairs[i].Point2.X--;
			KeypointPair[] filtered = null;
			double error = 0;
			Transform transform = new TranslationTransform();

			Assert.True(new RansacEstimator().EstimateTransform(pairs, ref filtered, transform, ref error));

			// Ten good pairs are off by -110 in x and ten by -111, so all twenty lie within
			// DISTANCE_TRESHOLD of either one. The final fit over them gives their mean x offset.
			Assert.Equal(new double[] { -110.5, 7 }, transform.Coefficients);
			Assert.Equal(20, filtered.Length);
			// RansacEstimator shuffles its own array, so the input keeps its order, and indices
			// below 20 are the good pairs.
			Assert.All(filtered, pair => Assert.True(Array.IndexOf(pairs, pair) < 20));
			// Each pair is 0.5 pixel off the mean in x and 0 in y, so the error is 20 times 0.25,
			// which is 5.
			Assert.Equal(5, error, 6);
		}

		[Fact]
		public void RansacFindsProjectiveTransformAndLeavesWrongPairsOut()
		{
			ProjectiveTransform truth = new ProjectiveTransform();
			truth.Coefficients = new double[] { 0.9, 0.05, 40, -0.03, 1.1, -12, 3e-4, -2e-4, 1 };
			// One pair in seven is right: one sample in about 3,200 holds four right pairs.
			KeypointPair[] pairs = MakePairs(truth, 20, 120);
			KeypointPair[] filtered = null;
			double error = 0;
			Transform transform = new ProjectiveTransform();

			// Once the best set holds all 20 pairs, w is 1/7, and the loop ends after about
			// log(0.01) / log(1 - 1/2401) rounds, near 11,000, below MAX_ROUNDS.
			Assert.True(new RansacEstimator().EstimateTransform(pairs, ref filtered, transform, ref error));

			Assert.Equal(20, filtered.Length);
			Assert.All(filtered, pair => Assert.True(Array.IndexOf(pairs, pair) < 20));
			// Precision 0 compares after rounding to whole pixels, which leaves room for the
			// rounding of each Point2.
			PointF expected = truth.TransformPoint(150, 100);
			PointF actual = transform.TransformPoint(150, 100);
			Assert.Equal(expected.X, actual.X, 0);
			Assert.Equal(expected.Y, actual.Y, 0);
		}

		[Fact]
		public void RansacWantsNFitUsablePairs()
		{
			KeypointPair[] pairs = MakePairs(new ProjectiveTransform(), 3, 0);
			// The pair without a Point2 is dropped, which leaves three usable pairs: too few for a
			// projective fit, but enough for a translation.
			KeypointPair[] withoutMatch = new KeypointPair[] { pairs[0], pairs[1], pairs[2], new KeypointPair(new Keypoint(1, 1), null) };
			KeypointPair[] filtered = null;
			double error = 0;

			// A null input returns false before any pair is looked at.
			Assert.False(new RansacEstimator().EstimateTransform(null, ref filtered, new TranslationTransform(), ref error));
			Assert.False(new RansacEstimator().EstimateTransform(withoutMatch, ref filtered, new ProjectiveTransform(), ref error));
			Assert.True(new RansacEstimator().EstimateTransform(withoutMatch, ref filtered, new TranslationTransform(), ref error));
		}

		/// <summary>
		/// Groups the nodes that the first one reaches, as the recognizers do.
		/// </summary>
		private sealed class ComponentRecognizer : Recognizer
		{
			public override ImageNode[][] Recognize(ImageNode[] nodes, IEstimator estimator, TransformType transformType)
			{
				// The first node is the start, and every node is a candidate.
				return new ImageNode[][] { GetConnectedComponent(nodes[0], new ArrayList(nodes), transformType) };
			}
		}

		private static void Link(ImageNode from, ImageNode to, double[] coefficients)
		{
			// Two coefficients make a translation; any other count makes a projective transform.
			Transform transform = Transform.FromType(coefficients.Length == 2 ? TransformType.Translation : TransformType.Projective);
			transform.Coefficients = coefficients;
			NodeTransform link = new NodeTransform(to, new KeypointPair[0], transform);
			// A node keeps at most two links, so a third call would replace the second.
			if (from.NodeTransforms == null)
				from.NodeTransforms = new NodeTransform[] { link };
			else
				from.NodeTransforms = new NodeTransform[] { from.NodeTransforms[0], link };
		}

		[Fact]
		public void MiddleNodeChainsBothNeighboursOntoItself()
		{
			ImageNode middle = new ImageNode("m.png"), left = new ImageNode("l.png"), right = new ImageNode("r.png");
			Link(middle, left, new double[] { -300, 0 });
			Link(middle, right, new double[] { 300, 0 });

			new ComponentRecognizer().Recognize(new ImageNode[] { middle, left, right }, null, TransformType.Translation);

			// Each neighbour's Transform undoes the link from the start node: the link to left
			// shifts by -300, so left is placed by +300.
			Assert.Equal(new double[] { 300, 0 }, left.Transform.Coefficients);
			Assert.Equal(new double[] { -300, 0 }, right.Transform.Coefficients);
		}

		[Fact]
		public void ProjectiveChainPutsThirdNodeWhereBothLinksLead()
		{
			ImageNode a = new ImageNode("a.png"), b = new ImageNode("b.png"), c = new ImageNode("c.png");
			Link(a, b, new double[] { 2, 0, 1, 0, 2, 0, 0, 0, 1 });
			Link(b, c, new double[] { 1, 0.1, -20, 0, 1, 5, 1e-3, 0, 1 });

			new ComponentRecognizer().Recognize(new ImageNode[] { a, b, c }, null, TransformType.Projective);

			PointF inA = new PointF(30, 40);
			PointF inB = a.NodeTransforms[0].Transform.TransformPoint(inA.X, inA.Y);
			PointF inC = b.NodeTransforms[0].Transform.TransformPoint(inB.X, inB.Y);
			// c's Transform must undo both links in turn, so a point carried from a to c through
			// the links maps back onto its place in a.
			PointF placed = c.Transform.TransformPoint(inC.X, inC.Y);
			Assert.Equal(inA.X, placed.X, 3);
			Assert.Equal(inA.Y, placed.Y, 3);
		}
	}
}
