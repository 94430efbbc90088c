namespace SharpStitch
{
	/// <summary>
	/// Stores a transformation with the calculated keypoint pairs it is based on.
	/// </summary>
	public sealed class NodeTransform
	{
		#region fields
		ImageNode node;
		KeypointPair[] pairs;
		Transform transform;
		#endregion

		#region properties
		/// <summary>
		/// Gets the image node.
		/// </summary>
		public ImageNode Node
		{
			get {return node;}
		}
		/// <summary>
		/// Gets the keypoint pairs this transformation is based on.
		/// </summary>
		public KeypointPair[] Pairs
		{
			get {return pairs;}
		}
		/// <summary>
		/// Gets the transformation.
		/// </summary>
		public Transform Transform
		{
			get {return transform;}
		}
		#endregion
		
		#region methods
		/// <summary>
		/// Stroes a transformation with its calculated pairs.
		/// </summary>
		public NodeTransform(ImageNode node, KeypointPair[] pairs, Transform transform)
		{
			// Stores the references without validation; node, pairs and transform may be null.
			this.node = node;
			this.pairs = pairs;
			// pairs keeps the keypoint pairs that transform was estimated from.
			this.transform = transform;
		}
		#endregion
	}
}
