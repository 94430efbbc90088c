/*
 * Base for points stored in the k-d tree: CompareTo orders two points by their coordinate on the
 * axis last set through Axis.
 */
using System;

namespace SharpStitch
{
    public abstract class KDPoint : IComparable
    {
        protected int axis;

        public abstract double GetDimension(int axis);

        public int Axis
        {
            set
            {
                this.axis = value;
            }
        }

        public int CompareTo(object obj)
        {
            return this.GetDimension(this.axis).CompareTo(((KDPoint)obj).GetDimension(this.axis));
        }
    }
}
