// Stand-in for the FreeImageAPI wrapper, which no package registry serves: only the members that
// IImage calls, handing the work to the native FreeImage library (Debian's libfreeimage3).
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace FreeImageAPI
{
	/// <summary>
	/// Values from FreeImage.h.
	/// </summary>
	public enum FREE_IMAGE_FORMAT
	{
		/// <summary>
		/// Here FREE_IMAGE_FORMAT names only FIF_UNKNOWN, while FreeImage.h lists a value for each
		/// file format; the formats that the native calls return come through as unnamed values.
		/// </summary>
		FIF_UNKNOWN	= -1
	}

	public enum FREE_IMAGE_TYPE
	{
		FIT_BITMAP	= 1,
		FIT_RGB16	= 9
	}

	/// <summary>
	/// FreeImage.h defines more colour types, such as FIC_RGBALPHA; here only FIC_RGB has a name,
	/// so every other colour type reads as an unnamed value.
	/// </summary>
	public enum FREE_IMAGE_COLOR_TYPE
	{
		FIC_RGB		= 2
	}

	/// <summary>
	/// A bitmap is a uint handle; the handles stand for native pointers kept in a table, since a
	/// pointer does not fit into a uint. Handle 0 is the native null.
	/// </summary>
	public sealed class FreeImage
	{
		#region Fields

		private const string LIBRARY = "libfreeimage.so.3";

		private static Hashtable bitmaps = new Hashtable();
		private static uint lastHandle = 0;

		#endregion	// Fields

		#region Methods

		public static uint Load(FREE_IMAGE_FORMAT fif, string filename, int flags)
		{
			return Add(FreeImage_Load(fif, filename, flags));
		}

		public static FREE_IMAGE_FORMAT GetFIFFromFilename(string filename)
		{
			return FreeImage_GetFIFFromFilename(filename);
		}

		public static FREE_IMAGE_COLOR_TYPE GetColorType(uint dib)
		{
			return FreeImage_GetColorType(Get(dib));
		}

		public static uint GetBPP(uint dib)
		{
			return FreeImage_GetBPP(Get(dib));
		}

		public static uint GetWidth(uint dib)
		{
			return FreeImage_GetWidth(Get(dib));
		}

		public static uint GetHeight(uint dib)
		{
			return FreeImage_GetHeight(Get(dib));
		}

		public static IntPtr GetScanLine(uint dib, int scanline)
		{
			return FreeImage_GetScanLine(Get(dib), scanline);
		}

		public static uint AllocateT(FREE_IMAGE_TYPE type, int width, int height, int bpp, uint red_mask, uint green_mask, uint blue_mask)
		{
			return Add(FreeImage_AllocateT(type, width, height, bpp, red_mask, green_mask, blue_mask));
		}

		public static bool Save(FREE_IMAGE_FORMAT fif, uint dib, string filename, int flags)
		{
			return FreeImage_Save(fif, Get(dib), filename, flags);
		}

		public static void Unload(uint dib)
		{
			FreeImage_Unload(Get(dib));
			lock (bitmaps)
			{
				bitmaps.Remove(dib);
			}
		}

		private static uint Add(IntPtr pointer)
		{
			if (pointer == IntPtr.Zero)
				return 0;

			lock (bitmaps)
			{
				lastHandle++;
				bitmaps[lastHandle] = pointer;
				return lastHandle;
			}
		}

		private static IntPtr Get(uint dib)
		{
			lock (bitmaps)
			{
				object pointer = bitmaps[dib];
				return pointer == null ? IntPtr.Zero : (IntPtr)pointer;
			}
		}

		#endregion	// Methods

		#region Native

		[DllImport(LIBRARY)]
		private static extern IntPtr FreeImage_Load(FREE_IMAGE_FORMAT fif, [MarshalAs(UnmanagedType.LPStr)] string filename, int flags);

		[DllImport(LIBRARY)]
		private static extern FREE_IMAGE_FORMAT FreeImage_GetFIFFromFilename([MarshalAs(UnmanagedType.LPStr)] string filename);

		[DllImport(LIBRARY)]
		private static extern FREE_IMAGE_COLOR_TYPE FreeImage_GetColorType(IntPtr dib);

		[DllImport(LIBRARY)]
		private static extern uint FreeImage_GetBPP(IntPtr dib);

		[DllImport(LIBRARY)]
		private static extern uint FreeImage_GetWidth(IntPtr dib);

		[DllImport(LIBRARY)]
		private static extern uint FreeImage_GetHeight(IntPtr dib);

		[DllImport(LIBRARY)]
		private static extern IntPtr FreeImage_GetScanLine(IntPtr dib, int scanline);

		[DllImport(LIBRARY)]
		private static extern IntPtr FreeImage_AllocateT(FREE_IMAGE_TYPE type, int width, int height, int bpp, uint red_mask, uint green_mask, uint blue_mask);

		[DllImport(LIBRARY)]
		private static extern bool FreeImage_Save(FREE_IMAGE_FORMAT fif, IntPtr dib, [MarshalAs(UnmanagedType.LPStr)] string filename, int flags);

		[DllImport(LIBRARY)]
		private static extern void FreeImage_Unload(IntPtr dib);

		#endregion	// Native
	}
}
