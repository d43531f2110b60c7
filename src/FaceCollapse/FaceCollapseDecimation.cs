using System;
using OpenTK;
using System.Linq;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace MeshView.MeshDecimation.FaceCollapse
{
    public class FaceCollapseDecimation : MeshDecimation
    {
        /// <summary>
        /// The target number of faces left after decimation.
        /// </summary>
        public int MaxFaces { get; set; } = 26000;
        protected MinHeap<int> Queue { get; set; }
        protected List<double> FaceErrors { get; set; }
        protected List<QEF> WedgeQEFs { get; set; }
        /// <summary>
        /// Faces whose neighbourhood changed since their error was computed; they are re-scored
        /// before use.
        /// </summary>
        protected HashSet<int> DirtyFaces { get; set; } = new HashSet<int>();
        /// <summary>
        /// Collapsed faces are only recorded here while decimating and are taken out of the scene
        /// at the end.
        /// </summary>
        protected HashSet<int> RemovedFaces { get; set; } = new HashSet<int>();

        /// <summary>
        /// Constructor initializes the base class <see cref="MeshDecimation"/> with the given <paramref name="scene"/>.
        /// </summary>
        /// <param name="scene"></param>
        public FaceCollapseDecimation(WedgeScene.WedgeScene scene) : base(scene)
        {
        }

        /// <summary>
        /// Decimates the mesh which belongs to this object according to the currently set number of faces.
        /// The operation is semi-inplace, as the new Scene only removes the previously detected decimatable faces.
        /// </summary>
        public void DecimateMesh(bool fixTxt)
        {
            // Errors, QEFs and heap must be built from the current scene before any collapse.
            PrepareDecimation();
            Decimate();
            // Texture repair runs before RemoveFaces because it looks faces up by their
            // pre-removal indices.
            if (fixTxt) RepairTexture();
            WedgeScene.WedgeSceneTools.RemoveFaces(Scene, RemovedFaces);
        }

        /// <summary>
        /// Repairs the texture according to the original mesh, textures are linearly interpolated.
        /// </summary>
        void RepairTexture()
        {
            WedgeScene.WedgeSceneTextureFixer fixer = new WedgeScene.WedgeSceneTextureFixer(Scene, OriginalScene);
            fixer.FixTexture(RemovedFaces);
        }

        /// <summary>
        /// Determines the position of the new vertex to be placed when the face with id <paramref name="face"/> gets collapsed.
        /// </summary>
        /// <param name="face"></param>
        /// <returns>The new vertex position.</returns>
        Vector3 GetNewVertex(int face)
        {
            Vector3 v = Scene.Vertices[Scene.GetFaceVertexId(face, 0)];
            v += Scene.Vertices[Scene.GetFaceVertexId(face, 1)];
            v += Scene.Vertices[Scene.GetFaceVertexId(face, 2)];
            // Centroid of the three corners, e.g. (0,0,0), (3,0,0), (0,3,0) gives (1,1,0).
            v /= 3.0f;
            return v;
        }

        /// <summary>
        /// Determines the position of the new texture vertex to be placed when the face with id <paramref name="face"/> gets collapsed.
        /// </summary>
        /// <param name="face"></param>
        /// <returns>The new texture vertex position.</returns>
        Vector2 GetNewTexture(int face)
        {
            Vector2 v = Scene.Textures[Scene.GetFaceTextureId(face, 0)];
            v += Scene.Textures[Scene.GetFaceTextureId(face, 1)];
            v += Scene.Textures[Scene.GetFaceTextureId(face, 2)];
            v /= 3.0f;
            return v;
        }

        /// <summary>
        /// Determines the direction of the new normal vertex to be placed when the face with id <paramref name="face"/> gets collapsed.
        /// </summary>
        /// <param name="face"></param>
        /// <returns>The new normal vertex direction.</returns>
        Vector3 GetNewNormal(int face)
        {
            Vector3 v = Scene.Normals[Scene.GetFaceNormalId(face, 0)];
            v += Scene.Normals[Scene.GetFaceNormalId(face, 1)];
            v += Scene.Normals[Scene.GetFaceNormalId(face, 2)];
            // The average is not renormalised, so its length is below 1 when corner normals
            // differ.
            v /= 3.0f;
            return v;
        }

        /// <summary>
        /// Estimates the error that would occur if the face with the id <paramref name="face"/> gets collapsed.
        /// </summary>
        /// <param name="face"></param>
        /// <returns>An estimated error.</returns>
        double EstimateFaceError(int face)
        {
            // Sum of squared distances from each corner to the centroid, weighted separately for
            // position, texture and normal.
            Vector3 v = GetNewVertex(face);
            double val = (Scene.Vertices[Scene.GetFaceVertexId(face, 0)] - v).LengthSquared * GeometricErrorWeight;
            val += (Scene.Vertices[Scene.GetFaceVertexId(face, 1)] - v).LengthSquared * GeometricErrorWeight;
            val += (Scene.Vertices[Scene.GetFaceVertexId(face, 2)] - v).LengthSquared * GeometricErrorWeight;
            Vector2 t = GetNewTexture(face);
            val += (Scene.Textures[Scene.GetFaceTextureId(face, 0)] - t).LengthSquared * TextureErrorWeight;
            val += (Scene.Textures[Scene.GetFaceTextureId(face, 1)] - t).LengthSquared * TextureErrorWeight;
            val += (Scene.Textures[Scene.GetFaceTextureId(face, 2)] - t).LengthSquared * TextureErrorWeight;
            Vector3 n = GetNewNormal(face);
            val += (Scene.Normals[Scene.GetFaceNormalId(face, 0)] - n).LengthSquared * NormalErrorWeight;
            val += (Scene.Normals[Scene.GetFaceNormalId(face, 1)] - n).LengthSquared * NormalErrorWeight;
            val += (Scene.Normals[Scene.GetFaceNormalId(face, 2)] - n).LengthSquared * NormalErrorWeight;
            return val;
        }

        /// <summary>
        /// Computes the error of face <paramref name="face"/> according to the wedge QEFs.
        /// </summary>
        /// <param name="face"></param>
        /// <returns>An error value.</returns>
        double ComputeFaceError(int face)
        {
            // Gathers every wedge on the face's three vertices; a wedge shared by two of them is
            // counted twice.
            var QEFs = Scene.FaceVerticesId(face).SelectMany(v => Scene.VertexWedges[v])
                .Select(w => QEF.ConstructQEFFromWedgeQEFs(new QEF[] { WedgeQEFs[w] })).ToList();
            QEF totalQEF = QEFs.Aggregate((l, r) => l + r);
            // Adds the condition number so that poorly determined minima rank as costlier.
            return totalQEF.Evaluate() + totalQEF.ConditionNumber();

        }

        /// <summary>
        /// Computes a QEF for each face <see cref="QEF"/>.
        /// Then sums the QEFs of the faces of each wedge up to determine the wedge-QEF.
        /// </summary>
        void ConstructWedgeQEFs()
        {
            QEF[] faceQEFs = new QEF[Scene.Faces.Count / 3];
            // Each face writes only its own slot, so the parallel loop needs no locking.
            Parallel.For(0, Scene.Faces.Count / 3, i => { faceQEFs[i] = new QEF(this, i); });
            WedgeQEFs = new List<QEF>(Scene.Wedges.Count / 3);
            // Pre-fills with nulls so the parallel loop can assign by index; wedges without faces
            // stay null.
            WedgeQEFs.AddRange(new QEF[Scene.Wedges.Count / 3]);
            Parallel.For(0, WedgeQEFs.Count, i =>
            {
                if (Scene.WedgeFaces.ContainsKey(i))
                {
                    List<int> faces = Scene.WedgeFaces[i];
                    WedgeQEFs[i] = faces.Select(f => faceQEFs[f]).Aggregate((l, r) => l + r);
                }
            });
        }

        /// <summary>
        /// Estimates the error value for all faces.
        /// </summary>
        void PrepareDecimation()
        {
            FaceErrors = new List<double>(Scene.Faces.Count / 3);
            FaceErrors.AddRange(new double[Scene.Faces.Count / 3]);
            ConstructWedgeQEFs();
            // Each face writes only its own slot of the pre-sized list, so the parallel writes do
            // not clash.
            Parallel.For(0, Scene.Faces.Count / 3, i => { FaceErrors[i] = EstimateFaceError(i); });

            List<int> faces = new List<int>(Scene.Faces.Count / 3);
            for (int i = 0; i < Scene.Faces.Count / 3; i++) faces.Add(i);
            Queue = new MinHeap<int>(faces, Comparer<int>.Create((l, r) =>
            {
                return FaceErrors[l].CompareTo(FaceErrors[r]);
            }));
        }

        /// <summary>
        /// Marks all faces of the specified vertex <paramref name="nv"/> as dirty.
        /// </summary>
        /// <param name="nv"></param>
        void SetAdjacentFacesDirty(int nv)
        {
            // Dirty marks are read lazily when a face leaves the heap.
            List<int> wedges = Scene.VertexWedges[nv];
            for (int j = 0; j < wedges.Count; j++)
                foreach (int f in Scene.WedgeFaces[wedges[j]])
                    DirtyFaces.Add(f);
        }

        /// <summary>
        /// Collects all degenerate faces of the vertex <paramref name="vertex"/>.
        /// </summary>
        /// <param name="vertex"></param>
        /// <returns>A list of degenerate faces.</returns>
        List<int> DegenerateFaces(int vertex)
        {
            HashSet<int> DegenerateFaces = new HashSet<int>();
            List<int> wedges = Scene.VertexWedges[vertex];
            for (int i = 0; i < wedges.Count; i++)
                foreach (int f in Scene.WedgeFaces[wedges[i]])
                    if (Scene.FaceVerticesId(f).Count(v => v == vertex) > 1)
                        DegenerateFaces.Add(f);
            return DegenerateFaces.ToList();
        }

        /// <summary>
        /// Removes all <paramref name="degenerateFaces"/> from the <see cref="WedgeScene"/>.
        /// </summary>
        /// <param name="degenerateFaces"></param>
        void UpdateWedgeFaces(List<int> degenerateFaces)
        {
            for (int i = 0; i < degenerateFaces.Count; i++)
            {
                foreach (int v in Scene.FaceVerticesId(degenerateFaces[i]))
                {
                    int j = 0;
                    // j only advances when the wedge keeps faces, because removing a wedge shifts
                    // the next one into slot j.
                    while (j < Scene.VertexWedges[v].Count)
                    {
                        List<int> wedges = Scene.VertexWedges[v];
                        int wedge = wedges[j];
                        List<int> faces = Scene.WedgeFaces[wedge];
                        faces.Remove(degenerateFaces[i]);
                        if (faces.Count == 0)
                            wedges.Remove(wedge);
                        else
                            j++;
                    }
                }
            }
        }

        /// <summary>
        /// Merges wedges of vertices which get removed by the face collapse.
        /// </summary>
        /// <param name="face"></param>
        /// <param name="degenerate"></param>
        /// <returns></returns>
        HashSet<int> MergeWedges(int face, List<int> degenerate)
        {
            //Merges all faces of all vertices that will be decimated to one.
            //All removed wedges should then be in toMerge and removed later from adjacent faces
            HashSet<int> mergedWedges = new HashSet<int>();
            List<HashSet<int>> toMerge = new List<HashSet<int>>(4);
            for (int i = 0; i < degenerate.Count; i++)
            {
                if(degenerate[i] != face)
                {
                    foreach (var edge in Scene.FaceEdges(degenerate[i]))
                    {
                        // Pairs of wedges on a degenerate face that now share one vertex; both
                        // still in use are merged into one.
                        if (Scene.Wedges[3*edge.Item1] == Scene.Wedges[3*edge.Item2])
                        {
                            if (Scene.WedgeFaces[edge.Item1].Count > 0 && Scene.WedgeFaces[edge.Item2].Count > 0)
                            {
                                toMerge.Add(new HashSet<int> { edge.Item1, edge.Item2 });
                            }
                        }                        
                    }
                }                
            }
            //merge overlapping sets: each set takes in every later set it overlaps, and after it grows
            //the later sets are checked again, so no wedge is left in two sets
            for (int j = 0; j < toMerge.Count; j++)
            {
                for(int i = j + 1; i < toMerge.Count; i++)
                {
                    if (toMerge[j].Any(w => toMerge[i].Contains(w)))
                    {
                        foreach (int x in toMerge[i])
                        {
                            toMerge[j].Add(x);
                        }
                        toMerge.RemoveAt(i);
                        i = j;
                    }
                }
            }
            //Now we need to update wedges
            foreach(var set in toMerge)
            {
                List<int> setAsList = set.ToList();
                int newWid = Scene.UnifyWedges(setAsList);
                mergedWedges.Add(newWid);
                while (WedgeQEFs.Count <= newWid) WedgeQEFs.Add(WedgeQEFs[setAsList[0]]);
                for (int i = 1; i < setAsList.Count; i++)                
                    WedgeQEFs[newWid] = WedgeQEFs[newWid] + WedgeQEFs[setAsList[i]];
            }
            return mergedWedges;      
            
        }

        /// <summary>
        /// Updates a set of wedges <paramref name="wedges"/> according to the wedges QEF.
        /// </summary>
        /// <param name="wedges"></param>
        /// <param name="face"></param>
        void UpdateWedges(List<int> wedges, int face)
        {
            // All given wedges share one position, so the combined QEF solves one point plus
            // per-wedge texture and normal.
            QEF wedgesQEF = QEF.ConstructQEFFromWedgeQEFs(wedges.Select(w => WedgeQEFs[w]).ToArray());
            Vector<double> newV = wedgesQEF.FindMin();
            if (!wedgesQEF.IsIllConditioned())
            {
                // The first three components of the minimum are the shared vertex position.
                Scene.Vertices[Scene.Wedges[3 * wedges[0]]] = new Vector3((float)newV[0], (float)newV[1], (float)newV[2]);

                int wedgeCount = wedges.Count;
                // Per-wedge block size in the solution; 5 per wedge holds 2 texture and 3 normal
                // values.
                int step = (newV.Count - 3) / wedgeCount;
                for (int i = 0; i < wedgeCount; i++)
                {
                    Vector2 tex = new Vector2((float)newV[3 + i * step], (float)newV[3 + i * step + 1]);
                    Vector3 norm = Normalized(new Vector3((float)newV[3 + i * step + 2], (float)newV[3 + i * step + 3], (float)newV[3 + i * step + 4]));
                    Scene.Textures[Scene.Wedges[3 * wedges[i] + 2]] = tex;
                    Scene.Normals[Scene.Wedges[3 * wedges[i] + 1]] = norm;
                }
            }
            else
            {
                // An ill-conditioned system falls back to the centroid and leaves textures and
                // normals unchanged.
                Scene.Vertices[Scene.Wedges[3 * wedges[0]]] = GetNewVertex(face);
            }
        }

        /// <summary>
        /// Collapses a <paramref name="face"/> of the mesh and updates all necessary structures.
        /// </summary>
        /// <param name="face"></param>
        void CollapseFace(int face)
        {
            // Taken before the vertices are unified, so it holds the wedges of all three old
            // vertices.
            List<int> wedges = Scene.FaceVerticesId(face).SelectMany(v => Scene.VertexWedges[v]).ToList();

            int newVertex = Scene.UpdateVertexForWedges(wedges, GetNewVertex(face));

            // Includes the collapsed face itself, since all its corners now map to one vertex.
            List<int> degenerate = DegenerateFaces(newVertex);

            // Degenerate faces must leave the wedge lists before merging, so that empty wedges are
            // skipped.
            UpdateWedgeFaces(degenerate);

            HashSet<int> uniqueWedges = MergeWedges(face, degenerate);
            //Faces werden noch nicht entfernt
            uniqueWedges.UnionWith(wedges.Where(w => degenerate.All(d => Scene.WedgeFaces.ContainsKey(w) && Scene.WedgeFaces[w].Count != 0)));
            if (uniqueWedges.Count > 0)
                UpdateWedges(uniqueWedges.ToList(), face);

            Scene.VertexWedges[newVertex] = uniqueWedges.ToList();

            //Mark the degenerate faces
            RemovedFaces.Add(face);
            foreach (int f in degenerate)
                RemovedFaces.Add(f);

            //Mark all triangles of the new vertex as dirty
            SetAdjacentFacesDirty(newVertex);
        }

        /// <summary>
        /// Decimates the mesh once it has been decided on which faces are decimatable.
        /// </summary>
        void Decimate()
        {
            // Stops when the live face count reaches MaxFaces; the heap must not run out before
            // then, because ExtractMin is called unchecked.
            while (Scene.Faces.Count / 3 - RemovedFaces.Count > MaxFaces) //How many faces to remove or vertices to stay
            {
                int minF = Queue.ExtractMin();
                // Entries for faces already removed as degenerate remain in the heap and are
                // skipped here.
                if (RemovedFaces.Contains(minF)) continue;
                if (!DirtyFaces.Contains(minF))
                {   //Collapse
                    CollapseFace(minF);
                }
                else
                {   //Re-estimate and back on the heap
                    // Re-scores with the current geometry and reinserts it, so it collapses only
                    // if it is still the cheapest.
                    FaceErrors[minF] = EstimateFaceError(minF);
                    Queue.Add(minF);
                    DirtyFaces.Remove(minF);
                }
            }
        }
    }
}
