/*
 * Contract for drawing one node's image into an inclusive region of a canvas.
 */
namespace SharpStitch
{
	public interface IBlender
	{
		#region Methods

		void Blend(IImage canvas, int offsetX, int offsetY, int xStart, int yStart, int xEnd, int yEnd, IImage image, Projection simpleTransform, Transform transform, Interpolator interpolator);

		#endregion	// Methods
	}
}
