/*
 * Axis-aligned box in k dimensions that starts unbounded on every axis and is narrowed by Cut as
 * the k-d search descends.
 */
using System;

namespace SharpStitch
{
    internal sealed class HyperRectangle : ICloneable
    {
        private double[] min;
        private double[] max;

        public HyperRectangle(int k)
        {
            this.min = new double[k];
            this.max = new double[k];
            for (int i = 0; i < k; i++)
            {
                this.min[i] = Double.MinValue;
                this.max[i] = Double.MaxValue;
            }
        }

        public double GetMin(int axis)
        {
            return this.min[axis];
        }

        public double GetMax(int axis)
        {
            return this.max[axis];
        }

        /// <summary>
        /// Splits at position along axis: this box keeps the lower part, its maximum becoming
        /// position, and the returned copy holds the upper part, its minimum becoming position.
        /// Both include the boundary, and since this box changes in place, callers holding it see
        /// it shrink.
        /// </summary>
        public HyperRectangle Cut(int axis, double position)
        {
            int k = this.min.Length;
            HyperRectangle newHr = (HyperRectangle)this.Clone();
            for (int i = 0; i < k; i++)
            {
                newHr.min[i] = min[i];
                newHr.max[i] = max[i];
            }
            this.max[axis] = position;
            newHr.min[axis] = position;
            return newHr;
        }

        public object Clone()
        {
            HyperRectangle newHr = new HyperRectangle(this.min.Length);
            for (int i = 0; i < this.min.Length; i++)
            {
                newHr.min[i] = min[i];
                newHr.max[i] = max[i];
            }
            return newHr;
        }
    }
}
