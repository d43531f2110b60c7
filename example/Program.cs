/*
 * Command-line entry point: it expects four arguments (input OBJ, output OBJ, method name, integer
 * limit), loads the input into a WedgeScene, runs one of three decimators on it in place and saves
 * the result. It prints the triangle count before and after.
 */
using MeshView.MeshDecimation.FaceCollapse;
using MeshView.MeshDecimation.VertexClustering;
using System;

namespace MeshView.MeshDecimation.Example
{
    /// <summary>
    /// Loads an OBJ, decimates it with the chosen method and saves the result.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // If parsing fails, n stays 0, but the usage branch returns before n is used.
            int n = 0;
            if (args.Length != 4 || !int.TryParse(args[3], out n) ||
                (args[2] != "facecollapse" && args[2] != "clustering" && args[2] != "geometric"))
            {
                Console.Error.WriteLine("usage: Example IN.obj OUT.obj facecollapse|clustering|geometric N");
                // A nonzero exit code marks wrong arguments. No file is read in that case.
                return 1;
            }

            WedgeScene.WedgeScene scene = new WedgeScene.WedgeScene();
            scene.LoadFromObj(args[0]);
            // Faces holds three wedge indices per triangle, so its count divided by 3 is the
            // number of triangles.
            Console.WriteLine($"faces before: {scene.Faces.Count / 3}");
            switch (args[2])
            {
                case "facecollapse":
                    // The same limit means a face count for face collapse and a node count for the
                    // two clustering methods.
                    new FaceCollapseDecimation(scene) { MaxFaces = n }.DecimateMesh(true);
                    break;
                case "clustering":
                    new VertexClusteringQEF(scene) { MaxNodes = n }.Decimate(true);
                    break;
                // This branch is reached only for "geometric", because the argument check rejects
                // every other name.
                default:
                    new VertexClusteringGeometricQEF(scene) { MaxNodes = n }.Decimate(true);
                    break;
            }
            scene.SaveToObj(args[1]);
            Console.WriteLine($"faces after: {scene.Faces.Count / 3}");
            return 0;
        }
    }
}
