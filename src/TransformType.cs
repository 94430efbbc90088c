namespace SharpStitch
{
	/// <summary>
	/// Class used to store constant values for different transform types.
	/// </summary>
	public enum TransformType
	{
		/// <summary>
		/// Simple translation transform. This type of transform can be used
		/// for tripod-taken images.
		/// </summary>
		Translation,
		
		/// <summary>
		/// Projective transform.
		/// </summary>
		Projective
	}
}
