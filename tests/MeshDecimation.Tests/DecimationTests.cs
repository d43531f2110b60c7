using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MeshView.MeshDecimation.FaceCollapse;
using MeshView.MeshDecimation.VertexClustering;
using OpenTK;
using Xunit;

namespace MeshView.MeshDecimation.Tests
{
    public class DecimationTests
    {
        [Fact]
        public void FaceCollapseReachesMaxFacesAndRepairsTexture()
        {
            var scene = Meshes.Sphere();
            int textures = scene.Textures.Count;
            new FaceCollapseDecimation(scene) { MaxFaces = 100 }.DecimateMesh(true);

            Assert.InRange(scene.Faces.Count / 3, 90, 100);
            WedgeSceneToolsTests.AssertConsistent(scene);
            Assert.All(scene.Vertices, v => Assert.InRange(v.Length, Meshes.Radius - 0.1f, Meshes.Radius + 0.1f));
            Assert.True(scene.Textures.Count > textures);
        }

        [Fact]
        public void FaceCollapseReScoresDirtyFacesBeforeCollapsing()
        {
            // A and B share the origin; C stands apart. Collapsing A, the cheapest, moves the
            // origin into B and stretches it, so B, re-scored, now costs more than C.
            var scene = Meshes.Load(Meshes.Write(
                "v 0 0 0\nv -1 0.5 0\nv -1 -0.5 0\nv 1.05 0.5 0\nv 1.05 -0.5 0\n" +
                "v 10 0 0\nv 8.8 0.6 0\nv 8.8 -0.6 0\nvt 0 0\nvn 0 0 1\n" +
                "f 1/1/1 2/1/1 3/1/1\nf 1/1/1 5/1/1 4/1/1\nf 6/1/1 7/1/1 8/1/1\n"));
            new FaceCollapseDecimation(scene) { MaxFaces = 1 }.DecimateMesh(false);

            Assert.Equal(3, scene.Faces.Count);
            Assert.Contains(new Vector3(1.05f, 0.5f, 0), scene.FaceVertices(0));
            Assert.Contains(new Vector3(-2 / 3f, 0, 0), scene.FaceVertices(0));
        }

        [Fact]
        public void FaceCollapseMergesOverlappingWedgePairsIntoOneWedge()
        {
            // Collapsing the small face 1 2 3 pairs wedges on the three faces beside it; the
            // first and last pairs share vertex 2's wedge, the middle one lies across a seam
            // (texture row 1) from both. Six faces stay, on one side of the seam or the other.
            var sb = new StringBuilder("vn 0 0 1\n");
            foreach (string v in new[] { "0 0", "0.1 0", "0.05 0.08", "0.05 -1", "1 0.6", "-1 0.6", "-1 -1", "1 -1", "0 1.2" })
                sb.Append($"v {v} 0\n");
            for (int i = 0; i < 18; i++)
                sb.Append($"vt {i % 9} {i / 9}\n");
            foreach (string f in new[] { "1 2 3", "1 4 2", "2 5 3", "3 6 1 Y", "1 7 4", "1 6 7 Y", "2 4 8", "2 8 5", "3 5 9", "3 9 6 Y" })
            {
                var c = f.Split(' ');
                int seam = c.Length > 3 ? 9 : 0;
                sb.Append("f" + string.Concat(c.Take(3).Select(k => $" {k}/{int.Parse(k) + seam}/1")) + "\n");
            }
            var scene = Meshes.Load(Meshes.Write(sb.ToString()));
            new FaceCollapseDecimation(scene) { MaxFaces = 6 }.DecimateMesh(false);

            Assert.Equal(6, scene.Faces.Count / 3);
            int center = scene.GetFaceVertexId(0, 0);
            Assert.Equal(2, scene.Faces.Distinct().Count(w => scene.Wedges[3 * w] == center));
            WedgeSceneToolsTests.AssertConsistent(scene);
        }

