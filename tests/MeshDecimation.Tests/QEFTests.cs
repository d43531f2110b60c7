/*
 * Checks the QEF built for face collapse over eight values per point: three of position, two of
 * texture and three of normal. The sphere's data varies linearly over each face, so the wedge QEF
 * of a vertex must give back that vertex's own position, texture coordinate and normal. A single
 * face's QEF must charge weight times squared distance from its plane.
 */
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MeshView.MeshDecimation.FaceCollapse;
using OpenTK;
using Xunit;

namespace MeshView.MeshDecimation.Tests
{
    public class QEFTests
    {
        /// <summary>
        /// The wedge QEF of the sphere's vertex on ring 5, column 2, built as face collapse builds
        /// it: the face QEFs of the wedge summed, then one system over position and attributes.
        /// With <paramref name="zeroAreaFace"/> the wedge also has a face with two corners on it.
        /// </summary>
        internal static (QEF, WedgeScene.WedgeScene, int) SphereWedgeQEF(double textureWeight, double normalWeight, bool zeroAreaFace = false)
        {
            var scene = Meshes.Sphere(16, 16);
            var decimation = new FaceCollapseDecimation(scene) { TextureErrorWeight = textureWeight, NormalErrorWeight = normalWeight };
            // With nu=16, ring 5, column 2 is OBJ vertex 2+4*16+2 = 68, which is 0-based index 67.
            // Single() requires that vertex to have exactly one wedge, so it must lie off the
            // texture seam.
            int wedge = scene.VertexWedges[2 + 4 * 16 + 1].Single();
            if (zeroAreaFace)
            {
                // The appended face repeats the wedge at two corners, so it has zero area.
                // WedgeFaces is updated by hand so that the sum below includes the face.
                scene.Faces.AddRange(new[] { wedge, wedge, scene.Faces[0] });
                scene.WedgeFaces[wedge].Add(scene.Faces.Count / 3 - 1);
            }
            // Aggregate needs at least one face, which every wedge of the sphere has.
            QEF sum = scene.WedgeFaces[wedge].Select(f => new QEF(decimation, f)).Aggregate((l, r) => l + r);
            return (QEF.ConstructQEFFromWedgeQEFs(sum), scene, wedge);
        }

        internal static void AssertAttributes(Vector<double> min, WedgeScene.WedgeScene scene, int wedge)
        {
            // The expected order is position, texture, then normal, matching min[0] to min[7].
            var expected = new[] { QEF.ToVector(scene.GetWedgeVertex(wedge)), QEF.ToVector(scene.GetTxtCoord(wedge)),
                QEF.ToVector(scene.GetNormal(wedge)) }.SelectMany(v => v).ToArray();
            for (int i = 0; i < 8; i++)
                Assert.Equal(expected[i], min[i], 1e-3);
        }

        [Fact]
        public void WedgeQEFFindsTheVertexItWasBuiltFrom()
        {
            var (qef, scene, wedge) = SphereWedgeQEF(1, 1);
            // For ring 5 of 16, theta = 5pi/16, and for column 2, phi = pi/4. So x = z =
            // 2*0.8315*0.7071 ≈ 1.176 and y = 2*cos(5pi/16) ≈ 1.111.
            Assert.True((scene.GetWedgeVertex(wedge) - new Vector3(1.176f, 1.111f, 1.176f)).Length < 1e-3);

            Assert.False(qef.IsIllConditioned());
            Vector<double> min = qef.FindMin();
            AssertAttributes(min, scene, wedge);
            // Evaluate without an argument is expected to be zero to six places here.
            Assert.Equal(0, qef.Evaluate(), 6);
        }

        [Theory]
        [InlineData(1, 0.01)]
        [InlineData(0.01, 1)]
        public void UnequalAttributeWeightsKeepTheExactMinimum(double textureWeight, double normalWeight)
        {
            // The sphere's data is linear across the vertex's faces, so any weighting gives it back.
            var (qef, scene, wedge) = SphereWedgeQEF(textureWeight, normalWeight);
            AssertAttributes(qef.FindMin(), scene, wedge);
            // Both FindMin overloads, with and without a starting position, must give the same
            // eight values.
            AssertAttributes(qef.FindMin(scene.GetWedgeVertex(wedge)), scene, wedge);
        }

        [Fact]
        public void ZeroAreaFaceAddsNothingToTheWedgeQEF()
        {
            var (qef, scene, wedge) = SphereWedgeQEF(1, 1, true);
            Assert.False(qef.IsIllConditioned());
            AssertAttributes(qef.FindMin(), scene, wedge);
        }

        [Fact]
        public void FaceQEFWeighsTheDistanceToItsPlane()
        {
            var scene = Meshes.Sphere();
            var decimation = new FaceCollapseDecimation(scene) { GeometricErrorWeight = 3 };
            QEF qef = QEF.ConstructQEFFromWedgeQEFs(new QEF(decimation, 20));
            // One plane leaves the position free along it.
            Assert.True(qef.IsIllConditioned());

            Vector3 corner = scene.GetFaceVertex(20, 0);
            // The plane normal comes from the cross product of the face's two edges from corner 0.
            Vector3 normal = Vector3.Cross(scene.GetFaceVertex(20, 1) - corner, scene.GetFaceVertex(20, 2) - corner).Normalized();
            // Faces[60] is the first corner of face 20, since each face takes three entries.
            int w = scene.Faces[60];
            var at = DenseVector.OfEnumerable(new[] { QEF.ToVector(corner + 0.5f * normal), QEF.ToVector(scene.GetTxtCoord(w)),
                QEF.ToVector(scene.GetNormal(w)) }.SelectMany(v => v));
            // A point 0.5 along the unit normal has squared distance 0.25, and weight 3 makes that
            // 0.75. The texture and normal are taken from the face's own corner.
            Assert.Equal(3 * 0.25, qef.Evaluate(at), 4);
        }
    }
}
