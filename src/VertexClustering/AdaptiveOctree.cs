using System;
using OpenTK;
using System.Collections.Generic;

namespace MeshView.MeshDecimation.VertexClustering
{
    /// <summary>
    /// Octree stored as parallel lists indexed by node id; node 0 is the root and node n's eight
    /// children sit at Children[8n] to Children[8n + 7], with -1 for none.
    /// </summary>
    public class AdaptiveOctree
    {
        List<bool> IsInternal;
        List<int> Parent;
        List<int> Children;
        List<double> NodeErrors;

        MinHeap<int> Queue;
        /// <summary>
        /// Used both to widen the root cube and as the distance below which two vertices count as
        /// the same point.
        /// </summary>
        public float FloatingPointTolerance { get; set; } = 0.00001f;

        /// <summary>
        /// Half the side of the root cube, which spans -Max to +Max on every axis.
        /// </summary>
        public float Max { get; private set; }
        public float Size { get { return 2 * Max; } }
        public Vector3 Corner { get; private set; }

        //Delegates are needed for more flexibility.
        //This way "AdaptiveOctree" doesn't need to depend on "WedgeScene".
        public Func<int, Vector3> GetVertex { get; set; }
        /// <summary>
        /// Called with a vertex id and the node id it was placed in.
        /// </summary>
        public Action<int, int> SetVertex { get; set; }
        /// <summary>
        /// Returns the representative position held by a node.
        /// </summary>
        public Func<int, Vector3> GetNodeVertex { get; set; }
        /// <summary>
        /// Called with the new child first and the source node second.
        /// </summary>
        public Action<int, int> CopyNodeAttributes { get; set; }
        /// <summary>
        /// Called once for every new node, the root included, so it must be set before InitTree.
        /// </summary>
        public Action<int> InitNodeAttributes { get; set; }
        /// <summary>
        /// Called with the parent and its leaf children just before those children are detached.
        /// </summary>
        public Action<int, IEnumerable<int>> MergeNodes { get; set; }
        /// <summary>
        /// Its result orders nodes in the merge heap: smallest first.
        /// </summary>
        public Func<int, double> NodeError { get; set; }

        /// <summary>
        /// max should bound the absolute value of every coordinate that will be inserted.
        /// </summary>
        public AdaptiveOctree(float max)
        {
            this.Max = max;
        }
        /// <summary>
        /// Inits the data structures needed for the tree. Ideally, you should give the estimated number of nodes.
        /// </summary>
        /// <param name="estimatedNumberOfNodes"></param>
        public void InitTree(int estimatedNumberOfNodes)
        {
            // Calling this again resets the tree but widens Max by the tolerance again.
            IsInternal = new List<bool>(estimatedNumberOfNodes);
            Parent = new List<int>(estimatedNumberOfNodes);
            NodeErrors = new List<double>(estimatedNumberOfNodes);
            Children = new List<int>(8 * estimatedNumberOfNodes);

            // Widening keeps vertices lying exactly on ±max inside the root cube despite rounding.
            Max += FloatingPointTolerance;
            Corner = new Vector3(-Max, -Max, -Max);
            InitNode();
            // The root is internal from the start so the first insert allocates a child instead of
            // comparing against the root's own vertex.
            IsInternal[0] = true;
        }
        /// <summary>
        /// Initializes all data for a node.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="offset"></param>
        /// <returns></returns>

        int InitNode(int parent = -1, int offset = 0)
        {
            // All per-node lists grow together, so a node id indexes each of them.
            IsInternal.Add(false);
            Parent.Add(parent);
            NodeErrors.Add(0);
            // Eight child slots are reserved for every node, leaves included, keeping node << 3 a
            // valid offset.
            for (int i = 0; i < 8; i++)
            {
                Children.Add(-1);
            }
            // Links the new node into its parent's slot for octant offset.
            if (parent != -1) Children[(parent << 3) + offset] = NodeErrors.Count - 1;
            InitNodeAttributes(IsInternal.Count - 1);
            return (IsInternal.Count - 1);
        }

        /// <summary>
        /// Determines if the specified vector lies within a cube with specified corner and side length.
        /// </summary>
        /// <param name="vector"></param>
        /// <param name="corner"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public bool ContainsVertex(ref Vector3 vector, Vector3 corner, float size)
        {
            // Bounds are inclusive on both sides, so a point on a shared face belongs to several
            // children and the lowest-numbered child wins.
            return (corner.X <= vector.X && vector.X <= corner.X + size &&
                   corner.Y <= vector.Y && vector.Y <= corner.Y + size &&
                   corner.Z <= vector.Z && vector.Z <= corner.Z + size);
        }

