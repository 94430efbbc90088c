/*
 * Holds two keypoints, Point1 and Point2, set only by the constructor; correspondence finders
 * produce these and transform estimation maps Point1 onto Point2.
 */
namespace SharpStitch
{
	/// <summary>
	/// Represents a keypoint pair.
	/// </summary>
	public sealed class KeypointPair
	{
		#region fields
		private Keypoint point1;
		private Keypoint point2;
		#endregion

		#region properties
		public Keypoint Point1
		{
			get {return point1;}
		}
		public Keypoint Point2
		{
			get {return point2;}
		}
		#endregion

		#region methods
		public KeypointPair(Keypoint point1, Keypoint point2)
		{
			this.point1 = point1;
			this.point2 = point2;
		}
		#endregion
	}
}
