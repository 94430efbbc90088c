/*
 * Holds an image as separate 16-bit planes, each an [x, y] array, and moves it to and from files
 * through FreeImage. Load always fills three planes (R, G, B) from 24-, 48- or 96-bit RGB files
 * and widens every sample to the 0..65535 range. Save accepts one, three or four planes and
 * narrows them to 24 or 48 bits, using a fourth plane as coverage that blends toward
 * ColorBackground. Width and Height are read from plane 0, so every plane is taken to share its
 * size.
 */
using System;
using System.Drawing;
using FreeImageAPI;

namespace SharpStitch
{
	public sealed class IImage
	{
		/// <summary>
		/// One array per plane, indexed [x, y]; Allocate replaces it whole, so Load discards
		/// earlier contents and can change the size.
		/// </summary>
		private ushort[][,] data;
		/// <summary>
		/// Colour that Save blends toward where the fourth plane is below full; it is held as 8-bit
		/// and multiplied by 256 at save time.
		/// </summary>
		private Color colBackground = Color.Black;

		public int Width
		{
			get
			{
				return data[0].GetLength(0);
			}
		}

		public int Height
		{
			get
			{
				return data[0].GetLength(1);
			}
		}

		public int Planes
		{
			get
			{
				return data.Length;
			}
		}

		public Color ColorBackground
		{
			get
			{
				return colBackground;
			}
			set
			{
				colBackground = value;
			}
		}

		public ushort this[int c, int x, int y]
		{
			get
			{
				return data[c][x, y];
			}
			set
			{
				data[c][x, y] = value;
			}
		}

		/// <summary>
		/// Two-index form reads and writes plane 0 only.
		/// </summary>
		public ushort this[int x, int y]
		{
			get
			{
				return data[0][x, y];
			}
			set
			{
				data[0][x, y] = value;
			}
		}

		public IImage(int width, int height, int planes)
		{
			Allocate(width, height, planes);
		}

		public IImage(string path)
		{
			Load(path);
		}

		/// <summary>
		/// Throws after unloading the bitmap when the file is not RGB or its depth is not 24, 48 or
		/// 96 bits; the planes are left as they were, because Allocate runs only after both checks.
		/// </summary>
		public unsafe void Load(string path)
		{
			uint bmp = FreeImage.Load(FreeImage.GetFIFFromFilename(path), path, 0);

			if (FreeImage.GetColorType(bmp) != FREE_IMAGE_COLOR_TYPE.FIC_RGB)
			{
				FreeImage.Unload(bmp);
				throw new Exception("Unsupported color format.");
			}
			
			uint bpp = FreeImage.GetBPP(bmp);
			if (bpp != 24 && bpp != 48 && bpp != 96)
			{
				FreeImage.Unload(bmp);
				throw new Exception("Unsupported bit depth");
			}
			int width	= (int)FreeImage.GetWidth(bmp);
			int height	= (int)FreeImage.GetHeight(bmp);
			int x		= 0;
			int y		= 0;
			Allocate(width, height, 3);
			
			if (bpp == 24)
			{
				byte *row = null;
	
				for (y = 0; y < height; y++)
				{
					// FreeImage stores scanlines bottom-up, so scanline height - y - 1 becomes row
					// y and y = 0 is the top of the picture.
					row = (byte*)FreeImage.GetScanLine(bmp, height - y - 1).ToPointer();
					for (x = 0; x < width; x++)
					{
						// 8-bit pixels lie in B, G, R order; each byte is multiplied by 256, so
						// 255 becomes 65280, not 65535.
						data[0][x, y] = (ushort)(row[2] * 256);
						data[1][x, y] = (ushort)(row[1] * 256);
						data[2][x, y] = (ushort)(row[0] * 256);
	
						row += 3;
					}
				}
			}
			else if (bpp == 48)
			{
				byte *row = null;
	
				for (y = 0; y < height; y++)
				{
					row = (byte*)FreeImage.GetScanLine(bmp, height - y - 1).ToPointer();
					for (x = 0; x < width; x++)
					{
						// 16-bit samples are little-endian in R, G, B order: bytes 0x34 then 0x12
						// give 0x1234.
						data[0][x, y] = (ushort)((row[1] << 8) + row[0]);
						data[1][x, y] = (ushort)((row[3] << 8) + row[2]);
						data[2][x, y] = (ushort)((row[5] << 8) + row[4]);
						
						row += 6;
					}
				}
			}
			else
			{
				// 96 bpp - float
				byte[]	readerCache	= new byte[4];
				float	r			= 0;
				float	g			= 0;
				float	b			= 0;
	
				byte *row = null;
	
				for (y = 0; y < height; y++)
				{
					row = (byte*)FreeImage.GetScanLine(bmp, height - y - 1).ToPointer();
					for (x = 0; x < width; x++)
					{
						// R
						readerCache[0] = row[0];
						readerCache[1] = row[1];
						readerCache[2] = row[2];
						readerCache[3] = row[3];
						// BitConverter reads each 4-byte group as a float in the machine's byte
						// order.
						r = BitConverter.ToSingle(readerCache, 0);
						// G
						readerCache[0] = row[4];
						readerCache[1] = row[5];
						readerCache[2] = row[6];
						readerCache[3] = row[7];
						g = BitConverter.ToSingle(readerCache, 0);
						// B
						readerCache[0] = row[8];
						readerCache[1] = row[9];
						readerCache[2] = row[10];
						readerCache[3] = row[11];
						b = BitConverter.ToSingle(readerCache, 0);
						
						// Floats are scaled so 1.0 maps to 65535; values outside 0..1 are
						// clamped before the cast.
						data[0][x, y] = (ushort)Math.Round(Math.Min(Math.Max(r, 0), 1) * ushort.MaxValue);
						data[1][x, y] = (ushort)Math.Round(Math.Min(Math.Max(g, 0), 1) * ushort.MaxValue);
						data[2][x, y] = (ushort)Math.Round(Math.Min(Math.Max(b, 0), 1) * ushort.MaxValue);
	
						row += 12;
					}
				}
			}

			FreeImage.Unload(bmp);
		}
		
