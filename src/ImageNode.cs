/*
 * Describes one input image for stitching: its file path, keypoints with feature vectors, links to
 * other images, its placement transform and its bounding box in panorama space. A node is built
 * either from an image path or from a keypoint XML file that restores path, size and keypoints,
 * and SaveXML writes that file beside the image. LoadImage loads the pixels on demand and
 * UnloadImage drops them. ComputeBounds needs Transform set first, since it maps the border pixels
 * through it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml;

namespace SharpStitch
{
	public sealed class ImageNode
	{
		public const string EXTENSION		= ".xml";
		private const string XML_KEYPOINTS	= "Keypoints";
		private const string XML_ATTR_PATH	= "Path";
		private const string XML_ATTR_WIDTH	= "Width";
		private const string XML_ATTR_HEIGHT	= "Height";
		private const string XML_KEYPOINT	= "Keypoint";
		private const string XML_ATTR_X		= "X";
		private const string XML_ATTR_Y		= "Y";
		private const string XML_ATTR_FV	= "FV";
		private const char FV_SEPARATOR		= ';';

		public string Path
		{
			get
			{
				return path;
			}
		}

		public Projection SimpleTransform
		{
			get
			{
				return simpleTransform;
			}
			set
			{
				simpleTransform = value;
			}
		}

		public IImage Image
		{
			get
			{
				return image;
			}
		}

		public int ImageWidth
		{
			get
			{
				return imageWidth;
			}
		}

		public int ImageHeight
		{
			get
			{
				return imageHeight;
			}
		}

		public Keypoint[] Keypoints
		{
			get
			{
				return keypoints;
			}
			set
			{
				keypoints = value;
			}
		}

		public NodeTransform[] NodeTransforms
		{
			get
			{
				return nodeTransforms;
			}
			set
			{
				nodeTransforms = value;
			}
		}

		public Transform Transform
		{
			get
			{
				return transform;
			}
			set
			{
				transform = value;
			}
		}

		public Rectangle Bounds
		{
			get
			{
				return bounds;
			}
			set
			{
				bounds = value;
			}
		}

		private string path;
		private Projection simpleTransform;
		private IImage image;
		private int imageWidth;
		private int imageHeight;

		private Keypoint[] keypoints;
		private NodeTransform[] nodeTransforms;
		private Transform transform;
		private Rectangle bounds		= Rectangle.Empty;

		/// <summary>
		/// A path ending in .xml in any letter case is read as saved keypoint data; any other path
		/// is kept as the image path, with no keypoints.
		/// </summary>
		public ImageNode(string path)
		{
			if (System.IO.Path.GetExtension(path).ToLower().Equals(EXTENSION))
			{
				LoadXML(path);
			}
			else
			{
				this.path = path;
			}
		}

		/// <summary>
		/// Does nothing if pixels are already loaded; otherwise loads them and overwrites any size
		/// read from XML with the real one.
		/// </summary>
		public void LoadImage()
		{
			if (image != null)
			{
				return;
			}

			image = new IImage(path);
			imageWidth	= image.Width;
			imageHeight	= image.Height;
		}

		/// <summary>
		/// Drops the pixel reference and runs two full collections around pending finalizers so the
		/// planes are reclaimed at this point.
		/// </summary>
		public void UnloadImage()
		{
			image = null;
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
		}

		/// <summary>
		/// Maps each border pixel forward and keeps the extremes, floored for minimums and ceiled
		/// for maximums; x running from 10.3 to 99.7 gives X = 10 and Width = 100 - 10 + 1 = 91.
		/// Interior pixels are visited but skipped.
		/// </summary>
		public void ComputeBounds()
		{
			int xMax = Int32.MinValue;
			int xMin = Int32.MaxValue;
			int yMax = Int32.MinValue;
			int yMin = Int32.MaxValue;
			int x = 0;
			int y = 0;
			PointF p;

			for (y = 0; y < ImageHeight; y++)
			{
				for (x = 0; x < ImageWidth; x++)
				{
					if (x == 0 || y == 0 || x == ImageWidth - 1 || y == ImageHeight - 1)
					{
						p = TransformForward(x, y);
						if (p.X < xMin)
						{
							xMin = (int)Math.Floor(p.X);
						}
						if (p.X > xMax)
						{
							xMax = (int)Math.Ceiling(p.X);
						}
						if (p.Y < yMin)
						{
							yMin = (int)Math.Floor(p.Y);
						}
						if (p.Y > yMax)
						{
							yMax = (int)Math.Ceiling(p.Y);
						}
					}
				}
			}
			bounds = new Rectangle(xMin, yMin, xMax - xMin + 1, yMax - yMin + 1);
		}

		/// <summary>
		/// For photo.jpg this writes photo.xml in the same directory, with the same base name and
		/// the extension replaced.
		/// </summary>
		public void SaveXML()
		{
			string directory	= System.IO.Path.GetDirectoryName(path);
			string fileName		= System.IO.Path.GetFileNameWithoutExtension(path);

			SaveXML(System.IO.Path.Combine(directory, fileName + EXTENSION));
		}

		/// <summary>
		/// Applies SimpleTransform first when one is set, then Transform, which must not be null.
		/// </summary>
		private PointF TransformForward(int x, int y)
		{
			PointF p = new PointF(x, y);

			if (simpleTransform != null)
			{
				p = simpleTransform.TransformForward(x, y);
			}

			p = transform.TransformPoint(p.X, p.Y);

			return p;
		}

		/// <summary>
		/// Reads attributes from every Keypoints and Keypoint element wherever they appear. Any
		/// exception ends reading without notice; keypoints parsed before it are kept, and fields
		/// not yet reached keep their old values.
		/// </summary>
		private void LoadXML(string path)
		{
			XmlTextReader reader	= null;

			System.Collections.ArrayList keypointList = new System.Collections.ArrayList();

			try
			{
				reader = new XmlTextReader(path);
				reader.WhitespaceHandling = WhitespaceHandling.None;

				while (reader.Read())
				{
					if (reader.NodeType.Equals(XmlNodeType.Element))
					{
						if (reader.Name.Equals(XML_KEYPOINT))
						{
							int x = int.Parse(reader.GetAttribute(XML_ATTR_X));
							int y = int.Parse(reader.GetAttribute(XML_ATTR_Y));
							// FV holds the feature vector as numbers joined by ';'.
							string[] str = reader.GetAttribute(XML_ATTR_FV).Split(FV_SEPARATOR);
							double[] f = new double[str.Length];
							for (int i = 0; i < f.Length; i++)
							{
								f[i] = double.Parse(str[i]);
							}
							Keypoint kp = new Keypoint(x, y);
							kp.FV = f;
							keypointList.Add(kp);
						}
						if (reader.Name.Equals(XML_KEYPOINTS))
						{
							this.path = reader.GetAttribute(XML_ATTR_PATH);
							imageWidth = int.Parse(reader.GetAttribute(XML_ATTR_WIDTH));
							imageHeight = int.Parse(reader.GetAttribute(XML_ATTR_HEIGHT));
						}
					}
				}
			}
			catch{}
			finally
			{
				if (reader != null)
				{
					reader.Close();
				}
			}

			keypoints = (Keypoint[])keypointList.ToArray(typeof(Keypoint));
		}

		/// <summary>
		/// Writes one Keypoint element per keypoint, with each FV value in the round-trip 'R'
		/// format. FV[0] is read, so every keypoint needs a non-empty vector; errors are swallowed
		/// and the writer closed, which can leave a partial file.
		/// </summary>
		private void SaveXML(string path)
		{
			XmlTextWriter writer = null;

			try
			{
				writer = new XmlTextWriter(path, System.Text.Encoding.UTF8);
				writer.Formatting = Formatting.Indented;
				writer.WriteStartDocument();
				writer.WriteStartElement(XML_KEYPOINTS);
				writer.WriteAttributeString(XML_ATTR_PATH, this.path);
				writer.WriteAttributeString(XML_ATTR_WIDTH, ImageWidth.ToString());
				writer.WriteAttributeString(XML_ATTR_HEIGHT, ImageHeight.ToString());
				foreach (Keypoint p in keypoints)
				{
					writer.WriteStartElement(XML_KEYPOINT);
					writer.WriteAttributeString(XML_ATTR_X, p.X.ToString());
					writer.WriteAttributeString(XML_ATTR_Y, p.Y.ToString());
					System.Text.StringBuilder sb = new System.Text.StringBuilder(p.FV[0].ToString("R"));
					for (int i = 1; i < p.FV.Length; i++)
					{
						sb.Append(string.Format("{0}{1:R}", FV_SEPARATOR, p.FV[i]));
					}
					writer.WriteAttributeString(XML_ATTR_FV, sb.ToString());
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
				writer.WriteEndDocument();
			}
			catch
			{}
			finally
			{
				if (writer != null)
				{
					writer.Close();
				}
			}
		}
	}
}
