/*
 * Builds a k-d tree over points with k coordinates and answers approximate q-nearest-neighbour
 * queries. Construction splits recursively at the median, cycling the axis with depth. A query
 * descends toward the target and queues each skipped far region in a distance-sorted list. After
 * every descent it revisits the closest queued region while a shared step budget lasts. Candidates
 * collect in a sorted list capped at q, which becomes the result.
 */
using System;

namespace SharpStitch
{
    public sealed class KDTree
    {
        private int k;
        KDNode root;

        public KDTree(KDPointCollection points, int k)
        {
            this.k = k;
            this.root = this.Create(points, 0);
        }

        /// <summary>
        /// Returns up to q points, nearest first. searchSteps bounds both the number of queued
        /// regions followed and how many stay queued.
        /// </summary>
        public KDPointCollection NearestNeighbor(KDPoint target, int q, int searchSteps)
        {
            HyperRectangle hr = new HyperRectangle(this.k);
            SortedLimitedList best = new SortedLimitedList(q);
            SortedLimitedList searchHr = new SortedLimitedList(searchSteps);
            double ignore = 0;
            // A tree built from no points has no root and finds nothing.
            if (this.root != null)
                this.NearestNeighbor(this.root, 0, best, q, target, hr, Int32.MaxValue, ref ignore, searchHr, ref searchSteps);
            KDPointCollection ret = new KDPointCollection();
            foreach (BestEntry be in best)
            {
                ret.Add(be.Neighbor.Point);
            }
            return ret;
        }

        public double GetSquaredDistance(KDPoint point1, KDPoint point2)
        {
            // A missing point counts as infinitely far, so it sorts after every real one.
            if (point1 == null || point2 == null)
                return Double.MaxValue;

            double distSq = 0;
            double gap = 0;
            for (int i = 0; i < this.k; i++)
            {
                gap = (point1.GetDimension(i) - point2.GetDimension(i));
                distSq += gap * gap;
            }
            return distSq;
        }

        private KDNode Create(KDPointCollection points, int depth)
        {
            if (points == null || points.Count == 0)
                return null;

            // With k = 2, depth 0 splits on axis 0, depth 1 on axis 1 and depth 2 on axis 0 again.
            int axis = depth % this.k;
            KDPointCollection pl = new KDPointCollection();
            KDPointCollection pr = new KDPointCollection();
            KDPoint med = this.SplitPoints(points, axis, ref pl, ref pr);

            KDNode node = new KDNode(med, Create(pl, depth + 1), Create(pr, depth + 1));

            return node;
        }

        /// <summary>
        /// Every visited node is added to best, which the public method reads instead of the
        /// returned node. distanceSq receives the smallest squared distance this call settled on,
        /// or Double.MaxValue when it found none. hr is the region of source's subtree and is
        /// narrowed in place.
        /// </summary>
        private KDNode NearestNeighbor(KDNode source, int depth, SortedLimitedList best, int q, KDPoint target, HyperRectangle hr, double maxDistSq, ref double distanceSq, SortedLimitedList searchHr, ref int searchSteps)
        {
            distanceSq = Double.MaxValue;

            KDNode pivot = source;
            best.Add(new BestEntry(pivot, GetSquaredDistance(target, source.Point)));

            int axis = depth % this.k;
            HyperRectangle leftHr = hr;
            // Cut leaves hr as the lower half and returns the upper half, so leftHr and hr are the
            // same narrowed object.
            HyperRectangle rightHr = hr.Cut(axis, pivot.Point.GetDimension(axis));

            HyperRectangle nearHr = null;
            HyperRectangle farHr = null;
            KDNode nearNode = null;
            KDNode farNode = null;
            // A target exactly on the split plane goes left, the side where SplitPoints also puts
            // ties.
            if (target.GetDimension(axis) <= pivot.Point.GetDimension(axis))
            {
                nearHr = leftHr;
                farHr = rightHr;
                nearNode = pivot.LeftChild;
                farNode = pivot.RightChild;
            }
            else
            {
                nearHr = rightHr;
                farHr = leftHr;
                nearNode = pivot.RightChild;
                farNode = pivot.LeftChild;
            }

            KDNode tempResult = null;
            double localMinDistSq = 0;

            // The far side is queued before descending, keyed by its distance to the target so the
            // closest unexplored region is popped first; the queue holds at most searchSteps
            // entries and drops the farthest.
            searchHr.Add(new HREntry(farHr, farNode, depth + 1, pivot, this.GetDistanceSq(farHr, target)));

            if (nearNode == null)
            {
                localMinDistSq = Double.MaxValue;
            }
            else
            {
                tempResult = NearestNeighbor(nearNode, depth + 1, best, q, target, nearHr, maxDistSq, ref localMinDistSq, searchHr, ref searchSteps);
            }

            // Once q candidates exist, the q-th best distance is the pruning radius; until then
            // nothing is pruned.
            if (best.Count >= q)
            {
                maxDistSq = ((BestEntry)best[q - 1]).DistanceSq;
            }
            else
            {
                maxDistSq = Double.MaxValue;
            }

            // Takes the closest queued region overall, which may belong to a different node than
            // this one and so lie at another depth.
            int farDepth = depth + 1;
            if (searchHr.Count > 0)
            {
                HREntry entry = (HREntry)searchHr[0];
                searchHr.RemoveAt(0);
                farHr = entry.HyperRectangle;
                farNode = entry.Node;
                farDepth = entry.Depth;
                pivot = entry.NodePivot;
            }

            // searchSteps is shared by reference across the whole recursion, so every region
            // followed spends from one budget. A region farther than the pruning radius is
            // skipped.
            if (--searchSteps > 0 && this.HasIntersection(farHr, target, maxDistSq))
            {
                double geoDistSq = this.GetSquaredDistance(pivot.Point, target);

                if (geoDistSq < localMinDistSq)
                {
                    tempResult = pivot;
                    localMinDistSq = geoDistSq;
                    maxDistSq = localMinDistSq;
                }

                double farMinDistSq = 0;
                KDNode tempResult2 = null;
                if (farNode == null)
                {
                    farMinDistSq = Double.MaxValue;
                }
                else
                {
                    tempResult2 = NearestNeighbor(farNode, farDepth, best, q, target, farHr, maxDistSq, ref farMinDistSq, searchHr, ref searchSteps);
                }

                if (farMinDistSq < localMinDistSq)
                {
                    tempResult = tempResult2;
                    localMinDistSq = farMinDistSq;
                }
            }

            distanceSq = localMinDistSq;
            return tempResult;
        }

