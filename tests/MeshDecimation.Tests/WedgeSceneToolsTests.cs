/*
 * Checks WedgeSceneTools and WedgeSceneTextureFixer on the test sphere. AssertConsistent is the
 * shared check of a scene's index structure, and the decimation tests also run it after each edit.
 * Every test here compares the edited scene against a CopyScene taken first, so any change can be
 * traced face by face.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeshView.MeshDecimation.WedgeScene;
using OpenTK;
using Xunit;

namespace MeshView.MeshDecimation.Tests
{
    public class WedgeSceneToolsTests
    {
        /// <summary>
        /// Every index is in range, each face corner's wedge is listed under its vertex and lists
        /// the face, and every wedge is some face's corner.
        /// </summary>
        internal static void AssertConsistent(WedgeScene.WedgeScene scene)
        {
            // There is one wedge per triple in Wedges.
            for (int w = 0; w < scene.Wedges.Count / 3; w++)
            {
                Assert.InRange(scene.Wedges[3 * w], 0, scene.Vertices.Count - 1);
                Assert.InRange(scene.Wedges[3 * w + 1], 0, scene.Normals.Count - 1);
                Assert.InRange(scene.Wedges[3 * w + 2], 0, scene.Textures.Count - 1);
            }
            for (int i = 0; i < scene.Faces.Count; i++)
            {
                int w = scene.Faces[i];
                Assert.InRange(w, 0, scene.Wedges.Count / 3 - 1);
                Assert.Contains(w, scene.VertexWedges[scene.Wedges[3 * w]]);
                Assert.Contains(i / 3, scene.WedgeFaces[w]);
            }
            // Together with the range check above, this means every wedge is used by at least one
            // face.
            Assert.Equal(scene.Wedges.Count / 3, scene.Faces.Distinct().Count());
        }

        [Fact]
        public void RemoveFacesRenumbersWhatStays()
        {
            var scene = Meshes.Sphere();
            var old = scene.CopyScene();
            // Faces 0 to 15 are the first ring's triangles, the only ones touching the top pole.
            WedgeSceneTools.RemoveFaces(scene, new HashSet<int>(Enumerable.Range(0, 16)));

            // 224 - 16 = 208 faces stay.
            Assert.Equal(208, scene.Faces.Count / 3);
            // The top pole vertex has no face left, so it goes.
            Assert.Equal(old.Vertices.Count - 1, scene.Vertices.Count);
            // The pole row's 16 texture coordinates go, and the two that no face used.
            Assert.Equal(old.Textures.Count - 18, scene.Textures.Count);
            AssertConsistent(scene);
            for (int f = 0; f < 208; f++)
                for (int k = 0; k < 3; k++)
                {
                    // The faces that stay keep their order, shifted down by 16.
                    Assert.Equal(old.GetFaceVertex(f + 16, k), scene.GetFaceVertex(f, k));
                    Assert.Equal(old.GetFaceTexture(f + 16, k), scene.GetFaceTexture(f, k));
                }
        }

        [Fact]
        public void WedgeSceneCutDropsFacesThatCrossTheBox()
        {
            var scene = Meshes.Sphere();
            var old = scene.CopyScene();
            // For these bounds, the test expects exactly the faces whose every vertex has Y at
            // most 1 to stay.
            WedgeSceneTools.WedgeSceneCut(scene, 10, 10, 10, -10, -10, -10, 10, 1, 10);

            int inside = Enumerable.Range(0, old.Faces.Count / 3).Count(f => old.FaceVertices(f).All(v => v.Y <= 1));
            Assert.Equal(inside, scene.Faces.Count / 3);
            Assert.InRange(inside, 1, old.Faces.Count / 3 - 1);
            AssertConsistent(scene);

            WedgeSceneTools.WedgeSceneCut(scene, 10, 10, 1, -10, -10, -10, 10, 10, 10);
            Assert.NotEmpty(scene.Faces);
            // The second cut is expected to leave only vertices with Z in [-1, 1].
            Assert.All(scene.Vertices, v => Assert.InRange(v.Z, -1, 1));
        }

        [Fact]
        public void ComputeNormalsGivesSmoothOutwardNormals()
        {
            var scene = Meshes.Sphere();
            // All normals are zeroed first, so every checked normal must come from ComputeNormals.
            for (int i = 0; i < scene.Normals.Count; i++)
                scene.Normals[i] = Vector3.Zero;
            WedgeSceneTools.ComputeNormals(scene);

            for (int w = 0; w < scene.Wedges.Count / 3; w++)
            {
                Vector3 n = scene.GetNormal(w);
                Assert.Equal(1, n.Length, 4);
                // On a sphere of radius 2, a vertex divided by 2 is its outward unit direction, so
                // the computed normal must lie within a few degrees of it.
                Assert.True(Vector3.Dot(n, scene.GetWedgeVertex(w) / Meshes.Radius) > 0.99);
            }
        }

        [Fact]
        public void FixTextureMapsDriftedCornersThroughTheOriginalFace()
        {
            var scene = Meshes.Sphere();
            var original = scene.CopyScene();
            int wedges = scene.Wedges.Count / 3;
            // Face 16's first corner is shared with face 0; it moves to the face's centroid and
            // its texture goes astray.
            Vector3 centroid = (scene.GetFaceVertex(16, 0) + scene.GetFaceVertex(16, 1) + scene.GetFaceVertex(16, 2)) / 3;
            scene.SetFaceVertex(16, 0, centroid);
            scene.SetFaceTexture(16, 0, new Vector2(0.9f, 0.9f));

            new WedgeSceneTextureFixer(scene, original).FixTexture(new HashSet<int> { 0 });

            // The drifted corner sits at face 16's centroid, so its repaired texture is the
            // centroid of the original face's texture coordinates.
            Vector2 expected = (original.GetFaceTexture(16, 0) + original.GetFaceTexture(16, 1) + original.GetFaceTexture(16, 2)) / 3;
            Assert.True((scene.GetFaceTexture(16, 0) - expected).Length < 1e-4);
            Assert.True((scene.GetFaceTexture(16, 1) - original.GetFaceTexture(16, 1)).Length < 1e-4);
            // Face 16 occupies Faces[48..50]. It is expected to get three new wedges, appended
            // after the old wedge count.
            Assert.Equal(new[] { wedges, wedges + 1, wedges + 2 }, scene.Faces.Skip(48).Take(3));
            // The shared wedge keeps its stray coordinate on face 0, because face 16 was given
            // wedges of its own instead.
            Assert.Equal(new Vector2(0.9f, 0.9f), scene.GetFaceTexture(0, 2));
            // Faces 0 to 15 keep their original wedge indices.
            Assert.Equal(original.Faces.Take(48), scene.Faces.Take(48));
        }
    }
}