        /// <summary>
        /// Determines the child node ID for a child with specified number <paramref name="child"/> on a node with ID <paramref name="nodeID"/>.
        /// </summary>
        /// <param name="nodeID"></param>
        /// <param name="child"></param>
        /// <returns></returns>
        public int GetChild(int nodeID, int child)
        {
            // node << 3 is node * 8; node 2 child 5 is at index 21.
            return Children[(nodeID << 3) + child];
        }

        /// <summary>
        /// Determines the offset for the parent at where the child with specified number <paramref name="child"/> begins.
        /// </summary>
        /// <param name="child"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public Vector3 ChildOffset(int child, float size)
        {
            // Bit 2 of child picks the X half, bit 1 Y and bit 0 Z; child 6 is (size/2, size/2,
            // 0).
            size = size / 2;
            switch (child)
            {
                case 0:
                    return new Vector3(0, 0, 0);
                case 1:
                    return new Vector3(0, 0, size);
                case 2:
                    return new Vector3(0, size, 0);
                case 3:
                    return new Vector3(0, size, size);
                case 4:
                    return new Vector3(size, 0, 0);
                case 5:
                    return new Vector3(size, 0, size);
                case 6:
                    return new Vector3(size, size, 0);
                case 7:
                    return new Vector3(size, size, size);
            }
            throw new Exception("Unexpected child number");
        }

        /// <summary>
        /// Finds the deepest node in the tree that contains the vertex <paramref name="vector"/>.
        /// </summary>
        /// <param name="vector"></param>
        /// <returns>The node ID, nodes corner and nodes size.</returns>
        public (int, Vector3, float) FindDeepestNodeForVertex(ref Vector3 vector)
        {
            return FindDeepestNodeForVertex(ref vector, Corner, Size);
        }

        /// <summary>
        /// Finds the deepest node in the tree beginning from node with ID <paramref name="node"/> that contains the vertex <paramref name="vector"/>.
        /// The given node has the corner <paramref name="corner"/> and the size <paramref name="size"/>.
        /// </summary>
        /// <param name="vector"></param>
        /// <param name="corner"></param>
        /// <param name="size"></param>
        /// <param name="node"></param>
        /// <returns>The node ID, nodes corner and nodes size.</returns>
        public (int, Vector3, float) FindDeepestNodeForVertex(ref Vector3 vector, Vector3 corner, float size, int node = 0)
        {
            // Descends while the octant holding the vector has a child; stops at the first octant
            // that contains it but has no child.
            int childNode = node;
            Vector3 childCorner = corner;
            bool contains = false;
            do
            {
                int i = 0;
                for (; i < 8; i++)
                {
                    childNode = GetChild(node, i);
                    childCorner = corner + ChildOffset(i, size);
                    contains = ContainsVertex(ref vector, childCorner, size / 2);
                    if (childNode != -1 && contains)
                    {
                        node = childNode;
                        corner = childCorner;
                        size /= 2;
                        break;
                    }
                    else if (contains)
                    {
                        // The vector belongs in an empty octant of node, so node is returned for a
                        // child to be allocated there.
                        return (node, corner, size);
                    }
                }
                // No octant held the vector, meaning it lies outside the current cube; the current
                // node is returned.
                if (!contains && i == 8)
                {
                    break;
                }
            } while (childNode != -1);
            return (node, corner, size);
        }

        /// <summary>
        /// Allocates a child for the vertex <paramref name="vector"/> on the node with specified ID <paramref name="node"/>.
        /// The node has the size <paramref name="size"/> and the corner <paramref name="corner"/>.
        /// </summary>
        /// <param name="vector"></param>
        /// <param name="node"></param>
        /// <param name="size"></param>
        /// <param name="corner"></param>
        /// <returns>The child node, childs corner and childs size.</returns>
        public (int, Vector3, float) AllocateChildren(ref Vector3 vector, int node, float size, Vector3 corner)
        {
            // Marking the node internal even if no octant matches; the caller sees -1 then.
            IsInternal[node] = true;
            for (int i = 0; i < 8; i++)
            {
                if (ContainsVertex(ref vector, corner + ChildOffset(i, size), size / 2))
                    return (InitNode(node, i), corner + ChildOffset(i, size), size / 2);
            }
            // Returned only when the vector is outside the cube.
            return (-1, Vector3.Zero, 0);
        }

