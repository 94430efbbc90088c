/*
 * Immutable k-d tree node holding one point and its two subtrees; a null child means an empty
 * side. KDTree places points at or below the node's coordinate on the split axis to the left.
 */
namespace SharpStitch
{
    internal sealed class KDNode
    {
        KDPoint point;
        KDNode leftChild;
        KDNode rightChild;

        public KDPoint Point
        {
            get
            {
                return this.point;
            }
        }
        public KDNode LeftChild
        {
            get
            {
                return this.leftChild;
            }
        }
        public KDNode RightChild
        {
            get
            {
                return this.rightChild;
            }
        }

        public KDNode(KDPoint point, KDNode leftChild, KDNode rightChild)
        {
            this.point = point;
            this.leftChild = leftChild;
            this.rightChild = rightChild;
        }
    }
}
