/*
 * Checks the file side of IImage (PNG at 8 and 16 bits a channel, float maps and refused RGBA),
 * the keypoint XML of ImageNode, a direct projective fit and both projections. All files go to one
 * folder that is made once for the class.
 */
using System;
using System.Drawing;
using System.IO;
using SharpStitch;
using Xunit;

namespace SharpStitch.Tests
{
	public class ImageTests
	{
		private static readonly string folder = Pictures.NewFolder();

		/// <summary>
		/// With 8 bits a channel only multiples of 256 come back exactly, hence step 256; the
		/// largest value, 256 * 135, still fits a ushort. With 48 bits, step 1 must read back
		/// exactly as written.
		/// </summary>
		[Theory]
		[InlineData(false, 256)]
		[InlineData(true, 1)]
		public void SavedImageReadsBack(bool bpp48, int step)
		{
			string path = Path.Combine(folder, "saved" + bpp48 + ".png");
			IImage image = new IImage(5, 4, 3);
			for (int c = 0; c < 3; c++)
				for (int y = 0; y < 4; y++)
					for (int x = 0; x < 5; x++)
						image[c, x, y] = (ushort)(step * (c * 50 + y * 10 + x + 1));

			image.Save(path, bpp48);
			IImage read = new IImage(path);

			Assert.Equal(5, read.Width);
			Assert.Equal(4, read.Height);
			for (int c = 0; c < 3; c++)
				for (int y = 0; y < 4; y++)
					for (int x = 0; x < 5; x++)
						Assert.Equal(image[c, x, y], read[c, x, y]);
		}

		[Fact]
		public void FloatFileReadsClampedToTheRange()
		{
			// A portable float map: a header, then little-endian floats, rows from the bottom.
			string path = Path.Combine(folder, "float.pfm");
			using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
			{
				// In the PFM format "PF" means three channels, "2 1" gives the width and height,
				// and a negative scale means little-endian.
				writer.Write(System.Text.Encoding.ASCII.GetBytes("PF\n2 1\n-1.0\n"));
				foreach (float value in new float[] { 2, -0.5f, 0.5f, 1, 0, 0.25f })
					writer.Write(value);
			}

			IImage read = new IImage(path);

			// Values are clamped to 0..1 and scaled by 65535 to the nearest integer: 2 gives
			// 65535, -0.5 gives 0, 0.5 gives 32767.5 and so 32768, and 0.25 gives 16383.75 and so
			// 16384.
			Assert.Equal(new ushort[] { 65535, 0, 32768, 65535, 0, 16384 },
				new ushort[] { read[0, 0, 0], read[1, 0, 0], read[2, 0, 0], read[0, 1, 0], read[1, 1, 0], read[2, 1, 0] });
		}

		[Fact]
		public void RgbaFileIsRefused()
		{
			string path = Pictures.SaveRgba(Path.Combine(folder, "rgba.png"));

			// ThrowsAny accepts any exception type; only the message is fixed.
			Exception e = Assert.ThrowsAny<Exception>(() => new IImage(path));
			Assert.Equal("Unsupported color format.", e.Message);
		}

		[Fact]
		public void KeypointFileReadsBackTheSameKeypoints()
		{
			ImageNode node = new ImageNode(Path.Combine(folder, "described.png"));
			Keypoint keypoint = new Keypoint(12, 34);
			// 1/3 has no short decimal form, so the XML must keep enough digits for the value to
			// read back equal.
			keypoint.FV = new double[] { 1.0 / 3, -0.1 + 0.2, 0 };
			node.Keypoints = new Keypoint[] { keypoint };

			node.SaveXML();
			// SaveXML put the keypoints beside the image path with the extension .xml, and reading
			// that file restores the image path.
			ImageNode read = new ImageNode(Path.Combine(folder, "described.xml"));

			Assert.Equal(node.Path, read.Path);
			Assert.Equal(12, read.Keypoints[0].X);
			Assert.Equal(34, read.Keypoints[0].Y);
			Assert.Equal(keypoint.FV, read.Keypoints[0].FV);
		}

		[Fact]
		public void ProjectiveEstimateRecoversHomographyFromNoisyPairs()
		{
			ProjectiveTransform truth = new ProjectiveTransform();
			truth.Coefficients = new double[] { 1.05, 0.02, -170, 0.01, 0.98, 5, 2e-4, 1e-4, 1 };
			Random random = new Random(1);
			KeypointPair[] pairs = new KeypointPair[30];
			for (int i = 0; i < pairs.Length; i++)
			{
				int x = random.Next(170, 300), y = random.Next(0, 240);
				PointF p = truth.TransformPoint(x, y);
				// Next(-1, 2) adds -1, 0 or 1 pixel of noise, to x only.
				pairs[i] = new KeypointPair(new Keypoint(x, y), new Keypoint((int)Math.Round(p.X) + random.Next(-1, 2), (int)Math.Round(p.Y)));
			}
			ProjectiveTransform transform = new ProjectiveTransform();

			Assert.True(transform.Estimate(pairs));

			foreach (Point corner in new Point[] { new Point(170, 0), new Point(300, 240) })
			{
				PointF expected = truth.TransformPoint(corner.X, corner.Y);
				PointF actual = transform.TransformPoint(corner.X, corner.Y);
				// The corners of the sampled region must land within one pixel of the truth
				// despite the noise.
				Assert.InRange(actual.X, expected.X - 1, expected.X + 1);
				Assert.InRange(actual.Y, expected.Y - 1, expected.Y + 1);
			}

			// One point that goes to two places leaves the system without a solution.
			KeypointPair[] twice =
			{
				new KeypointPair(new Keypoint(0, 1), new Keypoint(2, 2)),
				new KeypointPair(new Keypoint(2, 0), new Keypoint(0, 1)),
				new KeypointPair(new Keypoint(2, 0), new Keypoint(2, 0)),
				new KeypointPair(new Keypoint(2, 2), new Keypoint(1, 2))
			};
			Assert.False(new ProjectiveTransform().Estimate(twice));
		}

		[Theory]
		[InlineData(ProjectionType.Spherical)]
		[InlineData(ProjectionType.Cylindrical)]
		public void ProjectionInverseUndoesForwardAndKeepsTheCentre(ProjectionType type)
		{
			// The centre is (300 / 2, 200 / 2); a point at relative (0, 0) maps onto itself in
			// both projections.
			Projection projection = Projection.FromType(type, 300, 200, 250);

			PointF centre = projection.TransformForward(150, 100);
			Assert.Equal(new PointF(150, 100), centre);

			PointF forward = projection.TransformForward(10, 190);
			// The cylindrical projection moves x 10 to about 22.3, far more than rounding to one
			// decimal would hide.
			Assert.NotEqual(10, forward.X, 1);
			PointF back = projection.TransformInverse(forward.X, forward.Y);
			Assert.Equal(10, back.X, 3);
			Assert.Equal(190, back.Y, 3);
		}
	}
}
