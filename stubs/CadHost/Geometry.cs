// Stand-in for the CAD host: the geometry types that the plug-in uses.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public static readonly Point2d Origin = new Point2d(0.0, 0.0);

        public Point2d(double x, double y) { X = x; Y = y; }

        public double X { get; }
        public double Y { get; }

        public static bool operator ==(Point2d a, Point2d b) { return a.X == b.X && a.Y == b.Y; }
        public static bool operator !=(Point2d a, Point2d b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Point2d && this == (Point2d)obj; }
        public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode(); }
        public override string ToString() { return "(" + Format(X) + "," + Format(Y) + ")"; }

        internal static string Format(double value) { return value.ToString("0.######", CultureInfo.InvariantCulture); }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vector3d CrossProduct(Vector3d v)
        {
            return new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        }

        internal double Dot(Vector3d v) { return X * v.X + Y * v.Y + Z * v.Z; }

        internal Vector3d Unit()
        {
            double length = Math.Sqrt(Dot(this));
            return new Vector3d(X / length, Y / length, Z / length);
        }
    }

    public struct Point3d
    {
        public static readonly Point3d Origin = new Point3d(0.0, 0.0, 0.0);

        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        /// <summary>The foot of the perpendicular from this point onto the plane.</summary>
        public Point3d OrthoProject(Plane plane)
        {
            Vector3d n = plane.Normal.Unit();
            Point3d o = plane.Origin;
            double d = n.Dot(new Vector3d(X - o.X, Y - o.Y, Z - o.Z));
            return new Point3d(X - d * n.X, Y - d * n.Y, Z - d * n.Z);
        }

        public Point3d TransformBy(Matrix3d m) { return m.Apply(this); }

        public override string ToString()
        {
            return "(" + Point2d.Format(X) + "," + Point2d.Format(Y) + "," + Point2d.Format(Z) + ")";
        }
    }

    public struct Scale3d
    {
        public Scale3d(double factor) { X = Y = Z = factor; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }

        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    public class Plane
    {
        public Plane(Point3d origin, Vector3d normal) { Origin = origin; Normal = normal; }

        internal Point3d Origin { get; }
        public Vector3d Normal { get; }
    }

    /// <summary>
    /// A plain list of points in this stub, whereas the host's Point3dCollection is a disposable
    /// wrapper class with its own list interface rather than a List of Point3d.
    /// </summary>
    public class Point3dCollection : List<Point3d>
    {
    }

    /// <summary>A 4x4 affine transform, applied to column vectors.</summary>
    public struct Matrix3d
    {
        private readonly double[,] m_values;

        internal Matrix3d(double[,] values) { m_values = values; }

        /// <summary>
        /// Scales, turns about Z, lays the XY plane onto the plane with the given normal (the
        /// arbitrary axis rule of drawing files picks its X axis) and moves it to the origin.
        /// </summary>
        internal static Matrix3d Placement(Point3d origin, Vector3d normal, double rotation, Scale3d scale)
        {
            Vector3d z = normal.Unit();
            Vector3d x = (Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64
                ? new Vector3d(0, 1, 0) : new Vector3d(0, 0, 1)).CrossProduct(z).Unit();
            Vector3d y = z.CrossProduct(x);
            double c = Math.Cos(rotation), s = Math.Sin(rotation);
            // Columns: the rotated and scaled X and Y axes, the scaled Z axis, the origin.
            Vector3d ax = new Vector3d(c * x.X + s * y.X, c * x.Y + s * y.Y, c * x.Z + s * y.Z);
            Vector3d ay = new Vector3d(-s * x.X + c * y.X, -s * x.Y + c * y.Y, -s * x.Z + c * y.Z);
            return new Matrix3d(new double[,] {
                { ax.X * scale.X, ay.X * scale.Y, z.X * scale.Z, origin.X },
                { ax.Y * scale.X, ay.Y * scale.Y, z.Y * scale.Z, origin.Y },
                { ax.Z * scale.X, ay.Z * scale.Y, z.Z * scale.Z, origin.Z },
                { 0, 0, 0, 1 } });
        }

        internal Point3d Apply(Point3d p)
        {
            double[] r = new double[3];
            for (int i = 0; i < 3; i++)
            {
                r[i] = m_values[i, 0] * p.X + m_values[i, 1] * p.Y + m_values[i, 2] * p.Z + m_values[i, 3];
            }
            return new Point3d(r[0], r[1], r[2]);
        }

        /// <summary>Gauss-Jordan elimination with partial pivoting.</summary>
        public Matrix3d Inverse()
        {
            double[,] a = (double[,])m_values.Clone();
            double[,] inv = new double[4, 4];
            for (int i = 0; i < 4; i++)
            {
                inv[i, i] = 1.0;
            }
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < 4; row++)
                {
                    if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col]))
                        pivot = row;
                }
                for (int k = 0; k < 4; k++)
                {
                    double t = a[col, k]; a[col, k] = a[pivot, k]; a[pivot, k] = t;
                    t = inv[col, k]; inv[col, k] = inv[pivot, k]; inv[pivot, k] = t;
                }
                double p = a[col, col];
                for (int k = 0; k < 4; k++)
                {
                    a[col, k] /= p;
                    inv[col, k] /= p;
                }
                for (int row = 0; row < 4; row++)
                {
                    double f = a[row, col];
                    if (row == col || f == 0.0)
                        continue;
                    for (int k = 0; k < 4; k++)
                    {
                        a[row, k] -= f * a[col, k];
                        inv[row, k] -= f * inv[col, k];
                    }
                }
            }
            return new Matrix3d(inv);
        }
    }
}