		/// <summary>
		/// Plane counts of 2 or above 4 are rejected; 1 plane writes grey, 3 write colour, 4 blend
		/// the colour planes with the background by the fourth. bpp48 picks a 16-bit-per-channel
		/// RGB bitmap over an 8-bit one, and the file format follows the extension of path.
		/// </summary>
		public unsafe void Save(string path, bool bpp48)
		{
			if (Planes == 2 || Planes > 4)
			{
				throw new SharpStitchException("Incorrect number of planes.");
			}
			
			int width			= Width;
			int height			= Height;
			int x				= 0;
			int y				= 0;
	
			FREE_IMAGE_TYPE		type	= bpp48 ? FREE_IMAGE_TYPE.FIT_RGB16 :	FREE_IMAGE_TYPE.FIT_BITMAP;
			int					bpp		= bpp48 ? 48 :							24;
			uint				bmp		= FreeImage.AllocateT(type, width, height, bpp, 0, 0, 0);
			
			int r			= 0;
			int g			= 0;
			int b			= 0;
			int red			= colBackground.R * 256;
			int green		= colBackground.G * 256;
			int blue		= colBackground.B * 256;
			double f		= 0;
			double omf		= 0;
			byte* row		= null;
			
			int v			= 0;
			if (bpp48 == true)
			{
				if (Planes == 4)
				{
					for (y = 0; y < height; y++)
					{
						row = (byte*)FreeImage.GetScanLine(bmp, height - 1 - y).ToPointer();
						for (x = 0; x < width; x++)
						{
							r = data[0][x, y];
							g = data[1][x, y];
							b = data[2][x, y];
							// Fourth plane as a fraction 0..1: 65535 keeps the pixel and 0 gives
							// the background; f of about 0.5 with r = 60000 and background R = 255
							// (65280) yields about 62640.
							f = data[3][x, y] / (double)ushort.MaxValue;
							omf = 1 - f;
							r = (int)Math.Round(f * r + omf * red);
							g = (int)Math.Round(f * g + omf * green);
							b = (int)Math.Round(f * b + omf * blue);
							// Each 16-bit value is split into low then high byte in memory; b - (b
							// >> 8 << 8) is the low byte, so 0x1234 writes 0x34 then 0x12.
							row[5] = (byte)(b >> 8);
							row[4] = (byte)(b - (b >> 8 << 8));
							row[3] = (byte)(g >> 8);
							row[2] = (byte)(g - (g >> 8 << 8));
							row[1] = (byte)(r >> 8);
							row[0] = (byte)(r - (r >> 8 << 8));
							row += 6;
						}
					}
				}
				else if (Planes == 3)
				{
					for (y = 0; y < height; y++)
					{
						row = (byte*)FreeImage.GetScanLine(bmp, height - 1 - y).ToPointer();
						for (x = 0; x < width; x++)
						{
							r = data[0][x, y];
							g = data[1][x, y];
							b = data[2][x, y];
							row[5] = (byte)(b >> 8);
							row[4] = (byte)(b - (b >> 8 << 8));
							row[3] = (byte)(g >> 8);
							row[2] = (byte)(g - (g >> 8 << 8));
							row[1] = (byte)(r >> 8);
							row[0] = (byte)(r - (r >> 8 << 8));
							row += 6;
						}
					}
				}
				else
				{
					// 1 channel - Greyscale
					for (y = 0; y < height; y++)
					{
						row = (byte*)FreeImage.GetScanLine(bmp, height - 1 - y).ToPointer();
						for (x = 0; x < width; x++)
						{
							v = data[0][x, y];
							row[5] = (byte)(v >> 8);
							row[4] = (byte)(v - (v >> 8 << 8));
							// The grey value is copied into all three channels.
							row[3] = row[5];
							row[2] = row[4];
							row[1] = row[5];
							row[0] = row[4];
							row += 6;
						}
					}
				}
			}
			else
			{
				// 24 bpp
				if (Planes == 4)
				{
					for (y = 0; y < height; y++)
					{
						row = (byte*)FreeImage.GetScanLine(bmp, height - 1 - y).ToPointer();
						for (x = 0; x < width; x++)
						{
							f	= data[3][x, y] / (double)ushort.MaxValue;
							omf	= 1 - f;
							r	= (int)Math.Round(f * data[0][x, y] + omf * red);
							g	= (int)Math.Round(f * data[1][x, y] + omf * green);
							b	= (int)Math.Round(f * data[2][x, y] + omf * blue);
							// Dividing by 256 keeps the high byte, the reverse of the factor Load
							// applies to 8-bit input.
							row[2] = (byte)(r / 256);
							row[1] = (byte)(g / 256);
							row[0] = (byte)(b / 256);
							row += 3;
						}
					}
				}
				else if (Planes == 3)
				{
					for (y = 0; y < height; y++)
					{
						row = (byte*)FreeImage.GetScanLine(bmp, height - 1 - y).ToPointer();
						for (x = 0; x < width; x++)
						{
							row[2] = (byte)(data[0][x, y] / 256);
							row[1] = (byte)(data[1][x, y] / 256);
							row[0] = (byte)(data[2][x, y] / 256);
							row += 3;
						}
					}
				}
				else
				{
					// 1 channel - Greyscale
					for (y = 0; y < height; y++)
					{
						row = (byte*)FreeImage.GetScanLine(bmp, height - 1 - y).ToPointer();
						for (x = 0; x < width; x++)
						{
							row[2] = (byte)(data[0][x, y] / 256);
							row[1] = row[2];
							row[0] = row[2];
							row += 3;
						}
					}
				}
			}
			FREE_IMAGE_FORMAT format = FreeImage.GetFIFFromFilename(path);
			FreeImage.Save(format, bmp, path, 0);
			FreeImage.Unload(bmp);
		}

		private void Allocate(int width, int height, int planes)
		{
			// New planes start at zero, which Save's four-plane path reads as pure background.
			data = new ushort[planes][,];
			for (int i = 0; i < data.Length; i++)
			{
				data[i] = new ushort[width, height];
			}
		}
	}
}