        /// <summary>
        /// Sets each point's Axis, sorts the points and takes the one at index Count / 2 as median.
        /// Other points with a coordinate at or below the median's go left, the rest right. For
        /// values 1, 3, 3, 5 one 3 is the median, 1 and the other 3 go left, and 5 goes right.
        /// </summary>
        private KDPoint SplitPoints(KDPointCollection points, int axis, ref KDPointCollection pointsLeft, ref KDPointCollection pointsRight)
        {
            foreach (KDPoint point in points)
            {
                point.Axis = axis;
            }
            points.Sort();
            KDPoint median = points[points.Count >> 1];
            double value = median.GetDimension(axis);

            foreach (KDPoint point in points)
            {
                if (!point.Equals(median))
                {
                    if (point.GetDimension(axis) <= value)
                    {
                        pointsLeft.Add(point);
                    }
                    else
                    {
                        pointsRight.Add(point);
                    }
                }
            }

            return median;
        }

        /// <summary>
        /// Squared distance from point to the nearest point of the box, found by clamping each
        /// coordinate into [min, max], so a point inside gives 0. With x in [0, 4] and y unbounded,
        /// point (6, 1) is nearest (4, 1), giving 4.
        /// </summary>
        private double GetDistanceSq(HyperRectangle hr, KDPoint point)
        {
            double nearest = 0;
            double distSq = 0;
            double gap = 0;
            double min = 0;
            double max = 0;
            double pointDim = 0;
            for (int i = 0; i < this.k; i++)
            {
                pointDim = point.GetDimension(i);
                min = hr.GetMin(i);
                max = hr.GetMax(i);
                nearest = 0;
                if (pointDim <= min)
                {
                    nearest = min;
                }
                else if (pointDim < max)
                {
                    nearest = pointDim;
                }
                else
                {
                    nearest = max;
                }
                gap = (pointDim - nearest);
                distSq += gap * gap;
            }
            return distSq;
        }

        /// <summary>
        /// Same nearest-point distance as GetDistanceSq, tested against radiusSq; a box exactly at
        /// the radius still counts as intersecting.
        /// </summary>
        private bool HasIntersection(HyperRectangle hr, KDPoint point, double radiusSq)
        {
            double distSq = 0;
            for (int i = 0; i < this.k; i++)
            {
                double nearest = 0;
                double p = point.GetDimension(i);
                if (p <= hr.GetMin(i))
                {
                    nearest = hr.GetMin(i);
                }
                else if (p < hr.GetMax(i))
                {
                    nearest = p;
                }
                else
                {
                    nearest = hr.GetMax(i);
                }

                double gap = (nearest - p);
                distSq += gap * gap;
            }
            return distSq <= radiusSq;
        }
    }
}
