/*
 * Deletes a set of faces from a wedge-based mesh and compacts every array that refers to them, and
 * also cuts a mesh to a box and recomputes smooth vertex normals. A wedge is a triple in Wedges
 * holding a vertex index, a normal index and a texture index, and Faces holds three wedge ids per
 * face. RemoveFaces drops wedges left without faces, renumbers the surviving wedges and faces
 * densely, and shrinks the vertex, normal and texture lists to the entries still referenced. It
 * then rebuilds the VertexWedges and WedgeFaces maps under the new ids and swaps everything into
 * the scene at the end.
 */
using OpenTK;
using System.Linq;
using System.Collections.Generic;


namespace MeshView.MeshDecimation.WedgeScene
{
    /// <summary>
    /// Provides tools useful for geometry manipulation in a WedgeScene
    /// </summary>
    public static class WedgeSceneTools
    {
        /// <summary>
        /// Removes a given set of faces from a <paramref name="scene"/>s geometry.
        /// </summary>
        /// <param name="scene"></param>
        /// <param name="facesToRemove"></param>
        public static void RemoveFaces(WedgeScene scene, HashSet<int> facesToRemove)
        {
            // The new lists are filled while the old scene lists are still read, and they replace
            // the old ones only in the final assignments.
            List<Vector2> newTextures = new List<Vector2>(scene.Textures.Count);
            List<Vector3> newVertices = new List<Vector3>(scene.Vertices.Count);
            List<Vector3> newNormals = new List<Vector3>(scene.Normals.Count);
            List<int> newWedges = new List<int>(scene.Wedges.Count);
            List<int> newFaces = new List<int>(scene.Faces.Count);
            Dictionary<int, List<int>> newVW = new Dictionary<int, List<int>>(scene.VertexWedges.Count);
            Dictionary<int, List<int>> newWF = new Dictionary<int, List<int>>(scene.WedgeFaces.Count);
            Dictionary<int, int> oldNewWedgeMapping = new Dictionary<int, int>(scene.Wedges.Count);
            //Remove faces from WedgeFaces
            for (int i = 0; i < scene.Wedges.Count / 3; i++)
            {
                // A wedge is kept when at least one of its faces survives; a wedge whose faces are
                // all being removed, or which has no WedgeFaces entry, is dropped.
                if(scene.WedgeFaces.ContainsKey(i) && scene.WedgeFaces[i].Any(f => !facesToRemove.Contains(f)))
                {
                    // The new id is taken before the triple is appended, so kept wedges get dense
                    // ids in their old order; keeping old wedges 0 and 3 maps them to 0 and 1.
                    oldNewWedgeMapping.Add(i, newWedges.Count / 3);
                    newWedges.Add(scene.Wedges[3 * i]);
                    newWedges.Add(scene.Wedges[3 * i + 1]);
                    newWedges.Add(scene.Wedges[3 * i + 2]);
                }
                else
                {
                    // Dropped wedges are also removed from the old maps, which the rebuild of
                    // VertexWedges below still reads.
                    scene.WedgeFaces.Remove(i);
                    if(scene.VertexWedges.ContainsKey(scene.Wedges[3 * i]))
                    {
                        scene.VertexWedges[scene.Wedges[3 * i]].Remove(i);
                    }
                }
            }
            for (int i = 0; i < scene.Faces.Count; i++)
            {
                // Faces holds three wedge ids per face, so i / 3 is the face that corner i belongs
                // to.
                if(!facesToRemove.Contains(i / 3))
                {
                    int w = scene.Faces[i];
                    if (oldNewWedgeMapping.ContainsKey(w))
                    {
                        // newFaces.Count / 3 is read before the add, which gives the new dense
                        // face id, so newWF indexes faces by their new numbering.
                        AddReferenceToEntity(newWF, oldNewWedgeMapping[w], newFaces.Count / 3);
                        newFaces.Add(oldNewWedgeMapping[w]);
                    }
                }
            }
            //Remove unused Textures, Vertices and Normals
            Dictionary<int, int> oldNewVertexMapping = CleanUpWedgeProps(newVertices, scene.Vertices, newWedges);
            // Keys are the old vertex ids still used by a kept wedge, and values are their
            // compacted ids; only wedges that survived and own at least one face are listed under
            // the new vertex.
            foreach (var kv in oldNewVertexMapping)
            {
                foreach (int w in scene.VertexWedges[kv.Key])
                {
                    if (oldNewWedgeMapping.ContainsKey(w) && newWF.ContainsKey(oldNewWedgeMapping[w]) && newWF[oldNewWedgeMapping[w]].Count > 0)
                        AddReferenceToEntity(newVW, kv.Value, oldNewWedgeMapping[w]);
                }
            }
            // Normals sit at slot 1 and textures at slot 2 of each wedge triple, and their
            // returned mappings are not needed.
            CleanUpWedgeProps(newNormals, scene.Normals, newWedges, 1);
            CleanUpWedgeProps(newTextures, scene.Textures, newWedges, 2);

            scene.Textures = newTextures;
            scene.Vertices = newVertices;
            scene.Normals = newNormals;
            scene.Faces = newFaces;
            scene.Wedges = newWedges;
            scene.VertexWedges = newVW;
            scene.WedgeFaces = newWF;
        }

