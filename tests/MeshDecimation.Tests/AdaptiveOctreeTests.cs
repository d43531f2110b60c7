/*
 * Tests AdaptiveOctree by driving it entirely through callbacks. Node positions live in a local
 * list that InitNodeAttributes grows and SetVertex fills. Every MergeNodes call is recorded in
 * order. NodeError makes node 1 cost more than every other node, which fixes the order in which
 * merges happen.
 */
using System.Collections.Generic;
using System.Linq;
using MeshView.MeshDecimation.VertexClustering;
using OpenTK;
using Xunit;

namespace MeshView.MeshDecimation.Tests
{
    public class AdaptiveOctreeTests
    {
        [Fact]
        public void OctreeSplitsInsertsAndMergesCheapestNodesFirst()
        {
            // The first and third points differ only by 1e-6 in z, so they are expected to end in
            // the same deepest node (2).
            var points = new[] {
                new Vector3(0.3f, 0.3f, 0.3f), new Vector3(0.7f, 0.7f, 0.7f), new Vector3(0.3f, 0.3f, 0.300001f),
                new Vector3(-0.3f, -0.3f, -0.3f), new Vector3(-0.7f, -0.7f, -0.7f) };
            var nodeVertices = new List<Vector3>();
            var merged = new List<int>();
            var octree = new AdaptiveOctree(1)
            {
                GetVertex = v => points[v],
                SetVertex = (v, n) => nodeVertices[n] = points[v],
                GetNodeVertex = n => nodeVertices[n],
                CopyNodeAttributes = (child, n) => nodeVertices[child] = nodeVertices[n],
                InitNodeAttributes = n => nodeVertices.Add(Vector3.Zero),
                MergeNodes = (n, children) => merged.Add(n),
                NodeError = n => n == 1 ? 5 : 1,
            };
            octree.InitTree(8);
            for (int i = 0; i < points.Length; i++)
                octree.InsertVertex(i);

            // The lambda parameter p is a local copy, so passing it by ref cannot change the
            // points array. Item1 is the node index.
            int[] nodes = points.Select(p => octree.FindDeepestNodeForVertex(ref p).Item1).ToArray();
            // Root 0, node 1 split into 2 and 3 for the first pair, node 4 into 5 and 6.
            Assert.Equal(new[] { 2, 3, 2, 5, 6 }, nodes);
            Assert.Equal(new[] { 4, 1 }, octree.NodeChildren(0));
            Assert.Equal(new[] { 2, 3 }, octree.NodeChildren(1));
            // SetVertex stored the second point in the slot of its deepest node, 3.
            Assert.Equal(points[1], nodeVertices[3]);

            // Seven nodes: one merge of the cheaper node 4 brings the count below six.
            octree.Decimate(6);
            Assert.Equal(new[] { 4 }, merged);
            Assert.Empty(octree.NodeChildren(4));
            var p4 = points[4];
            // Once node 4 has merged, it is a leaf, and vertex 4 resolves to it instead of to node
            // 6.
            Assert.Equal(4, octree.FindDeepestNodeForVertex(ref p4).Item1);

            // Merging node 1 leaves the root with leaves only, so the root merges last.
            octree.Decimate(0);
            Assert.Equal(new[] { 4, 1, 0 }, merged);
            // After every merge, each point resolves to the root.
            Assert.All(points, p => Assert.Equal(0, octree.FindDeepestNodeForVertex(ref p).Item1));
        }
    }
}
