using System;

namespace SharpStitch
{
    /// <summary>
    /// An unexplored region queued during search. It holds the region, its subtree root and that
    /// root's depth, the pivot whose split created it, and the squared distance from the target to
    /// the region.
    /// </summary>
    internal sealed class HREntry : IComparable
    {
        private double distSq;
        private HyperRectangle hr;
        private KDNode node;
        private KDNode nodePivot;
        private int depth;

        public double DistanceSq
        {
            get
            {
                return this.distSq;
            }
        }
        public HyperRectangle HyperRectangle
        {
            get
            {
                return this.hr;
            }
        }
        public KDNode Node
        {
            get
            {
                return this.node;
            }
        }
        public KDNode NodePivot
        {
            get
            {
                return this.nodePivot;
            }
        }
        public int Depth
        {
            get
            {
                return this.depth;
            }
        }

        public HREntry(HyperRectangle hr, KDNode node, int depth, KDNode nodePivot, double distSq)
        {
            this.hr = hr;
            this.node = node;
            this.depth = depth;
            this.nodePivot = nodePivot;
            this.distSq = distSq;
        }

        /// <summary>
        /// Orders by ascending distance, so the closest queued region is taken first.
        /// </summary>
        public int CompareTo(object obj)
        {
            HREntry entry = (HREntry)obj;
            if (this.distSq < entry.distSq)
                return -1;
            else if (this.distSq > entry.distSq)
                return 1;
            else
                return 0;
        }
    }
}