        /// <summary>
        /// Insert the vertex with the specified ID <paramref name="vertex"/> into the tree.
        /// </summary>
        /// <param name="vertex"></param>
        public void InsertVertex(int vertex)
        {
            Vector3 vector = GetVertex(vertex);
            var deepestContainingNode = FindDeepestNodeForVertex(ref vector);

            int currNode = deepestContainingNode.Item1;
            Vector3 currVector = GetNodeVertex(currNode);

            // An internal node has a free octant for the vector, so a new leaf is made there
            // directly.
            if (IsInternal[currNode])
            {
                currNode = AllocateChildren(ref vector, currNode, deepestContainingNode.Item3, deepestContainingNode.Item2).Item1;
                SetVertex(vertex, currNode);
                return;
            }
            // A point within tolerance of the leaf's vertex on every axis shares the leaf instead
            // of splitting it.
            if (Math.Abs(currVector.X - vector.X) < FloatingPointTolerance &&
                Math.Abs(currVector.Y - vector.Y) < FloatingPointTolerance && Math.Abs(currVector.Z - vector.Z) < FloatingPointTolerance)
            {
                SetVertex(vertex, currNode);
                return;
            }

            // Splits the leaf repeatedly: pushes its vertex into a child and stops once the new
            // vector falls in a different octant.
            while (true)
            {
                currNode = deepestContainingNode.Item1;
                currVector = GetNodeVertex(currNode);

                var childNodeData = AllocateChildren(ref currVector, currNode, deepestContainingNode.Item3, deepestContainingNode.Item2);
                if (childNodeData.Item1 == -1) return;
                // The child inherits the leaf's data so the old vertex keeps its attributes one
                // level deeper.
                CopyNodeAttributes(childNodeData.Item1, currNode);

                // The two points still share an octant while this is false, so the loop splits the
                // new child again.
                if (!ContainsVertex(ref vector, childNodeData.Item2, childNodeData.Item3))
                {
                    childNodeData = AllocateChildren(ref vector, currNode, deepestContainingNode.Item3, deepestContainingNode.Item2);
                    if (childNodeData.Item1 == -1) return;
                    SetVertex(vertex, childNodeData.Item1);
                    return;
                }

                // Tuple order is (node, corner, size) here, matching what FindDeepestNodeForVertex
                // returns.
                deepestContainingNode = childNodeData;
            }
        }

        /// <summary>
        /// Determines if the specified node has no internal children.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        bool IsParentOfLeaves(int node)
        {
            // True only when the node has at least one child and none of them is internal, i.e. it
            // is mergeable.
            bool containsLiving = false;
            for(int i = 0; i < 8; i++)
            {
                if(Children[(node << 3) + i] != -1)
                {
                    containsLiving = true;
                    if (IsInternal[Children[(node << 3) + i]])
                        return false;
                }
            }
            return containsLiving;
        }

        /// <summary>
        /// Enqueues all Leaves to the Queue.
        /// </summary>
        void EvaluateLeaves()
        {
            // Rebuilds the heap, so errors from earlier runs are dropped.
            Queue = new MinHeap<int>(Comparer<int>.Create((l, r) => NodeErrors[l].CompareTo(NodeErrors[r])));
            Queue<int> traversal = new Queue<int>();
            traversal.Enqueue(0);            
            while(traversal.Count > 0)
            {
                int node = traversal.Dequeue();
                // Mergeable nodes are queued and not descended into; their children are leaves
                // anyway.
                if (IsInternal[node] && IsParentOfLeaves(node))
                    EvaluateAndEnqueueNode(node);
                else
                {
                    // do breadth first traversal
                    for (int i = 0; i < 8; i++)
                        if (Children[(node << 3) + i] != -1) traversal.Enqueue(Children[(node << 3) + i]);
                }
            }
        }

        public IEnumerable<int> NodeChildren(int n)
        {
            for (int i = 0; i < 8; i++)
                if (Children[(n << 3) + i] != -1) yield return Children[(n << 3) + i];
        }

        /// <summary>
        /// The error is stored before the add because the heap compares through NodeErrors.
        /// </summary>
        void EvaluateAndEnqueueNode(int n)
        {
            NodeErrors[n] = NodeError(n);
            Queue.Add(n);
        }

        /// <summary>
        /// Decimates the structure by lowering the number of vertices to <paramref name="maxNodes"/>.
        /// </summary>
        /// <param name="maxNodes"></param>
        public void Decimate(int maxNodes)
        {
            EvaluateLeaves();
            // Counts every node ever created, internal ones included, so maxNodes bounds the total
            // node count.
            int nodes = Parent.Count;
            // Each step folds one mergeable node's leaves into it until the count drops below
            // maxNodes or nothing is mergeable.
            while(Queue.Count > 0 && nodes >= maxNodes)
            {
                int merged = Queue.ExtractMin();
                //Copy child ref to calculate nodes needed to decrement
                List<int> nc = new List<int>(NodeChildren(merged));
                MergeNodes(merged, nc);
                // The merged node itself remains as a leaf, so only its children are subtracted.
                nodes -= nc.Count;
                IsInternal[merged] = false;
                for (int i = 0; i < 8; i++) Children[(merged << 3) + i] = -1;
                //Set new MergeBox
                int parent = Parent[merged];
                if (parent != -1)
                {
                    // Collapsing a node may make its parent mergeable, which then joins the heap.
                    if (IsInternal[parent] && IsParentOfLeaves(parent)) EvaluateAndEnqueueNode(parent);
                }
            }

        }
    }
}
