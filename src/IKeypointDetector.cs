/*
 * Contract for finding keypoints in an image.
 */
namespace SharpStitch
{
	public interface IKeypointDetector
	{
		#region Methods

		Keypoint[] GetPoints(IImage input);
		
		#endregion	// Methods
	}
}
