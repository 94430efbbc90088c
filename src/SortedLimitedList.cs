/*
 * ArrayList kept in ascending CompareTo order and never longer than the capacity given to its
 * constructor.
 */
using System;
using System.Collections;

namespace SharpStitch
{
    internal sealed class SortedLimitedList : ArrayList
    {
        private int max;

        public SortedLimitedList(int capacity)
            : base(capacity)
        {
            this.max = capacity;
        }

        /// <summary>
        /// Entries comparing greater or equal shift right, so obj lands before its equals; returns
        /// its index, or -1 past capacity. With capacity 3 holding 1, 4, 7, adding 5 drops 7,
        /// leaving 1, 4, 5.
        /// </summary>
        public override int Add(object obj)
        {
            int j = this.Count;
            while (j > 0 && ((IComparable)base[j - 1]).CompareTo(obj) >= 0)
            {
                if (j < this.max)
                {
                    this.Set(j, base[j - 1]);
                }
                j--;
            }
            if (j < this.max)
            {
                this.Set(j, obj);
            }
            else
            {
                j = -1;
            }
            return j;
        }

        private void Set(int idx, object obj)
        {
            if (idx < this.Count)
            {
                base[idx] = obj;
            }
            else if (idx == this.Count)
            {
                base.Add(obj);
            }
        }
    }
}
