/*
 * Typed list of KDPoint values that can be added, read by position and sorted in place.
 */
namespace SharpStitch
{
	using System;
	using System.Collections;

	public class KDPointCollection : CollectionBase
	{
		public void Add( KDPoint point )
		{
			List.Add( point );
		}

		public virtual KDPoint this[int index]
		{
			get{ return (KDPoint)this.List[index]; }
		}

		public void Sort( )
		{
			// Uses the default comparer, so KDPoint items must implement IComparable or
			// ArrayList.Sort throws InvalidOperationException.
			InnerList.Sort( );
		}
	}
}
