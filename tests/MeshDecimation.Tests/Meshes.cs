/*
 * Test fixtures that write OBJ text into a new, uniquely named temp folder and read it back
 * through WedgeScene.LoadFromObj. Because each call gets its own folder, tests never share files,
 * and an .mtl written beside an OBJ belongs only to that mesh. SphereObj builds a UV sphere as OBJ
 * text, and Sphere writes it together with a one-material .mtl.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using OpenTK;

namespace MeshView.MeshDecimation.Tests
{
    /// <summary>
    /// Writes test meshes as OBJ files in a fresh folder and loads them through WedgeScene.
    /// </summary>
    internal static class Meshes
    {
        public const float Radius = 2;

        public static string NewDir()
        {
            // The "N" format gives the GUID as 32 digits without hyphens.
            string dir = Path.Combine(Path.GetTempPath(), "meshdec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Write(string text, string name = "mesh.obj")
        {
            string path = Path.Combine(NewDir(), name);
            File.WriteAllText(path, text);
            return path;
        }

        public static WedgeScene.WedgeScene Load(string path)
        {
            var scene = new WedgeScene.WedgeScene();
            scene.LoadFromObj(path);
            return scene;
        }

        /// <summary>
        /// UV sphere of radius 2, outward faces; seam and pole positions are shared, so their
        /// corners differ only in texture coordinate (separate wedges on one vertex).
        /// </summary>
        public static string SphereObj(int nu = 16, int nv = 8)
        {
            var sb = new StringBuilder("mtllib mesh.mtl\n");
            // pos maps ring i and column j to a 1-based OBJ vertex index. Ring 0 is the single
            // vertex 1, ring nv is the last vertex, and each ring in between has nu vertices; j %
            // nu sends column nu back to column 0. With nu=16 and nv=8: pos(1,0)=pos(1,16)=2, and
            // pos(8,j)=114, the last of 1+7*16+1 vertices.
            Func<int, int, int> pos = (i, j) => i == 0 ? 1 : i == nv ? 2 + (nv - 1) * nu : 2 + (i - 1) * nu + j % nu;
            for (int i = 0; i <= nv; i++)
                for (int j = 0; j < (i == 0 || i == nv ? 1 : nu); j++)
                {
                    // theta runs from 0 at the +Y pole to pi at the -Y pole. Each vertex is
                    // followed by its unit normal, so normal indices equal vertex indices.
                    Vector3 n = SpherePoint(i * Math.PI / nv, j * 2 * Math.PI / nu);
                    sb.Append(Line("v", n * Radius)).Append(Line("vn", n));
                }
            // There is one texture coordinate per ring and column, including a duplicate column
            // j=nu at the seam. That makes (nv+1)*(nu+1) entries, and the 1-based index for (i,j)
            // is i*(nu+1)+j+1.
            for (int i = 0; i <= nv; i++)
                for (int j = 0; j <= nu; j++)
                    sb.Append(FormattableString.Invariant($"vt {(float)j / nu} {(float)i / nv}\n"));
            // c writes one face corner as vertex/texture/normal.
            Func<int, int, string> c = (i, j) => $"{pos(i, j)}/{i * (nu + 1) + j + 1}/{pos(i, j)}";
            for (int i = 0; i < nv; i++)
                for (int j = 0; j < nu; j++)
                {
                    // On ring 0, both upper corners are the pole vertex, so that triangle would
                    // have no area and is skipped. The next line skips the lower triangle on the
                    // last ring for the same reason. That leaves 2*16*8-16-16 = 224 faces for the
                    // defaults.
                    if (i > 0) sb.Append($"f {c(i, j)} {c(i, j + 1)} {c(i + 1, j)}\n");
                    if (i < nv - 1) sb.Append($"f {c(i, j + 1)} {c(i + 1, j + 1)} {c(i + 1, j)}\n");
                }
            return sb.ToString();
        }

        public static WedgeScene.WedgeScene Sphere(int nu = 16, int nv = 8)
        {
            string path = Write(SphereObj(nu, nv));
            // The .mtl name is derived from the OBJ path. It matches the "mtllib mesh.mtl" line
            // because Write names the file mesh.obj by default.
            File.WriteAllText(Path.ChangeExtension(path, ".mtl"), "newmtl texmap\nmap_Kd tex.png\n");
            return Load(path);
        }

        public static Vector3 SpherePoint(double theta, double phi)
        {
            return new Vector3((float)(Math.Sin(theta) * Math.Cos(phi)), (float)Math.Cos(theta),
                (float)(Math.Sin(theta) * Math.Sin(phi)));
        }

        static string Line(string key, Vector3 v)
        {
            // The invariant culture writes '.' as the decimal separator on any machine locale.
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}\n", key, v.X, v.Y, v.Z);
        }
    }
}
