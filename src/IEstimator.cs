/*
 * Contract for fitting a transform to keypoint pairs, reporting the kept pairs and the error.
 */
namespace SharpStitch
{
	public interface IEstimator
	{
		#region Methods

		bool EstimateTransform(KeypointPair[] inputPairs, ref KeypointPair[] outputPairs, Transform transform, ref double error);

		#endregion	// Methods
	}
}
