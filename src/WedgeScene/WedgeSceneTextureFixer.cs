using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using OpenTK;
using System.Collections.Generic;
using System.Linq;

namespace MeshView.MeshDecimation.WedgeScene
{
    /// <summary>
    /// Assumes Scene and OriginalScene keep the same face numbering, since errors compare face
    /// corners by the same face index.
    /// </summary>
    public class WedgeSceneTextureFixer
    {
        public WedgeScene Scene { get; set; }

        public WedgeScene OriginalScene { get; set; }

        public readonly float ErrorCoef = 0.01f;

        public WedgeSceneTextureFixer(WedgeScene scene, WedgeScene originalScene)
        {
            Scene = scene;
            OriginalScene = originalScene;
        }        

        private bool VertexTextureError(int face, int vertex)
        {
            // Allowed texture drift grows with squared position drift scaled by ErrorCoef / Max,
            // e.g. moved 2 with Max 10 allows 0.01*4/10 = 0.004; Max of 0 divides by zero.
            float err = ErrorCoef * (Scene.GetFaceVertex(face, vertex) - 
                OriginalScene.GetFaceVertex(face, vertex)).LengthSquared / Scene.Max;
            float verr = (Scene.GetFaceTexture(face, vertex) - OriginalScene.GetFaceTexture(face, vertex)).LengthSquared;
            return verr > err;
        }

        private bool FaceTextureError(int face)
        {
            return VertexTextureError(face, 0) || VertexTextureError(face, 1) || VertexTextureError(face, 2);
        }

        /// <summary>
        /// If texture error is high we compute a new textures for the simplified triangle (l.s.s.)
        /// </summary>
        /// <param name="face"></param>
        private void ComputeNewTextures(int face)
        {
            // Based on the 3d world coordinates of face vertices we compute an affine transformation
            // for texture coordinates based on world 3d coordinates
            // We use the fixed triangle to compute this transformations

            // Fixed triangle three vales triangle
            Vector3 u1, u2;
            u1 = OriginalScene.GetFaceVertex(face, 1) - OriginalScene.GetFaceVertex(face, 0);
            u2 = OriginalScene.GetFaceVertex(face, 2) - OriginalScene.GetFaceVertex(face, 0);
            Vector3 n = Vector3.Cross(u1, u2);

            // Columns are the original edge vectors and their normal, so solving A x = p - p0
            // gives p's coordinates in the original triangle frame; a degenerate original triangle
            // makes A singular.
            var A = DenseMatrix.OfColumnVectors(new Vector<double>[] { QEF.ToVector(u1), QEF.ToVector(u2), QEF.ToVector(n) });

            // Fix triangle Two vales triangle
            var B = DenseMatrix.OfColumnVectors(new Vector<double>[] {
                QEF.ToVector(Scene.GetFaceVertex(face, 0)) - QEF.ToVector(OriginalScene.GetFaceVertex(face, 0)),
                QEF.ToVector(Scene.GetFaceVertex(face, 1)) - QEF.ToVector(OriginalScene.GetFaceVertex(face, 0)),
                QEF.ToVector(Scene.GetFaceVertex(face, 2)) - QEF.ToVector(OriginalScene.GetFaceVertex(face, 0)) });
            

            // Each column of a holds the (u1, u2, n) coordinates of one simplified corner; the n
            // part is dropped when mapping to texture.
            var a = A.Solve(B);
            Vector2 tu = OriginalScene.GetFaceTexture(face, 1) - OriginalScene.GetFaceTexture(face, 0);
            Vector2 tv = OriginalScene.GetFaceTexture(face, 2) - OriginalScene.GetFaceTexture(face, 0);
            // Maps the coordinates through the original UV edges, e.g. a = (0.5, 0.5) gives the
            // midpoint of the original tu and tv offsets.
            var t1 = (float)a[0, 0] * tu + (float)a[1, 0] * tv + OriginalScene.GetFaceTexture(face, 0);
            var t2 = (float)a[0, 1] * tu + (float)a[1, 1] * tv + OriginalScene.GetFaceTexture(face, 0);
            var t3 = (float)a[0, 2] * tu + (float)a[1, 2] * tv + OriginalScene.GetFaceTexture(face, 0);

            
            // Set an independent texture for each of the faces this is required to keep the following:
            // textures for non adjacent vertices can be different. Vertices are correlated but textures no after
            // simplification removing faces with no error.
            SetVertexTexture(face, 0, t1);
            SetVertexTexture(face, 1, t2);
            SetVertexTexture(face, 2, t3);
        }

        private void SetVertexTexture(int face, int vertex, Vector2 txt)
        {            
            // The old wedge no longer lists this face; other faces may still use it.
            int wedge = Scene.Faces[3 * face + vertex];
            Scene.WedgeFaces[wedge].Remove(face);

            // Create a new wedge for each of the faces            
            int nwedge = Scene.Wedges.Count / 3;
            Scene.Faces[3 * face + vertex] = nwedge;
            Scene.Wedges.Add(Scene.Wedges[3 * wedge]);
            Scene.Wedges.Add(Scene.Wedges[3 * wedge + 1]);
            // Points at the texture appended next, so the index equals the count before adding.
            Scene.Wedges.Add(Scene.Textures.Count);
            Scene.Textures.Add(txt);

            // Add link between face and the new wedge
            List<int> faces = new List<int>();
            faces.Add(face);
            // Registers the new wedge under its vertex, so EdgeWedges and UnifyWedges can find it
            // later.
            Scene.VertexWedges[ Scene.Wedges[3 * wedge]].Add(nwedge);
            Scene.WedgeFaces.Add(nwedge, faces);
        }

        public void FixTexture(HashSet<int> removedFaces)
        {
            // Fixed faces keep their index, so the loop bound stays valid while new wedges are
            // appended.
            for (int face = 0; face < Scene.Faces.Count / 3; face++)
            {
                if (removedFaces.Contains(face)) continue;

                if (FaceTextureError(face))
                {
                    ComputeNewTextures(face);                    
                }
            }
        }
    }
}
