/*
 * Contract for matching keypoints between two image nodes into pairs.
 */
namespace SharpStitch
{
	public interface ICorrespondenceFinder
	{
		#region Methods
		
		KeypointPair[] GetPairs(ImageNode node1, ImageNode node2);

		#endregion	// Methods
	}
}
