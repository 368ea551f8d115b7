// Stand-in for RobotStudio's ABB.Robotics.Math, written for this project: not RobotStudio's code.
// Column convention: x, y, z axes and t translation are the columns; A * B applies B first.
using System;

namespace ABB.Robotics.Math
{
    public struct Vector3
    {
        public double x, y, z;

        public Vector3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 ZeroVector => new Vector3(0, 0, 0);

        public double Length() => System.Math.Sqrt(Dot(this));

        public void Normalize()
        {
            var length = Length();
            if (length > 0)
                this = this * (1 / length);
        }

        /// <summary>A unit vector perpendicular to this one.</summary>
        public Vector3 Normal()
        {
            var other = System.Math.Abs(x) < 0.9 ? new Vector3(1, 0, 0) : new Vector3(0, 1, 0);
            var normal = Cross(other);
            normal.Normalize();
            return normal;
        }

        public Vector3 Cross(Vector3 v) => new Vector3(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);

        public double Dot(Vector3 v) => x * v.x + y * v.y + z * v.z;

        public double SquareDistance(Vector3 v) => (this - v).Dot(this - v);

        public Vector3 LinearInterpolate(Vector3 v, double f) => this + (v - this) * f;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 v, double d) => new Vector3(v.x * d, v.y * d, v.z * d);
        public static Vector3 operator *(double d, Vector3 v) => v * d;
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object obj) => obj is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => FormattableString.Invariant($"({x:0.####}, {y:0.####}, {z:0.####})");
    }

    public struct Vector4
    {
        public double x, y, z, w;

        public Vector4(double x, double y, double z, double w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        internal Vector3 Xyz => new Vector3(x, y, z);

        internal Vector4(Vector3 v, double w) : this(v.x, v.y, v.z, w) { }
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction;
        }
    }

    public struct Quaternion
    {
        public double x, y, z, w;

        public Quaternion(double x, double y, double z, double w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        /// <summary>Spherical linear interpolation from this rotation (f = 0) to q (f = 1).</summary>
        public Quaternion Interpolate(Quaternion q, double f)
        {
            var cos = x * q.x + y * q.y + z * q.z + w * q.w;
            if (cos < 0)
            {
                q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
                cos = -cos;
            }
            double a = 1 - f, b = f;
            if (cos < 0.9999)
            {
                var angle = System.Math.Acos(cos);
                a = System.Math.Sin(a * angle) / System.Math.Sin(angle);
                b = System.Math.Sin(b * angle) / System.Math.Sin(angle);
            }
            var r = new Quaternion(a * x + b * q.x, a * y + b * q.y, a * z + b * q.z, a * w + b * q.w);
            var n = System.Math.Sqrt(r.x * r.x + r.y * r.y + r.z * r.z + r.w * r.w);
            return new Quaternion(r.x / n, r.y / n, r.z / n, r.w / n);
        }

        internal Vector3 Rotate(Vector3 v)
        {
            var u = new Vector3(x, y, z);
            return v + 2 * w * u.Cross(v) + 2 * u.Cross(u.Cross(v));
        }
    }

    public struct Matrix4
    {
        public Vector4 x, y, z, t;

        public Matrix4(Vector4 x, Vector4 y, Vector4 z, Vector4 t)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.t = t;
        }

        public Matrix4(Vector3 translation)
            : this(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1), translation) { }

        public Matrix4(Vector3 pos, Quaternion rot)
            : this(rot.Rotate(new Vector3(1, 0, 0)), rot.Rotate(new Vector3(0, 1, 0)), rot.Rotate(new Vector3(0, 0, 1)), pos) { }

        public Matrix4(Vector3 xAxis, Vector3 yAxis, Vector3 zAxis, Vector3 pos)
            : this(new Vector4(xAxis, 0), new Vector4(yAxis, 0), new Vector4(zAxis, 0), new Vector4(pos, 1)) { }

        public static Matrix4 Identity => new Matrix4(Vector3.ZeroVector);

        public Vector3 Translation => t.Xyz;

        public Quaternion Quaternion
        {
            get
            {
                double trace = x.x + y.y + z.z;
                if (trace > 0)
                {
                    var s = 0.5 / System.Math.Sqrt(trace + 1);
                    return new Quaternion((y.z - z.y) * s, (z.x - x.z) * s, (x.y - y.x) * s, 0.25 / s);
                }
                if (x.x > y.y && x.x > z.z)
                {
                    var s = 2 * System.Math.Sqrt(1 + x.x - y.y - z.z);
                    return new Quaternion(0.25 * s, (y.x + x.y) / s, (z.x + x.z) / s, (y.z - z.y) / s);
                }
                if (y.y > z.z)
                {
                    var s = 2 * System.Math.Sqrt(1 + y.y - x.x - z.z);
                    return new Quaternion((y.x + x.y) / s, 0.25 * s, (z.y + y.z) / s, (z.x - x.z) / s);
                }
                var s2 = 2 * System.Math.Sqrt(1 + z.z - x.x - y.y);
                return new Quaternion((z.x + x.z) / s2, (z.y + y.z) / s2, 0.25 * s2, (x.y - y.x) / s2);
            }
        }

        /// <summary>Inverts a rotation and translation in place.</summary>
        public void InvertRigid()
        {
            var p = t.Xyz;
            this = new Matrix4(
                new Vector3(x.x, y.x, z.x), new Vector3(x.y, y.y, z.y), new Vector3(x.z, y.z, z.z),
                new Vector3(-x.Xyz.Dot(p), -y.Xyz.Dot(p), -z.Xyz.Dot(p)));
        }

        public Vector3 MultiplyPoint(Vector3 p) => MultiplyVector(p) + t.Xyz;

        public Vector3 MultiplyVector(Vector3 v) => x.Xyz * v.x + y.Xyz * v.y + z.Xyz * v.z;

        public bool AlmostEquals(Matrix4 m, double eps)
        {
            var a = new[] { x, y, z, t };
            var b = new[] { m.x, m.y, m.z, m.t };
            for (int i = 0; i < 4; i++)
            {
                if (System.Math.Abs(a[i].x - b[i].x) > eps || System.Math.Abs(a[i].y - b[i].y) > eps ||
                    System.Math.Abs(a[i].z - b[i].z) > eps || System.Math.Abs(a[i].w - b[i].w) > eps)
                    return false;
            }
            return true;
        }

        private Vector4 Multiply(Vector4 c) => new Vector4(
            x.x * c.x + y.x * c.y + z.x * c.z + t.x * c.w,
            x.y * c.x + y.y * c.y + z.y * c.z + t.y * c.w,
            x.z * c.x + y.z * c.y + z.z * c.z + t.z * c.w,
            x.w * c.x + y.w * c.y + z.w * c.z + t.w * c.w);

        public static Matrix4 operator *(Matrix4 a, Matrix4 b) =>
            new Matrix4(a.Multiply(b.x), a.Multiply(b.y), a.Multiply(b.z), a.Multiply(b.t));
    }

    public static class Globals
    {
        public static bool AlmostEquals(double a, double b) => System.Math.Abs(a - b) < 1e-9;
    }
}
