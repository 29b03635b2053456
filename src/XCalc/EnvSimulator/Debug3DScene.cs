using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace XCalc.EnvSimulator
{
    /// <summary>
    /// Room's 3D debug view: the ray hits (cubes) and ray legs (thin boxes) that Room adds to
    /// Models while it traces with Debug3D set, for a Viewport3D to show. The room is in metres,
    /// sizes and thicknesses are in centimetres.
    /// </summary>
    public class Debug3DScene
    {
        public Model3DCollection Models = new Model3DCollection();

        public Model3D Cube(Point3D centre, double size)
        {
            double h = size / 200;
            return Box(centre, new Vector3D(h, 0, 0), new Vector3D(0, h, 0), new Vector3D(0, 0, h));
        }

        public Model3D Line(Point3D from, Point3D to, double thickness)
        {
            Vector3D half = (to - from) / 2;
            if (half.Length == 0) return Cube(from, thickness);
            // Two directions across the line, each half the thickness long.
            Vector3D a = Vector3D.CrossProduct(half, System.Math.Abs(half.Z) < half.Length / 2 ? new Vector3D(0, 0, 1) : new Vector3D(1, 0, 0));
            Vector3D b = Vector3D.CrossProduct(half, a);
            a.Normalize(); b.Normalize();
            return Box(from + half, half, a * thickness / 200, b * thickness / 200);
        }

        /// <summary>
        /// A box about centre with the half axes x, y and z: 8 corners, 6 faces of 2 triangles.
        /// </summary>
        Model3D Box(Point3D centre, Vector3D x, Vector3D y, Vector3D z)
        {
            var mesh = new MeshGeometry3D();
            for (int i = 0; i < 8; i++)
                mesh.Positions.Add(centre + ((i & 1) == 0 ? -x : x) + ((i & 2) == 0 ? -y : y) + ((i & 4) == 0 ? -z : z));
            int[] faces = { 0, 2, 3, 1, 4, 5, 7, 6, 0, 1, 5, 4, 2, 6, 7, 3, 0, 4, 6, 2, 1, 3, 7, 5 };
            for (int f = 0; f < faces.Length; f += 4)
                foreach (int k in new[] { 0, 1, 2, 0, 2, 3 })
                    mesh.TriangleIndices.Add(faces[f + k]);
            var material = new DiffuseMaterial(Brushes.Gray);
            return new GeometryModel3D(mesh, material) { BackMaterial = material };
        }
    }
}
