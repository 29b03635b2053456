/*
 * One flat rectangular surface of a room, given by four corners in order around its outline, with
 * reflection and diffusion factors. IsHit decides whether a 3D point lies on the surface. The
 * point must be within 1e-5 of the plane through the first three corners, and inside one of the
 * triangles C1-C2-C3 or C3-C4-C1, which together cover the quadrilateral. The corners must be
 * coplanar and in outline order for the two triangles to cover it.
 */
using MathNet.Numerics;
using milaNo.SPICE;
using milaNo.Tools;
using milaNo.Tools.Filters;
using System.Numerics;
using System.Windows.Controls;

namespace XCalc.EnvSimulator
{
    public class Wall
    {
        /// <summary>
        /// Ceiling is 1 and the others follow as 2 to 6.
        /// </summary>
        public enum WallType { Ceiling = 1, Floor, Front, Back, Left, Right }

        /// <summary>
        /// Corner 1
        /// </summary>
        public MathNet.Spatial.Euclidean.Point3D C1;
        /// <summary>
        /// Corner 2
        /// </summary>
        public MathNet.Spatial.Euclidean.Point3D C2;
        /// <summary>
        /// Corner 3
        /// </summary>
        public MathNet.Spatial.Euclidean.Point3D C3;
        /// <summary>
        /// Corner 4
        /// </summary>
        public MathNet.Spatial.Euclidean.Point3D C4;

        /// <summary>
        /// Reflection Factor
        /// </summary>
        public double Reflection = 1;
        /// <summary>
        /// Diffusal Factor
        /// 
        /// Amount of signal that is diffused, 1.0 = signal is completely diffused, 0.0 = no diffusation.
        /// 
        /// </summary>
        public double Diffuse = 0.60606;


        public WallType Side;

        public MathNet.Spatial.Euclidean.Plane P
        {
            get
            {
                // Recomputed on each read from C1, C2 and C3, so these three must not be
                // collinear.
                return MathNet.Spatial.Euclidean.Plane.FromPoints(C1, C2, C3);
            }
        }
        private bool SameSide(MathNet.Spatial.Euclidean.Vector3D p1, MathNet.Spatial.Euclidean.Vector3D p2, MathNet.Spatial.Euclidean.Vector3D a, MathNet.Spatial.Euclidean.Vector3D b)
        {
            // Both cross products point the same way when p1 and p2 lie on the same side of line
            // a–b. A value of 0 (a point on the line) counts as the same side.
            var cp1 = (b - a).CrossProduct(p1 - a);
            var cp2 = (b - a).CrossProduct(p2 - a);
            if (cp1.DotProduct(cp2) >= 0)
                return true;
            else
                return false;
        }
        private bool PointInTriangle(MathNet.Spatial.Euclidean.Vector3D p, MathNet.Spatial.Euclidean.Vector3D a, MathNet.Spatial.Euclidean.Vector3D b, MathNet.Spatial.Euclidean.Vector3D c)
        {
            // p is inside when it lies on the same side of each edge as the opposite vertex.
            // Points on an edge count as inside.
            if (SameSide(p, a, b, c) && SameSide(p, b, a, c) && SameSide(p, c, a, b))
                return true;
            else
                return false;
        }
        public bool IsHit(MathNet.Spatial.Euclidean.Point3D p)
        {
            // For corners (0,0,0), (1,0,0), (1,1,0) and (0,1,0), the point (0.5,0.5,0) lies on the
            // shared diagonal and passes both triangles, while (0.5,0.5,0.1) fails the plane test.
            return (P.AbsoluteDistanceTo(p) < 0.00001) && ((PointInTriangle(p.ToVector3D(), C1.ToVector3D(), C2.ToVector3D(), C3.ToVector3D())) || (PointInTriangle(p.ToVector3D(), C3.ToVector3D(), C4.ToVector3D(), C1.ToVector3D())));
        }


    }
}
