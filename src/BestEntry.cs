/*
 * Pairs a k-d tree node with its squared distance to a search target, so that sorted lists of
 * candidates order by distance, nearest first.
 */
using System;

namespace SharpStitch
{
    internal sealed class BestEntry : IComparable
    {
        private double distSq;
        private KDNode neighbor;

        public double DistanceSq
        {
            get
            {
                return this.distSq;
            }
        }
        public KDNode Neighbor
        {
            get
            {
                return this.neighbor;
            }
        }

        public BestEntry(KDNode neighbor, double distSq)
        {
            this.neighbor = neighbor;
            this.distSq = distSq;
        }

        /// <summary>
        /// Two entries are equal when they wrap the same node object, whatever their distances. An
        /// argument of any other type makes the cast throw.
        /// </summary>
        public static new bool Equals(object obj1, object obj2)
        {
            BestEntry entry1 = (BestEntry)obj1;
            BestEntry entry2 = (BestEntry)obj2;
            return entry1.Neighbor.Equals(entry2.Neighbor);
        }

        public int CompareTo(object obj)
        {
            BestEntry entry = (BestEntry)obj;
            if (this.distSq < entry.distSq)
            {
                return -1;
            }
            else if (this.distSq > entry.distSq)
            {
                return 1;
            }
            return 0;
        }
    }
}