        [Fact]
        public void MeshWithoutTextureOrNormalKeepsZeroNormals()
        {
            string obj = string.Concat(Meshes.SphereObj().Split('\n').Where(l => !l.StartsWith("vt") && !l.StartsWith("vn")).Select(l => l + "\n"));
            obj = Regex.Replace(obj, @"/\d+/\d+", "");
            foreach (var decimate in new Action<WedgeScene.WedgeScene>[] {
                s => new FaceCollapseDecimation(s) { MaxFaces = 100 }.DecimateMesh(true),
                s => new VertexClusteringQEF(s) { MaxNodes = 100 }.Decimate(true),
                s => new VertexClusteringGeometricQEF(s) { MaxNodes = 100 }.Decimate(true) })
            {
                var scene = Meshes.Load(Meshes.Write(obj));
                decimate(scene);
                Assert.InRange(scene.Faces.Count / 3, 1, 223);
                Assert.All(scene.Normals, n => Assert.Equal(Vector3.Zero, n));
            }
        }

        [Fact]
        public void VertexClusteringQEFPlacesNodesAtTheQuadricMinimum()
        {
            var scene = Meshes.Sphere();
            int textures = scene.Textures.Count;
            var decimation = new VertexClusteringQEF(scene) { MaxNodes = 100, TextureErrorWeight = 1, NormalErrorWeight = 1 };
            decimation.Decimate(true);

            Assert.InRange(scene.Faces.Count / 3, 1, 223);
            WedgeSceneToolsTests.AssertConsistent(scene);
            // The minimum of the tangent planes of a convex patch lies on or outside it, where an
            // average of its corners would lie inside.
            Assert.All(scene.Vertices, v => Assert.InRange(v.Length, Meshes.Radius - 1e-3f, Meshes.Radius + 0.1f));
            // The texture repair gives the faces it fixes texture coordinates of their own.
            Assert.True(scene.Textures.Count > textures);
        }

        [Fact]
        public void VertexClusteringQEFFallsBackToTheAverageWhenIllConditioned()
        {
            // On a flat grid with linear texture the quadric fixes no position within the plane.
            var sb = new StringBuilder("vn 0 0 1\n");
            for (int i = 0; i <= 6; i++)
                for (int j = 0; j <= 6; j++)
                    sb.Append($"v {i} {j} 0\nvt {i / 6f} {j / 6f}\n");
            for (int i = 0; i < 6; i++)
                for (int j = 0; j < 6; j++)
                {
                    int a = i * 7 + j + 1, b = a + 1, c = a + 7, d = c + 1;
                    sb.Append($"f {a}/{a}/1 {c}/{c}/1 {b}/{b}/1\nf {b}/{b}/1 {c}/{c}/1 {d}/{d}/1\n");
                }
            var scene = Meshes.Load(Meshes.Write(sb.ToString()));
            new VertexClusteringQEF(scene) { MaxNodes = 20, TextureErrorWeight = 1, NormalErrorWeight = 1 }.Decimate(false);

            Assert.InRange(scene.Faces.Count / 3, 1, 71);
            Assert.All(scene.Vertices, v => Assert.True(v.Z == 0 && v.X >= 0 && v.X <= 6 && v.Y >= 0 && v.Y <= 6, v.ToString()));
            Assert.Contains(scene.Vertices, v => v.X != Math.Round(v.X));
        }

        [Fact]
        public void GeometricClusteringKeepsExistingCorners()
        {
            var scene = Meshes.Sphere();
            var original = scene.CopyScene();
            new VertexClusteringGeometricQEF(scene) { MaxNodes = 100 }.Decimate(true);

            Assert.InRange(scene.Faces.Count / 3, 1, 223);
            WedgeSceneToolsTests.AssertConsistent(scene);
            Assert.All(scene.Vertices, v => Assert.Contains(v, original.Vertices));
        }
    }
}
