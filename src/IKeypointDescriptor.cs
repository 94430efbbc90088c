/*
 * Contract for attaching descriptors to the detected keypoints of an image.
 */
namespace SharpStitch
{
	public interface IKeypointDescriptor
	{
		#region Methods

		Keypoint[] DescribeKeypoints(IImage image, Keypoint[] points);

		#endregion	// Methods
	}
}
