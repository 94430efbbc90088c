namespace SharpStitch
{
	/// <summary>
	/// Class used to store constant values for different projection cases.
	/// </summary>
	public enum ProjectionType
	{
		/// <summary>
		/// Cylindrical projection.
		/// </summary>
		Cylindrical,
	
		/// <summary>
		/// Spherical projection.
		/// </summary>
		Spherical,
		
		/// <summary>
		/// No projection.
		/// </summary>
		None
	}
}
