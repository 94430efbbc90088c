/*
 * Runs the stitcher from the command line. Options are read first. Each input then gets keypoints,
 * either read from a .xml file or found by the chosen detector and described with SURF
 * descriptors; these are written to .xml and the image is unloaded. The keypoints are moved into
 * each image's projection, and the recognizer groups the nodes into panoramas with a RANSAC
 * estimator. Each panorama is painted onto a canvas that just fits its nodes' bounds and saved,
 * and Main turns any exception into its message and exit code 1.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace SharpStitch
{
	/// <summary>
	/// Console start: finds and describes the keypoints of the inputs, recognizes the panoramas
	/// among them and paints each into one image.
	/// </summary>
	public sealed class Program
	{
		#region Fields

		/// <summary>
		/// Options must come before the output and the inputs, because the first argument not
		/// starting with "-" ends them. Option values are matched without regard to case.
		/// </summary>
		private const string USAGE =
			"SharpStitch [options] output input1 input2 ...\n" +
			"  inputs  image files or keypoint files (.xml), in order\n" +
			"  -t translation|projective        transform, default translation\n" +
			"  -p none|cylindrical|spherical    projection, default none\n" +
			"  -f pixels                        focal length for -p, default the image's width\n" +
			"  -d surf|harris                   keypoint detector, default surf\n" +
			"  -m reject|kdtree|linear|ncc      correspondence finder, default reject\n" +
			"  -r simple|panorama               inputs in order (default) or unordered\n" +
			"  -b pyramid|horizontal|average|simple   blender, default pyramid\n" +
			"  -i bilinear|bicubic|nearest      interpolator, default bilinear\n" +
			"  -48                              write 48 bits a pixel";

		#endregion	// Fields

		#region Methods

		/// <summary>
		/// Returns 0 when the panoramas are written, and 1 after the usage or an error's message.
		/// </summary>
		public static int Main(string[] args)
		{
			// With no arguments only the usage is printed, and the exit code is 1, as for an
			// error.
			if (args.Length == 0)
			{
				Console.WriteLine(USAGE);
				return 1;
			}

			// Parse errors, unknown values and file failures all end here; only the message is
			// printed, not the stack trace.
			try
			{
				Stitch(args);
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				return 1;
			}
			return 0;
		}

		private static void Stitch(string[] args)
		{
			TransformType transformType			= TransformType.Translation;
			ProjectionType projectionType		= ProjectionType.None;
			// 0 means no focal length was given, so each node then uses its own image width.
			double f							= 0;
			IKeypointDetector detector			= new SurfKeypointDetector();
			ICorrespondenceFinder finder		= new KDTreeRejectCorrespondenceFinder();
			bool unordered						= false;
			IBlender blender					= new HorizontalPyramidBlender();
			Interpolator interpolator			= new BilinearInterpolator();
			bool bpp48							= false;

			int i = 0;
			// Each option that takes a value moves i past that value with ++i, so after the loop i
			// indexes the output.
			for (; i < args.Length && args[i].StartsWith("-"); i++)
			{
				switch (args[i])
				{
					case "-t":
						// Enum.Parse is told to ignore case here; a name it does not know throws,
						// and Main prints that message.
						transformType = (TransformType)Enum.Parse(typeof(TransformType), GetValue(args, ++i), true);
						break;
					case "-p":
						projectionType = (ProjectionType)Enum.Parse(typeof(ProjectionType), GetValue(args, ++i), true);
						break;
					case "-f":
						// The invariant culture makes '.' the decimal point whatever the system
						// locale; a value of 0 or below falls back to the image width further on.
						f = double.Parse(GetValue(args, ++i), CultureInfo.InvariantCulture);
						break;
					case "-d":
						// Every candidate is built and the one at Choose's index is kept, so the
						// array order must match the names: "-d Harris" gives index 1, the Harris
						// detector.
						detector = new IKeypointDetector[] { new SurfKeypointDetector(), new HarrisKeypointDetector() }[Choose(args, ++i, "surf", "harris")];
						break;
					case "-m":
						finder = new ICorrespondenceFinder[] { new KDTreeRejectCorrespondenceFinder(), new KDTreeCorrespondenceFinder(), new LinearCorrespondenceFinder(), new NCCCorrespondenceFinder() }[Choose(args, ++i, "reject", "kdtree", "linear", "ncc")];
						break;
					case "-r":
						// Only "panorama", index 1, makes the inputs unordered.
						unordered = Choose(args, ++i, "simple", "panorama") == 1;
						break;
					case "-b":
						blender = new IBlender[] { new HorizontalPyramidBlender(), new HorizontalBlender(), new AverageBlender(), new SimpleBlender() }[Choose(args, ++i, "pyramid", "horizontal", "average", "simple")];
						break;
					case "-i":
						interpolator = new Interpolator[] { new BilinearInterpolator(), new BicubicInterpolator(), new NearestNeighborInterpolator() }[Choose(args, ++i, "bilinear", "bicubic", "nearest")];
						break;
					case "-48":
						bpp48 = true;
						break;
					default:
						throw new SharpStitchException("Unknown option " + args[i] + ".");
				}
			}

			// Example: "-t projective out.png a.png b.png" leaves i at 2 and three arguments,
			// which are the output and two inputs.
			if (args.Length - i < 2)
				throw new SharpStitchException("An output and at least one input are needed.");

			string output = args[i];
			// Nodes keep the order of the inputs, and each node's index n becomes the ImageIndex
			// of its keypoints.
			ImageNode[] nodes = new ImageNode[args.Length - i - 1];
			Console.WriteLine("Finding keypoints");
			for (int n = 0; n < nodes.Length; n++)
			{
				ImageNode node = new ImageNode(args[i + 1 + n]);
				// Keypoints read from a .xml file are already described.
				if (node.Keypoints == null)
				{
					// The detector only picks the points; they are always described with SURF
					// descriptors. The .xml is written before the projection step below, so it
					// holds unprojected coordinates, and a later run reading it projects them
					// again.
					Console.WriteLine("  {0}", Path.GetFileName(node.Path));
					node.LoadImage();
					node.Keypoints = new SurfKeypointDescriptor().DescribeKeypoints(node.Image, detector.GetPoints(node.Image));
					node.SaveXML();
					node.UnloadImage();
				}

				// Transforms are estimated and applied in projected coordinates, since the node's
				// projection is applied before its transform.
				node.SimpleTransform = Projection.FromType(projectionType, node.ImageWidth, node.ImageHeight, f > 0 ? f : node.ImageWidth);
				// Coordinates are rounded to whole pixels. Example, cylindrical on a 300 by 200
				// image with f 250: (10, 190) is (-140, 90) from the centre (150, 100), maps to
				// about (-127.7, 78.5) and ends at (22, 179). With no projection FromType gives
				// null, and the coordinates stay as they are.
				foreach (Keypoint k in node.Keypoints)
				{
					k.ImageIndex = n;
					if (node.SimpleTransform != null)
					{
						PointF p = node.SimpleTransform.TransformForward(k.X, k.Y);
						k.X = (int)Math.Round(p.X);
						k.Y = (int)Math.Round(p.Y);
					}
				}
				nodes[n] = node;
			}

			Console.WriteLine("Matching");
			// The -m finder goes only to the ordered recognizer; PanoramaRecognizer is built
			// without it.
			Recognizer recognizer = unordered ? (Recognizer)new PanoramaRecognizer() : new SimpleRecognizer(finder);
			ImageNode[][] panoramas = recognizer.Recognize(nodes, new RansacEstimator(), transformType);
			if (panoramas.Length == 0)
				throw new SharpStitchException("No panorama found.");

			for (int p = 0; p < panoramas.Length; p++)
			{
				// Any panorama after the first goes to the output name with _2, _3, ... added.
				string path = p == 0 ? output : Path.Combine(Path.GetDirectoryName(output),
					Path.GetFileNameWithoutExtension(output) + "_" + (p + 1) + Path.GetExtension(output));
				// Example: output out/pano.png gives out/pano_2.png for the second panorama;
				// without a directory, GetDirectoryName is empty and the new name stands alone.
				Console.WriteLine("Painting {0}", path);
				// With bpp48 each colour channel is written with 16 bits, otherwise with 8, as
				// ImageTests checks.
				Paint(panoramas[p], blender, interpolator).Save(path, bpp48);
			}
		}

		/// <summary>
		/// Paints the nodes onto a canvas that just holds the union of their bounds.
		/// </summary>
		private static IImage Paint(ImageNode[] nodes, IBlender blender, Interpolator interpolator)
		{
			// All bounds are computed before the union is taken, because the canvas size depends
			// on every node.
			foreach (ImageNode node in nodes)
				node.ComputeBounds();

			// The union starts from the first node, so a panorama must hold at least one node.
			Rectangle bounds = nodes[0].Bounds;
			foreach (ImageNode node in nodes)
				bounds = Rectangle.Union(bounds, node.Bounds);

			// The offset -bounds.X, -bounds.Y moves the union's corner to canvas (0, 0): bounds
			// starting at (-120, -15) shift every node by (120, 15). The fourth plane is where the
			// blender tests find 65535 on painted pixels and 0 elsewhere.
			CanvasPainter painter = new CanvasPainter(new IImage(bounds.Width, bounds.Height, 4), -bounds.X, -bounds.Y, blender, interpolator);
			painter.Clear(Color.Black);
			foreach (ImageNode node in nodes)
			{
				// Bounds move into canvas coordinates, where the painter clips them.
				Rectangle r = node.Bounds;
				// The node's Bounds stay in canvas coordinates after painting.
				r.Offset(-bounds.X, -bounds.Y);
				node.Bounds = r;
				painter.Paint(node);
			}
			return painter.Canvas;
		}

		private static string GetValue(string[] args, int index)
		{
			// index points one past the option, so args[index - 1] is the option itself: "-f"
			// given as the last argument yields "Missing value for -f.".
			if (index >= args.Length)
				throw new SharpStitchException("Missing value for " + args[index - 1] + ".");
			return args[index];
		}

		/// <summary>
		/// Returns the index of the option's value among the names, ignoring case.
		/// </summary>
		private static int Choose(string[] args, int index, params string[] names)
		{
			// The value is lowered before the lookup, so the names must be passed in lower case:
			// "-b Average" becomes "average", which is index 2, the AverageBlender.
			int choice = Array.IndexOf(names, GetValue(args, index).ToLower());
			if (choice < 0)
				throw new SharpStitchException("Unknown value " + args[index] + " for " + args[index - 1] + ".");
			return choice;
		}

		#endregion	// Methods
	}
}