        /// <summary>
        /// Appends to the list under the key, creating a one-element list on first use.
        /// </summary>
        static void AddReferenceToEntity(Dictionary<int, List<int>> dict, int key, int val)
        {
            if (dict.ContainsKey(key)) dict[key].Add(val);
            else
            {
                List<int> l = new List<int>();
                l.Add(val);
                dict.Add(key, l);
            }
        }

        /// <summary>
        /// Walks the wedges in order and gives each distinct referenced value a new index on first
        /// sight, rewriting Wedges in place; vertex refs 5, 2, 5 yield prop entries for 5 and 2 and
        /// refs 0, 1, 0, while unreferenced entries are dropped.
        /// </summary>
        static Dictionary<int, int> CleanUpWedgeProps<T>(List<T> prop, List<T> origProp, List<int> Wedges, int propIndex = 0)
        {
            Dictionary<int, int> oldNewMapping = new Dictionary<int, int>();
            for (int i = 0; i < Wedges.Count / 3; i++)
            {
                if (oldNewMapping.ContainsKey(Wedges[3 * i + propIndex]))
                    Wedges[3 * i + propIndex] = oldNewMapping[Wedges[3 * i + propIndex]];
                else
                {
                    oldNewMapping.Add(Wedges[3 * i + propIndex], prop.Count);
                    prop.Add(origProp[Wedges[3 * i + propIndex]]);
                    Wedges[3 * i + propIndex] = prop.Count - 1;
                }
            }
            return oldNewMapping;
        }

        /// <summary>
        /// Cuts <paramref name="scene"/> at the specified values from above and below. All vertices outside the rectangle are removed.
        /// </summary>
        /// <param name="scene"></param>
        /// <param name="absX"></param>
        /// <param name="absY"></param>
        /// <param name="absZ"></param>
        /// <param name="minX"></param>
        /// <param name="minY"></param>
        /// <param name="minZ"></param>
        /// <param name="maxX"></param>
        /// <param name="maxY"></param>
        /// <param name="maxZ"></param>
        public static void WedgeSceneCut(WedgeScene scene, float absX, float absY, float absZ, float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
        {
            HashSet<int> facesToRemove = new HashSet<int>();
            // A face is removed whole when any corner lies outside the box formed by intersecting
            // -abs..abs with min..max on each axis, even if its other corners are inside.
            for (int i = 0; i < scene.Faces.Count / 3; i++)
            {
                if (scene.FaceVertices(i).Any(v =>
                    !(v.X >= -absX && v.X >= minX && v.X <= maxX && v.X <= absX &&
                    v.Y >= -absY && v.Y >= minY && v.Y <= maxY && v.Y <= absY &&
                    v.Z >= -absZ && v.Z >= minZ && v.Z <= maxZ) || v.Z > absZ))
                    facesToRemove.Add(i);
            }
            WedgeSceneTools.RemoveFaces(scene, facesToRemove);
        }

        /// <summary>
        /// Computes a face-normal from the cross product.
        /// </summary>
        /// <param name="face"></param>
        /// <param name="scene"></param>
        /// <returns></returns>
        static Vector3 CalculateFaceNormal(int face, WedgeScene scene)
        {
            // The cross product is not normalized, so its length is twice the triangle's area, and
            // summing these weights larger faces more.
            Vector3 f1 = scene.GetFaceVertex(face, 0) - scene.GetFaceVertex(face, 1);
            Vector3 f2 = scene.GetFaceVertex(face, 2) - scene.GetFaceVertex(face, 1);
            return -Vector3.Cross(f1, f2);
        }

        /// <summary>
        /// Computes a vertex-normal from the weighted face normals of faces attached to this vertex
        /// </summary>
        /// <param name="vertex"></param>
        /// <param name="scene"></param>
        /// <returns></returns>
        static Vector3 CalculateVertexNormal(int vertex, WedgeScene scene)
        {
            // Only wedges that still have faces contribute; if none do, Aggregate with no seed
            // throws on the empty sequence.
            return scene.VertexWedges[vertex].Where(w => scene.WedgeFaces.ContainsKey(w)).SelectMany(w => scene.WedgeFaces[w]).Select(f => CalculateFaceNormal(f, scene)).
                Aggregate((l, r) => l + r).Normalized();
        }

        /// <summary>
        /// Calculates the normals of the geometry of a <paramref name="scene"/>.
        /// </summary>
        /// <param name="scene"></param>
        public static void ComputeNormals(WedgeScene scene)
        {
            // Every vertex index must have a VertexWedges entry, since it is looked up without a
            // check.
            for (int i = 0; i < scene.Vertices.Count; i++)
            {
                Vector3 normal = CalculateVertexNormal(i, scene);
                foreach (int w in scene.VertexWedges[i])
                {
                    // The same smoothed normal is written into every wedge of the vertex,
                    // replacing any per-wedge normals it had.
                    if (scene.WedgeFaces.ContainsKey(w))
                        scene.Normals[scene.Wedges[3 * w + 1]] = normal;
                }
            }
        }
    }
}
