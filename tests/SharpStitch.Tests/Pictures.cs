using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using SharpStitch;

namespace SharpStitch.Tests
{
	/// <summary>
	/// Test pictures made at run time: a textured picture, windows cut from it and views of it
	/// from a camera turning about its vertical axis, saved through IImage.
	/// </summary>
	internal static class Pictures
	{
		public static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "SharpStitch.Tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>
		/// A smooth coloured background with random discs and bars on it, 8-bit values scaled
		/// by 256.
		/// </summary>
		public static IImage Draw(int width, int height, int seed)
		{
			Random random = new Random(seed);
			IImage image = new IImage(width, height, 3);
			for (int c = 0; c < 3; c++)
				for (int y = 0; y < height; y++)
					for (int x = 0; x < width; x++)
						image[c, x, y] = (ushort)(256 * (int)(90 + 40 * Math.Sin(x / 23.0 + c) * Math.Cos(y / 17.0 - c)));

			for (int i = 0; i < width * height / 900; i++)
			{
				int cx = random.Next(width), cy = random.Next(height), r = random.Next(4, 18);
				bool disc = random.Next(2) == 0;
				ushort[] color = { (ushort)(256 * random.Next(256)), (ushort)(256 * random.Next(256)), (ushort)(256 * random.Next(256)) };
				for (int y = Math.Max(0, cy - r); y < Math.Min(height, cy + r); y++)
					for (int x = Math.Max(0, cx - r); x < Math.Min(width, cx + r); x++)
						if (disc ? (x - cx) * (x - cx) + (y - cy) * (y - cy) < r * r : Math.Abs(y - cy) < r * 0.6)
							for (int c = 0; c < 3; c++)
								image[c, x, y] = color[c];
			}
			return image;
		}

		/// <summary>
		/// Saves the columns from x on, with a little noise of their own, as a 24-bit file.
		/// </summary>
		public static string SaveWindow(IImage picture, int x, int width, string path, int seed)
		{
			Random random = new Random(seed);
			IImage window = new IImage(width, picture.Height, 3);
			for (int c = 0; c < 3; c++)
				for (int y = 0; y < picture.Height; y++)
					for (int i = 0; i < width; i++)
						window[c, i, y] = (ushort)(256 * Math.Min(255, Math.Max(0, picture[c, x + i, y] / 256 + random.Next(-2, 3))));
			window.Save(path, false);
			return path;
		}

		/// <summary>
		/// Saves what a camera of focal length f turned by yaw radians sees, when the picture is
		/// the unrolled cylinder or sphere around it at radius f.
		/// </summary>
		public static string SaveView(IImage picture, double yaw, double f, int width, int height, bool spherical, string path)
		{
			IImage view = new IImage(width, height, 3);
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					double dx = x - width / 2;
					double dy = y - height / 2;
					double r = Math.Sqrt(dx * dx + f * f);
					int sx = (int)Math.Round(f * (yaw + Math.Atan(dx / f)));
					int sy = (int)Math.Round((spherical ? f * Math.Atan(dy / r) : f * dy / r) + picture.Height / 2);
					for (int c = 0; c < 3; c++)
						view[c, x, y] = picture[c, sx, sy];
				}
			view.Save(path, false);
			return path;
		}

		/// <summary>
		/// Saves a small RGBA file with one half transparent pixel, which IImage refuses.
		/// </summary>
		public static string SaveRgba(string path)
		{
			using (Bitmap bitmap = new Bitmap(4, 4, PixelFormat.Format32bppArgb))
			{
				bitmap.SetPixel(1, 1, Color.FromArgb(128, 10, 20, 30));
				bitmap.Save(path, ImageFormat.Png);
			}
			return path;
		}

		/// <summary>
		/// Mean difference, in 8-bit levels, between the image and the picture's part from (x, y)
		/// on, where both have pixels; a negative x or y puts the picture that far into the image.
		/// </summary>
		public static double Difference(IImage image, IImage picture, int x, int y)
		{
			int width = Math.Min(image.Width, picture.Width - x);
			int height = Math.Min(image.Height, picture.Height - y);
			double sum = 0;
			for (int c = 0; c < 3; c++)
				for (int j = Math.Max(0, -y); j < height; j++)
					for (int i = Math.Max(0, -x); i < width; i++)
						sum += Math.Abs(image[c, i, j] - picture[c, x + i, y + j]) / 256.0;
			return sum / (3.0 * (width - Math.Max(0, -x)) * (height - Math.Max(0, -y)));
		}
	}
}
