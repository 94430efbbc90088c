/*
 * Detects keypoints as local maxima of a box-filter Hessian determinant response. GetPoints builds
 * an integral image and has Filter compute the response at one filter size from constant-time box
 * sums. It keeps points above the threshold that beat every neighbour in a square window and
 * returns the strongest ones, strongest first.
 */
using System;
using System.Collections;

namespace SharpStitch
{
    public sealed class SurfKeypointDetector : IKeypointDetector
    {
        private const int BORDER = 5;
        private const int TRESHOLD = 1000000;
        private const int NONMAX_RADIUS = 4;
        private const int BESTPOINTS = 5000;

        private int treshold = TRESHOLD;
        private int nonmaxRadius = NONMAX_RADIUS;
        private int bestPoints = BESTPOINTS;

        public int Treshold
        {
            get
            {
                return this.treshold;
            }
            set
            {
                // Held to 100000 through 10000000; NonmaxRadius is held to 1 through 10 and
                // BestPoints to 100 through 100000.
                this.treshold = Math.Min(Math.Max(value, 100000), 10000000);
            }
        }

        public int NonmaxRadius
        {
            get
            {
                return this.nonmaxRadius;
            }
            set
            {
                this.nonmaxRadius = Math.Min(Math.Max(value, 1), 10);
            }
        }

        public int BestPoints
        {
            get
            {
                return this.bestPoints;
            }
            set
            {
                this.bestPoints = Math.Min(Math.Max(value, 100), 100000);
            }
        }

        public Keypoint[] GetPoints(IImage input)
        {
            ArrayList detected = new ArrayList();

            int width = input.Width;
            int height = input.Height;
            int x = 0;
            int y = 0;

            // Making integral image.
            int[,] integral = new int[width, height];
            // After the row pass and then the column pass, integral[x, y] is the sum of input over
            // columns 0 to x and rows 0 to y.
            for (y = 0; y < height; y++)
            {
                integral[0, y] = input[0, y];
                for (x = 1; x < width; x++)
                {
                    integral[x, y] = input[x, y] + integral[x - 1, y];
                }
            }

            for (x = 0; x < width; x++)
            {
                for (y = 1; y < height; y++)
                {
                    integral[x, y] += integral[x, y - 1];
                }
            }

            int[,] det = new int[width, height];

            // 9 is the filter size s; with BORDER 5 every box Filter reads stays inside the image,
            // since its lowest index is x - 5.
            Filter(integral, det, width, height, 9);

            // FIND MAXIMA
            int strength = 0;

            for (y = BORDER; y < height - BORDER; y++)
            {
                for (x = BORDER; x < width - BORDER; x++)
                {
                    // Border cells of det are never written by Filter, so the scan stays inside
                    // BORDER as well. A window wider than BORDER reads the edge cells instead of
                    // the cells beyond them; being zero, they never beat a candidate.
                    strength = det[x, y];
                    if (strength >= this.treshold)
                    {
                        bool isMaximum = true;
                        for (int dy = -this.nonmaxRadius; dy <= this.nonmaxRadius && isMaximum; dy++)
                        {
                            for (int dx = -this.nonmaxRadius; dx <= this.nonmaxRadius; dx++)
                            {
                                // A candidate must exceed every neighbour strictly, so two
                                // adjacent equal peaks both drop out.
                                if ((dx != 0 || dy != 0) && strength <= det[Math.Min(Math.Max(x + dx, 0), width - 1), Math.Min(Math.Max(y + dy, 0), height - 1)])
                                {
                                    isMaximum = false;
                                    break;
                                }
                            }
                        }
                        if (isMaximum)
                        {
                            detected.Add(new SurfKeypoint(new Keypoint(x, y), strength));
                        }
                    }
                }
            }

            // SurfKeypoint compares by negated strength, so sorting puts the strongest first and
            // the copy below keeps the best.
            detected.Sort();

            Keypoint[] keypoints = new Keypoint[Math.Min(this.bestPoints, detected.Count)];
            for (int i = 0; i < keypoints.Length; i++)
            {
                keypoints[i] = ((SurfKeypoint)detected[i]).Keypoint;
            }
            return keypoints;
        }

        /// <summary>
        /// For s = 9 the radii are r1 = 4, r2 = 1, r3 = 2, r4 = 3 and s2 = 81. dyy compares three
        /// boxes of 3 columns by 5 rows side by side along x, the middle one weighted -2; dxx is
        /// the same pattern run along y. dxy sums four 3 by 3 quadrants with signs +, -, -, +,
        /// skipping the pixel's row and column.
        /// </summary>
        private void Filter(int[,] ii, int[,] dest, int width, int height, int s)
        {
            int r1 = s - 1 >> 1;
            int r2 = s / 3 >> 1;
            int r3 = s - 5 >> 1;
            int r4 = s - 3 >> 1;
            int s2 = s * s;

            int x = 0, y = 0;
            int dxx = 0, dyy = 0, dxy = 0;
            for (y = BORDER; y < height - BORDER; y++)
            {
                for (x = BORDER; x < width - BORDER; x++)
                {
                    dyy = (this.GetSum(ii, x - r1, y - r3, x - r2 - 1, y + r3) - 2 * this.GetSum(ii, x - r2, y - r3, x + r2, y + r3) + this.GetSum(ii, x + r2 + 1, y - r3, x + r1, y + r3)) / s2;
                    dxx = (this.GetSum(ii, x - r3, y - r1, x + r3, y - r2 - 1) - 2 * this.GetSum(ii, x - r3, y - r2, x + r3, y + r2) + this.GetSum(ii, x - r3, y + r2 + 1, x + r3, y + r1)) / s2;
                    dxy = (this.GetSum(ii, x - r4, y - r4, x - 1, y - 1) - this.GetSum(ii, x + 1, y - r4, x + r4, y - 1) - this.GetSum(ii, x - r4, y + 1, x - 1, y + r4) + this.GetSum(ii, x + 1, y + 1, x + r4, y + r4)) / s2;
                    // Response is dxx times dyy minus the square of 0.9 times dxy; the division by
                    // 81 above is integer, so small sums truncate to 0.
                    dest[x, y] = (int)Math.Round(dxx * dyy - Math.Pow(0.9 * dxy, 2));
                }
            }
        }

        /// <summary>
        /// Sum over the inclusive rectangle (x1, y1) to (x2, y2) from four integral-image reads; x1
        /// and y1 must be at least 1, since the corner read is one cell above and to the left.
        /// </summary>
        private int GetSum(int[,] ii, int x1, int y1, int x2, int y2)
        {
            --x1;
            --y1;
            return ii[x2, y2] + ii[x1, y1] - ii[x2, y1] - ii[x1, y2];
        }

        private int Clamp(int val, int bound)
        {
            if (val < 0)
                val = -val;

            if (val >= bound)
                return (bound - 1) - (val % bound);
            else
                return val;
        }
    }

    /// <summary>
    /// Wraps a detected keypoint with its response so the list can be sorted by strength.
    /// </summary>
    internal sealed class SurfKeypoint : IComparable
    {
        private Keypoint keypoint;
        private int strength;

        public Keypoint Keypoint
        {
            get
            {
                return this.keypoint;
            }
        }

        public SurfKeypoint(Keypoint keypoint, int strength)
        {
            this.keypoint = keypoint;
            this.strength = strength;
        }

        public int CompareTo(object obj)
        {
            return -this.strength.CompareTo(((SurfKeypoint)obj).strength);
        }
    }
}
