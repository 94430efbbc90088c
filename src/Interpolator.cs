namespace SharpStitch
{
	/// <summary>
	/// Base class that specifies an interpolation mechanism for image pixels.
	/// </summary>
	public abstract class Interpolator
	{
		#region methods
		/// <summary>
		/// Gets the indexed color component from the pixel that is closest to the specified position.
		/// </summary>
		public abstract ushort GetValue(IImage image, int c, float x, float y);

		/// <summary>
		/// Returns the index of the value in a range reflected by a boundary configured bound.
		/// </summary>
		protected int Clamp(int val, int bound)
		{
			// Mirrors the index at the edges: with bound 10, -3 maps to 3 and 12 maps to 9-2=7.
			if (val<0) val = -val;
			if (val>=bound) return (bound-1-(val%bound));
			return val;
		}
		#endregion
	}
}
