/*
 * Simplifies a mesh by vertex clustering over an adaptive octree. Subclasses supply per-vertex and
 * per-node callbacks, which are wired into the octree as delegates. They fill the tree in
 * BuildTree and keep each node's position, texture and normal in the shared Vertices, Textures and
 * Normals lists, indexed by node id. Decimate runs BuildTree, then the octree's decimation with
 * MaxNodes, then ReconstructMesh. InitTree is called from the base constructor, so a subclass
 * override runs before the subclass constructor body and must create its own lists before calling
 * base.InitTree.
 */
using OpenTK;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MeshView.MeshDecimation.VertexClustering
{
    public abstract class VertexClustering : MeshDecimation
    {
        public AdaptiveOctree Octree { get; protected set; }

        protected abstract Vector3 GetVertex(int vid);
        protected abstract void SetVertex(int vertex, int node);
        protected abstract void CopyNodeAttributes(int newNode, int node);
        protected abstract void InitNodeAttributes(int node);

        protected abstract void MergeNodes(int node, IEnumerable<int> nodes);
        protected abstract double NodeError(int node);
        protected abstract void BuildTree();

        public List<Vector3> Vertices { get; protected set; }
        public List<Vector2> Textures { get; protected set; }
        public List<Vector3> Normals { get; protected set; }
        /// <summary>
        /// Node limit passed unchanged to Octree.Decimate.
        /// </summary>
        public int MaxNodes { get; set; } = 15000;


        public VertexClustering(WedgeScene.WedgeScene scene)
            : base(scene)
        {
            InitTree();
        }

        protected virtual void InitTree()
        {
            Octree = new AdaptiveOctree(Scene.Max);

            // Faces holds three entries per triangle, as the loops dividing by 3 show, so each
            // list is pre-sized to the number of triangle corners.
            Vertices = new List<Vector3>(Scene.Faces.Count);
            Textures = new List<Vector2>(Scene.Faces.Count);
            Normals = new List<Vector3>(Scene.Faces.Count);

            Octree.GetVertex = GetVertex;
            Octree.SetVertex = SetVertex;
            Octree.GetNodeVertex = GetNodeVertex;
            Octree.CopyNodeAttributes = CopyNodeAttributes;
            Octree.InitNodeAttributes = InitNodeAttributes;

            Octree.MergeNodes = MergeNodes;
            Octree.NodeError = NodeError;

            // The delegates are assigned first, so every callback is in place before the octree is
            // initialised.
            Octree.InitTree(Scene.Faces.Count);
        }

        /// <summary>
        /// Node ids index Vertices directly, so InitNodeAttributes must have grown the list past
        /// the node id.
        /// </summary>
        protected Vector3 GetNodeVertex(int node)
        {
            return Vertices[node];
        }

        public void Decimate(bool fixTxt = true)
        {
            BuildTree();
            Octree.Decimate(MaxNodes);
            ReconstructMesh(fixTxt);
        }

        protected void ReconstructMesh(bool fixTxt)
        {
            HashSet<int> removeFaces = new HashSet<int>();

            // One slot per wedge, with Wedges read as three entries per wedge; each parallel
            // iteration writes only its own slot.
            var wedgeNodes = new int[Scene.Wedges.Count / 3];
            Parallel.For(0, wedgeNodes.Length, i =>
            {
                var wedge = Scene.GetWedgeVertex(i);
                var info = Octree.FindDeepestNodeForVertex(ref wedge);
                wedgeNodes[i] = info.Item1;
            });
            // Pairs each wedge index w with its node n, then groups by node so each node's
            // position is written to all its wedges in one call; for example {4, 7, 4} gives node
            // 4 → wedges 0 and 2, node 7 → wedge 1.
            var groupedWedgeNodes = wedgeNodes
                .Select((n, w) => new { n = n, w = w })
                .GroupBy(w => w.n);
            foreach (var allWedgesForNode in groupedWedgeNodes)
            {
                Scene.UpdateVertexForWedges(allWedgesForNode.Select(w => w.w).ToList(), Vertices[allWedgesForNode.Key]);
            }

            // Corners are located from OriginalScene because Scene's wedge positions were just
            // moved to node positions above.
            for (int i = 0; i < Scene.Faces.Count / 3; i++)
            {
                var v1 = OriginalScene.GetFaceVertex(i, 0);
                var info1 = Octree.FindDeepestNodeForVertex(ref v1);
                var v2 = OriginalScene.GetFaceVertex(i, 1);
                var info2 = Octree.FindDeepestNodeForVertex(ref v2);
                var v3 = OriginalScene.GetFaceVertex(i, 2);
                var info3 = Octree.FindDeepestNodeForVertex(ref v3);

                // When any two corners fall in the same node, the triangle would collapse, so it
                // is only marked; removal waits until after the optional texture fix, which
                // receives the same set.
                if (info1.Item1 == info2.Item1 || info2.Item1 == info3.Item1 || info1.Item1 == info3.Item1)
                {
                    removeFaces.Add(i);
                    continue;
                }

                Scene.SetFaceTexture(i, 0, Textures[info1.Item1]);
                // Node normals can be sums or blends, so they are normalized before being stored
                // on the face; a zero normal stays zero.
                Scene.SetFaceNormal(i, 0, Normalized(Normals[info1.Item1]));
                Scene.SetFaceTexture(i, 1, Textures[info2.Item1]);
                Scene.SetFaceNormal(i, 1, Normalized(Normals[info2.Item1]));
                Scene.SetFaceTexture(i, 2, Textures[info3.Item1]);
                Scene.SetFaceNormal(i, 2, Normalized(Normals[info3.Item1]));
            }

            if (fixTxt)
            {
                var fixer = new WedgeScene.WedgeSceneTextureFixer(Scene, OriginalScene);
                fixer.FixTexture(removeFaces);
            }

            WedgeScene.WedgeSceneTools.RemoveFaces(Scene, removeFaces);
        }
    }
}
