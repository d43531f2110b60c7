/*
 * Simplifies a mesh with quadric error functions over an eight-value vector, which FindMinimal
 * reads as position (0–2), texture coordinate (3–4) and normal (5–7). BuildTree builds one QEF per
 * face and assigns it to that face's three corner slots, 3*face+k, then inserts every slot into
 * the octree. SetVertex seeds a node with a copy of its first corner's QEF and adds the QEFs of
 * later corners. MergeNodes sums the children's QEFs and places the node at that QEF's minimiser,
 * or at the children's mean when it is ill-conditioned. NodeError evaluates the same kind of sum.
 */
using MathNet.Numerics.LinearAlgebra;
using OpenTK;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MeshView.MeshDecimation.VertexClustering
{
    public class VertexClusteringQEF : VertexClustering
    {
        public VertexClusteringQEF(WedgeScene.WedgeScene scene)
            : base(scene)
        {
        }
    
        /// <summary>
        /// Per node id; null marks a node that has not received a corner QEF yet.
        /// </summary>
        public List<QEF> NodeQEFs { get; protected set; }
        public List<int> VertexIDs { get; protected set; }
        public List<QEF> VertexQEFs { get; protected set; }

        protected override Vector3 GetVertex(int vid)
        {
            return Scene.GetVertex(VertexIDs[vid]);
        }

        protected override void SetVertex(int vertex, int node)
        {
            if (node == -1)
                return;

            // If the scene vertex has no wedge list, the position is set but the QEF stays null,
            // so the next corner inserted into the node seeds it again.
            if (NodeQEFs[node] == null)
            {
                Vertices[node] = GetVertex(vertex);
                if (!Scene.VertexWedges.ContainsKey(VertexIDs[vertex]))
                    return;

                var wedgeId = Scene.VertexWedges[VertexIDs[vertex]][0];
                Textures[node] = Scene.GetTxtCoord(wedgeId);
                Normals[node] = Scene.GetNormal(wedgeId);
                // The node gets its own copy because each face QEF object is shared by three
                // corner slots.
                NodeQEFs[node] = VertexQEFs[vertex].Copy();
                return;
            }

            NodeQEFs[node] += VertexQEFs[vertex];
        }

        protected override void CopyNodeAttributes(int newNode, int node)
        {
            Vertices[newNode] = Vertices[node];
            Textures[newNode] = Textures[node];
            Normals[newNode] = Normals[node];
            NodeQEFs[newNode] = NodeQEFs[node].Copy();
        }

        protected override void InitNodeAttributes(int node)
        {
            while (!(Vertices.Count > node))
            {
                Vertices.Add(Vector3.Zero);
                Textures.Add(Vector2.Zero);
                Normals.Add(Vector3.Zero);
                NodeQEFs.Add(null);
            }
        }

        private (Vector3, Vector2, Vector3) FindMinimal(Vector<double> min)
        {
            return (new Vector3((float)min[0], (float)min[1], (float)min[2]),
                new Vector2((float)min[3], (float)min[4]),
                Normalized(new Vector3((float)min[5], (float)min[6], (float)min[7])));
        }

        /// <summary>
        /// Plain mean of the child positions; for example, children at (0,0,0) and (2,4,0) give
        /// (1,2,0). A node without children keeps its own position.
        /// </summary>
        private Vector3 FindAvgVertex(int node)
        {
            var children = Octree.NodeChildren(node).ToList();
            if (children.Count == 0)
                return Vertices[node];

            Vector3 vertex = Vector3.Zero;
            foreach (var child in children)
            {
                vertex += Vertices[child];
            }

            vertex /= children.Count;
            return vertex;
        }

        private (double, Vector3, Vector2, Vector3) GetMinimalErrorVertex(QEF qef, int node)
        {
            var min = qef.FindMin();
            double error = qef.Evaluate(min);
            var (vertex, texture, normal) = FindMinimal(min);

            return (error, vertex, texture, normal);
        }

        protected override void MergeNodes(int node, IEnumerable<int> nodes)
        {
            // current starts as null, and each child's QEF is added to it with the QEF + operator.
            QEF current = null;
            foreach (var child in nodes)
            {
                current += NodeQEFs[child];
            }
            NodeQEFs[node] = current;

            if (!current.IsIllConditioned())
            {
                var (_, vertex, texture, normal) = GetMinimalErrorVertex(current, node);
                Vertices[node] = vertex;
                Textures[node] = texture;
                Normals[node] = normal;
            }
            else
            {
                // Fallback when the QEF gives no reliable minimiser: position, texture and normal
                // become the plain average of the children.
                if (nodes.Count() > 0)
                {
                    var children = nodes.ToList();
                    Vertices[node] = Vector3.Zero;
                    Textures[node] = Vector2.Zero;
                    Normals[node] = Vector3.Zero;
                    foreach (var child in children)
                    {
                        Vertices[node] += Vertices[child];
                        Textures[node] += Textures[child];
                        Normals[node] += Normals[child];
                    }
                    // For example, two children at x = 0 and x = 2 give x = 1; the summed normal
                    // is then normalized, unless the children's normals cancel out.
                    Vertices[node] /= nodes.Count();
                    Textures[node] /= nodes.Count();
                    Normals[node] /= nodes.Count();
                    Normals[node] = Normalized(Normals[node]);
                }
            }
        }

        protected override double NodeError(int node)
        {
            QEF current = null;
            foreach (var child in Octree.NodeChildren(node))
            {
                current += NodeQEFs[child];
            }

            return current.Evaluate();
        }

        protected override void InitTree()
        {
            NodeQEFs = new List<QEF>();
            base.InitTree();
        }

        protected override void BuildTree()
        {
            // Pre-filled with default entries so the parallel faces can assign by index instead of
            // calling Add. Each face writes only its own three slots; a face whose QEF is null
            // leaves its slots at id 0 and a null QEF.
            VertexIDs = new List<int>(new int[Scene.Faces.Count]);
            VertexQEFs = new List<QEF>(new QEF[Scene.Faces.Count]);

            Parallel.For(0, Scene.Faces.Count / 3, (face) =>
            {
                var v1ID = Scene.GetFaceVertexId(face, 0);
                var v2ID = Scene.GetFaceVertexId(face, 1);
                var v3ID = Scene.GetFaceVertexId(face, 2);
                var qef = QEF.ConstructQEFFromWedgeQEFs(new QEF[] { new QEF(this, face) });
                if (qef == null)
                    return;

                VertexIDs[3 * face] = v1ID;
                VertexQEFs[3 * face] = qef;
                VertexIDs[3 * face + 1] = v2ID;
                VertexQEFs[3 * face + 1] = qef;
                VertexIDs[3 * face + 2] = v3ID;
                VertexQEFs[3 * face + 2] = qef;
            });
            // Corners are inserted one at a time, only after the parallel loop has filled every
            // slot.
            for (int i = 0; i < VertexIDs.Count; i++)
            {
                Octree.InsertVertex(i);
            }
        }

    }
}
