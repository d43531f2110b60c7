/*
 * Tests WedgeScene's OBJ loading and saving, copying, conversion to a SceneBrep, and wedge
 * editing, on a small hand-written mesh and on the test sphere. A wedge w is the triple
 * Wedges[3w], Wedges[3w+1], Wedges[3w+2]: vertex, normal and texture indices. Faces lists three
 * wedges per triangle. WedgeFaces and VertexWedges index those same relations in reverse.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MeshView.MeshDecimation.FaceCollapse;
using OpenTK;
using Scene3D;
using Xunit;

namespace MeshView.MeshDecimation.Tests
{
    public class WedgeSceneTests
    {
        // Two triangles on three corners that share vertex, texture and normal, one bad line, and a
        // third face whose first two corners are one vertex.
        const string Small =
            "mtllib m.mtl\n" +
            "v 0 0 0\nv 3 -7 2 # inline comment\nv 0 1 0\nv 1 x 0\n" +
            "vt 0 0.25\nvt 1 0\nvt 0 1\nvn 0 0 1\n" +
            "f 1/1/1 2/2/1 3/3/1\nf 1/1/1 3/3/1 2/2/1\nf 1/1/1 1/1/1 2/2/1\n";

        static WedgeScene.WedgeScene LoadSmall(bool gzip = false)
        {
            // The file is named m.obj so that its sibling m.mtl matches the mtllib line.
            string path = Meshes.Write(Small, "m.obj");
            File.WriteAllText(Path.ChangeExtension(path, ".mtl"), "newmtl texmap\nmap_Kd tex.png\n");
            if (gzip)
            {
                // The gzip copy sits beside the plain file with ".gz" appended, and that copy is
                // what gets loaded.
                using (var output = new GZipStream(File.Create(path + ".gz"), CompressionMode.Compress))
                    output.Write(File.ReadAllBytes(path));
                path += ".gz";
            }
            return Meshes.Load(path);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LoadFromObjReadsPlainAndGzippedMesh(bool gzip)
        {
            var scene = LoadSmall(gzip);

            // Only three vertices load, because the line "v 1 x 0" is not read as a vertex.
            Assert.Equal(3, scene.Vertices.Count);
            Assert.Equal(7, scene.Max);
            // The line "vt 0 0.25" is stored as (0, 0.75), which is 1 - v.
            Assert.Equal(new Vector2(0, 0.75f), scene.Textures[0]);
            Assert.Single(scene.Normals);
            Assert.Equal(new[] { 0, 0, 0, 1, 0, 1, 2, 0, 2 }, scene.Wedges);
            // Each distinct vertex/texture/normal triple becomes one wedge, so the third face
            // reuses wedge 0 at two corners.
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 1, 0, 0, 1 }, scene.Faces);
            Assert.Equal(new[] { 0, 1, 2 }, scene.WedgeFaces[0]);
            Assert.Equal(new[] { 0, 1 }, scene.WedgeFaces[2]);
            Assert.Equal(new[] { 1 }, scene.VertexWedges[1]);
            Assert.EndsWith("m.mtl", scene.MtlFile);
            Assert.EndsWith("tex.png", scene.TextureFileName);
        }

        [Fact]
        public void LoadFromObjFindsSiblingMtlAndIgnoresEmptyNames()
        {
            // The name has two dots, and the OBJ has no mtllib line, so the .mtl must be found by
            // changing only the last extension.
            string path = Meshes.Write("v 0 0 0\n", "a.b.obj");
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(path), "a.b.mtl"),
                "map_Kd tex.tga\nmap_Ka tex.jpg\n");
            var scene = Meshes.Load(path);
            Assert.EndsWith("a.b.mtl", scene.MtlFile);
            // The expected tex.jpg comes from the map_Ka line, not from the earlier map_Kd line.
            Assert.EndsWith("tex.jpg", scene.TextureFileName);

            scene.LoadFromObj("");
            scene.LoadFromObj(null);
            // An empty or null path leaves the scene already loaded, including its FileName, as it
            // was.
            Assert.Equal(path, scene.FileName);
            Assert.Single(scene.Vertices);
        }

        [Fact]
        public void FacesWithoutTextureOrNormalGetZeroOnes()
        {
            // Face corners without texture or normal parts share one zero texture coordinate and
            // one zero normal.
            var scene = Meshes.Load(Meshes.Write("v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n"));
            Assert.Equal(new[] { Vector2.Zero }, scene.Textures);
            Assert.Equal(new[] { Vector3.Zero }, scene.Normals);

            var brep = new SceneBrep();
            scene.ToScene(brep);
            Assert.Equal(new[] { 0, 1, 2 }, brep.Triangles);
        }

        [Fact]
        public void QuadLinesLoadAsTheirFirstThreeCornersAndDecimate()
        {
            // Each quad has texture coordinates of its own, so a fourth corner is the only use of
            // its texture on that vertex.
            var sb = new StringBuilder();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    sb.Append(FormattableString.Invariant($"v {i} {j} {(i * i + j * j) / 4f}\nvn 0 0 1\n"));
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    // a is the 1-based vertex at the quad's low corner. t is the first of the four
                    // vt lines this quad writes: quad number 3i+j, times 4, plus 1.
                    int a = 4 * i + j + 1, t = 4 * (3 * i + j) + 1;
                    sb.Append(FormattableString.Invariant($"vt {i / 3f} {j / 3f}\nvt {(i + 1) / 3f} {j / 3f}\nvt {(i + 1) / 3f} {(j + 1) / 3f}\nvt {i / 3f} {(j + 1) / 3f}\n"));
                    sb.Append($"f {a}/{t}/{a} {a + 4}/{t + 1}/{a + 4} {a + 5}/{t + 2}/{a + 5} {a + 1}/{t + 3}/{a + 1}\n");
                }
            var scene = Meshes.Load(Meshes.Write(sb.ToString()));

            Assert.Equal(9, scene.Faces.Count / 3);
            // Quad 0 has OBJ corners 1, 5, 6 and 2. Only the first three load, giving 0-based
            // vertices 0, 4 and 5.
            Assert.Equal(new[] { 0, 4, 5 }, scene.FaceVerticesId(0));
            new FaceCollapseDecimation(scene) { MaxFaces = 4 }.DecimateMesh(true);
            string path = Path.Combine(Meshes.NewDir(), "out.obj");
            scene.SaveToObj(path);
            // The saved file must reload with the same number of face corners.
            Assert.Equal(scene.Faces.Count, Meshes.Load(path).Faces.Count);
            Assert.InRange(scene.Faces.Count / 3, 1, 4);
        }

        [Fact]
        public void SaveToObjWritesOneBasedCornersAndReloadsTheSameMesh()
        {
            var scene = Meshes.Sphere();
            string path = Path.Combine(Meshes.NewDir(), "out.obj");
            scene.SaveToObj(path);

            string[] lines = File.ReadAllLines(path);
            Assert.Equal("mtllib " + scene.MtlFile, lines[0]);
            Assert.Equal("usemtl texmap", lines[1]);
            Assert.Contains("vt 0 0.125", lines);
            // The sphere's first face is c(0,1) c(1,1) c(1,0), which gives vertices 1, 3, 2 and
            // textures 2, 19, 18. The saved line writes them back 1-based with a trailing space.
            Assert.Equal("f 1/2/1 3/19/3 2/18/2 ", lines.First(l => l.StartsWith("f ")));

            var again = Meshes.Load(path);
            Assert.Equal(scene.Faces, again.Faces);
            Assert.Equal(scene.Wedges, again.Wedges);
            Assert.Equal(scene.Textures, again.Textures);
            Assert.Equal(scene.Vertices, again.Vertices);
        }

        [Fact]
        public void CopySceneIsIndependentOfItsSource()
        {
            var scene = LoadSmall();
            var copy = scene.CopyScene();
            // Edits to the copy's lists and nested sets must not reach the source, so no list may
            // be shared between them.
            copy.Vertices[0] = Vector3.One;
            copy.Faces[0] = 2;
            copy.VertexWedges[0].Add(5);
            copy.WedgeFaces[0].Clear();

            Assert.Equal(Vector3.Zero, scene.Vertices[0]);
            Assert.Equal(0, scene.Faces[0]);
            Assert.Equal(new[] { 0 }, scene.VertexWedges[0]);
            Assert.Equal(3, scene.WedgeFaces[0].Count);
            Assert.Equal(scene.Max, copy.Max);
            Assert.Equal(scene.MtlFile, copy.MtlFile);
        }

        [Fact]
        public void ToSceneGivesEachFaceItsOwnCornersAndDropsDegenerateFaces()
        {
            var scene = LoadSmall();
            var brep = new SceneBrep();
            // ToScene is expected to discard this earlier triangle, because the output starts at
            // index 0.
            brep.AddTriangle(0, 0, 0);
            scene.ToScene(brep);

            // The third face, with two corners on one vertex, is dropped. The other two faces get
            // six corners of their own.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, brep.Triangles);
            // Output corner 4 is face 1's second corner, which is wedge 2 and therefore vertex 2.
            Assert.Equal(scene.Vertices[2], brep.Vertices[4]);
            Assert.Equal(scene.Textures[2], brep.TxtCoords[4]);
            Assert.Equal(new Vector3(0, 0, 1), brep.Normals[4]);
        }

        [Fact]
        public void WedgeTopologyEditsAndQueries()
        {
            var scene = LoadSmall();
            Assert.Equal(new[] { (0, 1), (1, 2), (2, 0) }, scene.FaceEdges(0));
            // Edge k of a face runs from corner k to corner k+1. Face 1's wedges are 0, 2, 1.
            Assert.Equal((0, 2), scene.GetFaceEdge(1, 0));
            Assert.Equal((1, 2), scene.GetFaceEdge(1, 1));
            Assert.Equal(new[] { 0, 2 }, scene.EdgeWedges((0, 2)));

            // The new position is appended as vertex 3, and both wedges are pointed at it. Vertex
            // 0 keeps its old position.
            int v = scene.UpdateVertexForWedges(new[] { 0, 2 }.ToList(), new Vector3(1, 1, 1));
            Assert.Equal(3, v);
            Assert.Equal(new Vector3(1, 1, 1), scene.GetFaceVertex(0, 2));
            Assert.Equal(new[] { 0, 2 }, scene.VertexWedges[v]);
            Assert.Equal(Vector3.Zero, scene.Vertices[0]);

            // Wedges 0 and 2 now share vertex 3; unifying them averages their texture.
            int w = scene.UnifyWedges(new[] { 0, 2 }.ToList());
            Assert.Equal(3, w);
            // Wedge 0 has texture (0, 0.75) and wedge 2 has (0, 0), since vt 0 1 is flipped to v =
            // 0. Their average is (0, 0.375).
            Assert.Equal(new Vector2(0, 0.375f), scene.GetTxtCoord(w));
            // The unified wedge is appended as index 3 and replaces wedges 0 and 2 at every
            // corner. Wedge 0's face list is removed.
            Assert.Equal(new[] { w, 1, w, w, w, 1, w, w, 1 }, scene.Faces);
            Assert.False(scene.WedgeFaces.ContainsKey(0));
            Assert.Empty(scene.VertexWedges[v]);
        }
    }
}
