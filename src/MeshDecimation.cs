using OpenTK;

namespace MeshView.MeshDecimation
{
    /// <summary>
    /// Base of the decimation methods: holds the scene being decimated, an untouched copy of it and
    /// the error weights that their QEFs and error estimates use.
    /// </summary>
    public abstract class MeshDecimation
    {
        /// <summary>
        /// The scene given to the constructor; decimation changes it in place.
        /// </summary>
        public WedgeScene.WedgeScene Scene { get; protected set; }

        /// <summary>
        /// A copy of the scene taken before any change, for comparing against the original mesh.
        /// </summary>
        public WedgeScene.WedgeScene OriginalScene { get; protected set; }

        public double GeometricErrorWeight { get; set; } = 1.0;
        public double TextureErrorWeight { get; set; } = 1e-17;
        public double NormalErrorWeight { get; set; } = 1e-17;

        public MeshDecimation(WedgeScene.WedgeScene scene)
        {
            Scene = scene;
            OriginalScene = scene.CopyScene();
        }

        /// <summary>
        /// <paramref name="n"/> scaled to unit length; a zero normal, which has no direction,
        /// stays zero.
        /// </summary>
        protected static Vector3 Normalized(Vector3 n)
        {
            return n == Vector3.Zero ? n : n.Normalized();
        }
    }
}
