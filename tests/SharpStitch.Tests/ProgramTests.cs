using System;
using System.IO;
using SharpStitch;
using Xunit;

namespace SharpStitch.Tests
{
	/// <summary>
	/// Whole stitches through Program.Main, on windows and views of one drawn picture.
	/// </summary>
	public class ProgramTests
	{
		private static readonly string folder = Pictures.NewFolder();
		private static readonly IImage picture = Pictures.Draw(440, 240, 1);
		private static readonly string[] windows =
		{
			Pictures.SaveWindow(picture, 0, 300, Path.Combine(folder, "w0.png"), 10),
			Pictures.SaveWindow(picture, 70, 300, Path.Combine(folder, "w1.png"), 11),
			Pictures.SaveWindow(picture, 140, 300, Path.Combine(folder, "w2.png"), 12)
		};

		private static IImage Stitch(params string[] args)
		{
			string output = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png");
			string[] all = new string[args.Length + 1 + windows.Length];
			args.CopyTo(all, 0);
			all[args.Length] = output;
			windows.CopyTo(all, args.Length + 1);
			Assert.Equal(0, Program.Main(all));
			return new IImage(output);
		}

		/// <summary>
		/// A panorama one pixel off differs from the picture by 3.5 levels or more.
		/// </summary>
		[Theory]
		[InlineData("translation", 2)]
		[InlineData("projective", 5)]
		public void OrderedStitchRebuildsThePicture(string transform, double difference)
		{
			IImage panorama = Stitch("-t", transform);

			Assert.InRange(panorama.Width, 439, 441);
			Assert.InRange(panorama.Height, 240, 242);
			Assert.InRange(Pictures.Difference(panorama, picture, 0, 0), 0, difference);
		}

		[Theory]
		[InlineData("cylindrical", 200)]
		[InlineData("spherical", 194)]
		public void ProjectedStitchUnrollsTurnedViews(string projection, int height)
		{
			IImage around = Pictures.Draw(700, 260, 3);
			string output = Path.Combine(folder, projection + ".png");
			string[] args = { "-p", projection, "-f", "300", output, null, null, null };
			for (int i = 0; i < 3; i++)
				args[5 + i] = Pictures.SaveView(around, 0.6 + 0.45 * i, 300, 300, 200, projection == "spherical", Path.Combine(folder, projection + i + ".png"));

			Assert.Equal(0, Program.Main(args));

			// Two turns of 0.45 rad at f 300, plus one view's projected width of 2 f atan(150 / f).
			IImage panorama = new IImage(output);
			Assert.InRange(panorama.Width, 546, 552);
			Assert.InRange(panorama.Height, height - 1, height + 2);
		}

		[Fact]
		public void PanoramaRecognizerFindsThePanoramaAmongShuffledInputs()
		{
			string unrelated = Pictures.SaveWindow(Pictures.Draw(440, 240, 7), 70, 300, Path.Combine(folder, "unrelated.png"), 13);
			// A black picture, first, has no keypoints.
			string black = Path.Combine(folder, "black.png");
			new IImage(300, 240, 3).Save(black, false);
			string output = Path.Combine(folder, "found.png");

			Assert.Equal(0, Program.Main(new string[] { "-r", "panorama", output, black, windows[2], unrelated, windows[0], windows[1] }));

			IImage panorama = new IImage(output);
			Assert.InRange(panorama.Width, 439, 441);
			Assert.False(File.Exists(Path.Combine(folder, "found_2.png")));
			// Bounds round outward, so a link that is a fraction of a pixel off a whole number
			// leaves the picture one pixel in from the panorama's edge.
			double difference = double.MaxValue;
			for (int y = -1; y <= 0; y++)
				for (int x = -1; x <= 0; x++)
					difference = Math.Min(difference, Pictures.Difference(panorama, picture, x, y));
			Assert.InRange(difference, 0, 2);
		}

		[Fact]
		public void Writes48Bits()
		{
			string output = Path.Combine(folder, "deep.png");

			Assert.Equal(0, Program.Main(new string[] { "-48", output, windows[0], windows[1] }));

			// The bit depth byte of the PNG header.
			Assert.Equal(16, File.ReadAllBytes(output)[24]);
		}

		[Fact]
		public void SecondRunOnKeypointFilesGivesTheSamePanorama()
		{
			// Names without a folder: the keypoint files go beside the images in the working folder.
			string own = Pictures.NewFolder();
			File.Copy(windows[0], Path.Combine(own, "w0.png"));
			File.Copy(windows[1], Path.Combine(own, "w1.png"));
			string current = Environment.CurrentDirectory;
			try
			{
				Environment.CurrentDirectory = own;
				Assert.Equal(0, Program.Main(new string[] { "first.png", "w0.png", "w1.png" }));
				Assert.Equal(0, Program.Main(new string[] { "second.png", "w0.xml", "w1.xml" }));
			}
			finally
			{
				Environment.CurrentDirectory = current;
			}

			Assert.Equal(File.ReadAllBytes(Path.Combine(own, "first.png")), File.ReadAllBytes(Path.Combine(own, "second.png")));
		}

		[Fact]
		public void RgbaInputEndsInTheMessage()
		{
			string rgba = Pictures.SaveRgba(Path.Combine(folder, "rgba.png"));
			StringWriter console = new StringWriter();
			TextWriter previous = Console.Out;
			Console.SetOut(console);
			int code;
			try
			{
				code = Program.Main(new string[] { Path.Combine(folder, "none.png"), windows[0], rgba });
			}
			finally
			{
				Console.SetOut(previous);
			}

			Assert.Equal(1, code);
			Assert.EndsWith("Unsupported color format." + Environment.NewLine, console.ToString());
		}
	}
}
