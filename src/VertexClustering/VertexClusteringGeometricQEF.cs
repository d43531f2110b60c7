/*
 * Simplifies a mesh by picking one existing triangle corner per cluster instead of computing new
 * positions. BuildTree records a (scene vertex id, face) pair for every triangle corner in
 * VertexFaces, along with each face's unit normal and plane offset. It then inserts every corner
 * index into the octree; these indices are the "vertex" ids all callbacks receive. NodeVertices
 * gathers the corners held by each node. On a merge, MinErrorVertex tries each corner in the
 * node's children and keeps the one with the smallest weighted sum of geometric, texture and
 * normal error; NodeError reports that same minimum.
 */
using MeshView.MeshDecimation.WedgeScene;
using OpenTK;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeshView.MeshDecimation.VertexClustering
{
    public class VertexClusteringGeometricQEF : VertexClustering
    {

        /// <summary>
        /// Per node id, the set of corner indices it holds, so a corner is counted once per node.
        /// </summary>
        public List<HashSet<int>> NodeVertices { get; protected set; }
        /// <summary>
        /// Entry 3*face+k holds the scene vertex id of corner k and the face it belongs to.
        /// </summary>
        public List<(int, int)> VertexFaces { get; protected set; }
        public List<Vector3> FaceNormals { get; protected set; }
        public List<double> FaceDs { get; protected set; }

        protected override Vector3 GetVertex(int vid)
        {
            return Scene.GetVertex(VertexFaces[vid].Item1);
        }

        protected override void SetVertex(int vertex, int node)
        {
            // A node of -1 is ignored and nothing is stored.
            if (node == -1)
                return;

            // Only the first corner sets the node's position, texture and normal, the latter two
            // from that scene vertex's first wedge; later corners just join the set.
            if (NodeVertices[node].Count == 0)
            {
                Vertices[node] = GetVertex(vertex);

                var wedgeId = Scene.VertexWedges[VertexFaces[vertex].Item1][0];
                Textures[node] = Scene.GetTxtCoord(wedgeId);
                Normals[node] = Scene.GetNormal(wedgeId);
            }

            NodeVertices[node].Add(vertex);
        }

        /// <summary>
        /// The corner set is merged into newNode's existing set rather than replacing it.
        /// </summary>
        protected override void CopyNodeAttributes(int newNode, int node)
        {
            Vertices[newNode] = Vertices[node];
            Textures[newNode] = Textures[node];
            Normals[newNode] = Normals[node];
            foreach (var nVertex in NodeVertices[node])
            {
                NodeVertices[newNode].Add(nVertex);
            }
        }

        protected override void InitNodeAttributes(int node)
        {
            // Grows all four lists together until node is a valid index; for example, Count 5 and
            // node 7 add three entries, at indices 5, 6 and 7.
            while (!(Vertices.Count > node))
            {
                Vertices.Add(Vector3.Zero);
                Textures.Add(Vector2.Zero);
                Normals.Add(Vector3.Zero);
                NodeVertices.Add(new HashSet<int>());
            }
        }

        protected override void MergeNodes(int node, IEnumerable<int> nodes)
        {
            // The chosen corner comes from the children of node, and its scene vertex supplies the
            // new position and its first wedge's texture and normal.
            var (vertex, _) = MinErrorVertex(node);
            Vertices[node] = GetVertex(vertex);

            var wedgeId = Scene.VertexWedges[VertexFaces[vertex].Item1][0];
            Textures[node] = Scene.GetTxtCoord(wedgeId);
            Normals[node] = Scene.GetNormal(wedgeId);
            NodeVertices[node].Add(vertex);
        }

        protected override double NodeError(int node)
        {
            return MinErrorVertex(node).Item2;
        }

        public VertexClusteringGeometricQEF(WedgeScene.WedgeScene scene)
            : base(scene)
        {
        }

        protected override void InitTree()
        {
            NodeVertices = new List<HashSet<int>>(Scene.Faces.Count);
            FaceNormals = new List<Vector3>(Scene.Faces.Count);
            FaceDs = new List<double>(Scene.Faces.Count);
            base.InitTree();
        }

        protected override void BuildTree()
        {
            VertexFaces = new List<(int, int)>(Scene.Faces.Count);

            for (int face = 0; face < Scene.Faces.Count / 3; face++)
            {
                var v1ID = Scene.GetFaceVertexId(face, 0);
                var v2ID = Scene.GetFaceVertexId(face, 1);
                var v3ID = Scene.GetFaceVertexId(face, 2);

                var v1 = Scene.GetVertex(v1ID);
                var v2 = Scene.GetVertex(v2ID);
                var v3 = Scene.GetVertex(v3ID);

                var d1 = v2 - v1;
                var d2 = v3 - v1;
                // A face without area has no plane; its zero normal adds no error.
                var n = Normalized(Vector3.Cross(d1, d2));

                FaceNormals.Add(n);
                // d makes Dot(p, n) + d zero on the face's plane; with n = (0,0,1) and v1 =
                // (0,0,2), d = -2, and a point at (0,0,5) then scores 3.
                FaceDs.Add(-Vector3.Dot(v1, n));
                VertexFaces.Add((v1ID, face));
                VertexFaces.Add((v2ID, face));
                VertexFaces.Add((v3ID, face));
            }
            // Insertion waits until VertexFaces is complete, because GetVertex reads it.
            for (int i = 0; i < VertexFaces.Count; i++)
            {
                Octree.InsertVertex(i);
            }
        }

        /// <summary>
        /// Takes the worst case, not a sum: the largest squared distance from the candidate's
        /// position to the plane of any face owning a corner in node's children. With the plane
        /// above, distances 3 and 1 give 9.
        /// </summary>
        protected double GeometricError(int newVertex, int node)
        {
            double error = 0;
            foreach (var child in Octree.NodeChildren(node))
            {
                foreach (var vertex in NodeVertices[child])
                {
                    var nVertex = GetVertex(newVertex);
                    var n = FaceNormals[VertexFaces[vertex].Item2];
                    var d = FaceDs[VertexFaces[vertex].Item2];

                    var dot = Vector3.Dot(nVertex, n) + d;

                    error = Math.Max(error, dot * dot);
                }
            }

            return error;
        }

        /// <summary>
        /// Unlike the geometric term, this sums the values: it adds the squared distance from the
        /// candidate's first-wedge texture coordinate to every wedge of every corner in the
        /// children. Nodes with more corners or wedges therefore score higher.
        /// </summary>
        protected double TextureError(int newVertex, int node)
        {
            double error = 0;
            var nTxt = Scene.GetTxtCoord(Scene.VertexWedges[VertexFaces[newVertex].Item1][0]);
            foreach (var child in Octree.NodeChildren(node))
            {
                foreach (var vertex in NodeVertices[child])
                {
                    foreach (var wedge in Scene.VertexWedges[VertexFaces[vertex].Item1])
                    {
                        var otxt = Scene.GetTxtCoord(wedge);
                        error += (nTxt - otxt).LengthSquared;
                    }
                }
            }

            return error;
        }
        
        /// <summary>
        /// Same summed form as TextureError, using the wedge normals instead of texture
        /// coordinates.
        /// </summary>
        protected double NormalError(int newVertex, int node)
        {
            double error = 0;
            var nNorm = Scene.GetNormal(Scene.VertexWedges[VertexFaces[newVertex].Item1][0]);
            foreach (var child in Octree.NodeChildren(node))
            {
                foreach (var vertex in NodeVertices[child])
                {
                    foreach (var wedge in Scene.VertexWedges[VertexFaces[vertex].Item1])
                    {
                        var norm = Scene.GetNormal(wedge);
                        error += (nNorm - norm).LengthSquared;
                    }

                }
            }

            return error;
        }


        /// <summary>
        /// If the children hold no corners, the result is (-1, infinity); on equal errors the
        /// strict comparison keeps the corner found first.
        /// </summary>
        protected (int, double) MinErrorVertex(int node)
        {
            int min = -1;
            double minError = double.PositiveInfinity;
            foreach (var child in Octree.NodeChildren(node))
            {
                foreach (var vertex in NodeVertices[child])
                {
                    var error = GeometricError(vertex, node) * GeometricErrorWeight
                        + TextureError(vertex, node) * TextureErrorWeight
                        + NormalError(vertex, node) * NormalErrorWeight;
                    if (minError > error)
                    {
                        min = vertex;
                        minError = error;
                    }
                }
            }

            return (min, minError);
        }
    }
}
