using System;

namespace SharpStitch
{
    /// <summary>
    /// A detected point with its descriptor vector fv. Tree axis ordering reads fv, not X and Y.
    /// </summary>
    public class Keypoint : KDPoint, ICloneable, IComparable
    {
        // Keypoint coordinates
        private int x;
        private int y;
        private int imageIndex;

        // For Generating List of Correspondence Points
        private double[] fv;

        // this keypoint's k best keypoints for kdtree initialization.
        private KDPointCollection keypoints;

        public int X
        {
            get
            {
                return this.x;
            }
            set
            {
                this.x = value;
            }
        }

        public int Y
        {
            get
            {
                return this.y;
            }
            set
            {
                this.y = value;
            }
        }

        public int ImageIndex
        {
            get
            {
                return this.imageIndex;
            }
            set
            {
                this.imageIndex = value;
            }
        }

        public double[] FV
        {
            get
            {
                return this.fv;
            }
            set
            {
                this.fv = value;
            }
        }

        public KDPointCollection Keypoints
        {
            get
            {
                return this.keypoints;
            }
            set
            {
                this.keypoints = value;
            }
        }

        // PARAMETERIZED CTOR
        public Keypoint(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// Clone Funtion for the Keypoint Class.
        /// </summary>
        /// <returns>Returns a clone of the original Keypoint</returns>
        public object Clone()
        {
            // The clone shares the same fv array, because assigning an array copies only the
            // reference. The Keypoints collection is not carried over.
            Keypoint clone = new Keypoint(this.x, this.y);

            clone.imageIndex = this.imageIndex;

            if (this.fv != null)
                clone.fv = this.fv;

            clone.axis = this.axis;

            return clone;
        }

        /// <summary>
        /// CompareTo function for the Keypoint Class.
        /// </summary>
        /// <param name="obj">Description of vector to be compared</param>
        /// <returns>-1 if this is less than the specified object; 0 if this is equal and 1 if it is bigger</returns>
        public new int CompareTo(object obj)
        {
            // Keypoint lists IComparable again, so interface calls such as collection sorting map
            // to this method. fv must be set and longer than axis.
            return this.fv[this.axis].CompareTo(((Keypoint)obj).fv[this.axis]);
        }

        public override double GetDimension(int axis)
        {
            // Requires fv to be set and axis to be below its length.
            return this.fv[axis];
        }
    }
}
