/*
 * Counts the feature matches from one image to the image at ImageIndex.
 */
using System;

namespace SharpStitch
{
	public sealed class MatchingNode : IComparable
	{
		private int matches;
		private int imageIndex;

		public int Matches
		{
			get
			{
				return matches;
			}
			set
			{
				matches = value;
			}
		}

		public int ImageIndex
		{
			get
			{
				return imageIndex;
			}
		}

		public MatchingNode(int imageIndex)
		{
			this.imageIndex = imageIndex;
		}

		public int CompareTo(object obj)
		{
			// The comparison is negated, so Array.Sort puts the most matches first.
			return -matches.CompareTo(((MatchingNode)obj).matches);
		}
	}
}
