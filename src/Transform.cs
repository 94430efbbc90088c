using System.Drawing;

namespace SharpStitch
{
	/// <summary>
	/// Base class that specifies a transformation of points in the plane.
	/// </summary>
	public abstract class Transform
	{
		#region fields
		/// <summary>
		/// The layout depends on the subclass: two offsets for a translation, or nine row-major
		/// matrix entries for a projective map.
		/// </summary>
		protected double[] c;	// transformation coefficients
		#endregion

		#region properties
		/// <summary>
		/// Gets the minimum number of keypoint pairs needed to estimate this transformation when using RANSAC.
		/// </summary>
		public abstract int NFit {get;}
		/// <summary>
		/// Gets or sets the transformation coefficients.
		/// </summary>
		public double[] Coefficients
		{
			get {return c;}
			// The array is stored as passed, not copied, so later writes to it by the caller
			// change this transform.
			set {c = value;}
		}
		#endregion

		#region methods/constructors
		// constructors
		public Transform(int coeffCount)
		{
			c = new double[coeffCount];
		}

		/// <summary>
		/// Creates a new Transform object.
		/// </summary>
		public static Transform FromType(TransformType type)
		{
			// Any type not listed in the switch yields null, so callers must check the result.
			Transform transform = null;
			switch(type)
			{
				case TransformType.Translation:
					transform = new TranslationTransform();
					break;
				case TransformType.Projective:
					transform = new ProjectiveTransform();
					break;
			}
			return transform;
		}

		/// <summary>
		/// Estimates transformation coefficients from the given keypoint pairs.
		/// </summary>
		/// <returns>True if succeeded, otherwise false.</returns>
		public abstract bool Estimate(KeypointPair[] pairs);

		/// <summary>
		/// Transforms a point.
		/// </summary>
		public abstract PointF TransformPoint(float x, float y);

		/// <summary>
		/// Returns the inverse of this transformation.
		/// </summary>
		public abstract Transform Inverse();

		/// <summary>
		/// Returns the result of adding the passed transformation onto this one.
		/// </summary>
		public abstract Transform Add(Transform transform);

		/// <summary>
		/// Resets the inner state of this object.
		/// </summary>
		protected void Reset()
		{
			// Sets every coefficient to zero. For a projective transform this is not the identity,
			// so Estimate overwrites the coefficients afterwards.
			for (int i=0; i<c.Length; i++)
				c[i] = 0;
		}
		#endregion
	}
}
