// Stand-in for the host 3D framework's B-rep scene class, which can't be had here: it keeps only
// what WedgeScene.ToScene hands it, in public lists that a caller can read back.
using OpenTK;
using System.Collections.Generic;

namespace Scene3D
{
    public class SceneBrep
    {
        public List<Vector3> Vertices { get; } = new List<Vector3>();
        public List<Vector3> Normals { get; } = new List<Vector3>();
        public List<Vector2> TxtCoords { get; } = new List<Vector2>();

        /// <summary>
        /// Three vertex indices per triangle.
        /// </summary>
        public List<int> Triangles { get; } = new List<int>();

        public void Reset()
        {
            Vertices.Clear();
            Normals.Clear();
            TxtCoords.Clear();
            Triangles.Clear();
        }

        /// <summary>
        /// Adds a vertex with zero normal and texture coordinate; returns its index.
        /// </summary>
        public int AddVertex(Vector3 v)
        {
            Vertices.Add(v);
            Normals.Add(Vector3.Zero);
            TxtCoords.Add(Vector2.Zero);
            return Vertices.Count - 1;
        }

        public void SetNormal(int v, Vector3 normal)
        {
            Normals[v] = normal;
        }

        public void SetTxtCoord(int v, Vector2 txt)
        {
            TxtCoords[v] = txt;
        }

        public void AddTriangle(int v1, int v2, int v3)
        {
            Triangles.Add(v1);
            Triangles.Add(v2);
            Triangles.Add(v3);
        }
    }
}
