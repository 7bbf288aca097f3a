// Stands in for the game's math types (VRageMath): vectors, row-vector matrices as in XNA
// (a point is transformed as v * M, translation in M41..M43), and the packed half-float vector.
using System;
using System.Globalization;

namespace VRageMath
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public static readonly Vector2 Zero = new Vector2(0f, 0f);
        public static readonly Vector2 One = new Vector2(1f, 1f);

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

        public override bool Equals(object obj) => obj is Vector2 other && this == other;
        public override int GetHashCode() => X.GetHashCode() * 31 + Y.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{X:{0} Y:{1}}}", X, Y);
    }

    /// <summary>An integer pair, such as a resolution in pixels.</summary>
    public struct Vector2I
    {
        public int X;
        public int Y;

        public Vector2I(int x, int y)
        {
            X = x;
            Y = y;
        }

        public static bool operator ==(Vector2I a, Vector2I b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2I a, Vector2I b) => !(a == b);

        public override bool Equals(object obj) => obj is Vector2I other && this == other;
        public override int GetHashCode() => X * 31 + Y;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{X:{0} Y:{1}}}", X, Y);
    }

    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public static readonly Vector3 Zero = new Vector3(0f, 0f, 0f);
        public static readonly Vector3 One = new Vector3(1f, 1f, 1f);
        public static readonly Vector3 Forward = new Vector3(0f, 0f, -1f);
        public static readonly Vector3 Backward = new Vector3(0f, 0f, 1f);
        public static readonly Vector3 Up = new Vector3(0f, 1f, 0f);
        public static readonly Vector3 Down = new Vector3(0f, -1f, 0f);
        public static readonly Vector3 Right = new Vector3(1f, 0f, 0f);
        public static readonly Vector3 Left = new Vector3(-1f, 0f, 0f);

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float Length() => (float)Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vector3 Normalize(Vector3 v)
        {
            float length = v.Length();
            // A zero vector comes back unchanged in this stub, while VRageMath, like XNA, divides
            // by the length there and gives NaN components.
            return length > 0f ? v / length : v;
        }

        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public static explicit operator Vector3(Vector3D v) => new Vector3((float)v.X, (float)v.Y, (float)v.Z);

        public override bool Equals(object obj) => obj is Vector3 other && this == other;
        public override int GetHashCode() => (X.GetHashCode() * 31 + Y.GetHashCode()) * 31 + Z.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{X:{0} Y:{1} Z:{2}}}", X, Y, Z);
    }

    public struct Vector3D
    {
        public double X;
        public double Y;
        public double Z;

        public static readonly Vector3D Zero = new Vector3D(0, 0, 0);

        public Vector3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vector3D Normalize(Vector3D v)
        {
            double length = v.Length();
            // A zero vector comes back unchanged in this stub, while VRageMath, like XNA, divides
            // by the length there and gives NaN components.
            return length > 0 ? v / length : v;
        }

        public static Vector3D Cross(Vector3D a, Vector3D b) =>
            new Vector3D(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>The direction times the matrix's 3x3 part (no translation).</summary>
        public static Vector3D TransformNormal(Vector3D v, MatrixD m) => new Vector3D(
            v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31,
            v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32,
            v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33);

        public static Vector3D operator +(Vector3D a, Vector3D b) => new Vector3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3D operator -(Vector3D a, Vector3D b) => new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3D operator -(Vector3D a) => new Vector3D(-a.X, -a.Y, -a.Z);
        public static Vector3D operator *(Vector3D a, double s) => new Vector3D(a.X * s, a.Y * s, a.Z * s);
        public static Vector3D operator *(double s, Vector3D a) => new Vector3D(a.X * s, a.Y * s, a.Z * s);
        public static Vector3D operator /(Vector3D a, double s) => new Vector3D(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3D a, Vector3D b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3D a, Vector3D b) => !(a == b);

        public static implicit operator Vector3D(Vector3 v) => new Vector3D(v.X, v.Y, v.Z);

        public override bool Equals(object obj) => obj is Vector3D other && this == other;
        public override int GetHashCode() => (X.GetHashCode() * 31 + Y.GetHashCode()) * 31 + Z.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{X:{0} Y:{1} Z:{2}}}", X, Y, Z);
    }

    public struct Vector4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public static readonly Vector4 One = new Vector4(1f, 1f, 1f, 1f);

        public Vector4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public Vector4(Vector3 xyz, float w) : this(xyz.X, xyz.Y, xyz.Z, w)
        {
        }

        public static bool operator ==(Vector4 a, Vector4 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
        public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);

        public override bool Equals(object obj) => obj is Vector4 other && this == other;
        public override int GetHashCode() => ((X.GetHashCode() * 31 + Y.GetHashCode()) * 31 + Z.GetHashCode()) * 31 + W.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{X:{0} Y:{1} Z:{2} W:{3}}}", X, Y, Z, W);
    }

    /// <summary>
    /// A 4x4 float matrix, row-major with row vectors (XNA convention). The arithmetic is done in
    /// <see cref="MatrixD"/> and converted back.
    /// </summary>
    public struct Matrix
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public static readonly Matrix Identity = new Matrix(1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f);

        public Matrix(float m11, float m12, float m13, float m14, float m21, float m22, float m23, float m24,
            float m31, float m32, float m33, float m34, float m41, float m42, float m43, float m44)
        {
            M11 = m11; M12 = m12; M13 = m13; M14 = m14;
            M21 = m21; M22 = m22; M23 = m23; M24 = m24;
            M31 = m31; M32 = m32; M33 = m33; M34 = m34;
            M41 = m41; M42 = m42; M43 = m43; M44 = m44;
        }

        public static Matrix operator *(Matrix a, Matrix b) => (Matrix)((MatrixD)a * (MatrixD)b);

        public static Matrix Invert(Matrix m) => (Matrix)MatrixD.Invert(m);

        public static Matrix CreateTranslation(float x, float y, float z)
        {
            Matrix m = Identity;
            m.M41 = x;
            m.M42 = y;
            m.M43 = z;
            return m;
        }

        public static Matrix CreateFromYawPitchRoll(float yaw, float pitch, float roll) =>
            (Matrix)MatrixD.CreateFromYawPitchRoll(yaw, pitch, roll);

        public static Matrix CreatePerspectiveFieldOfView(float fieldOfView, float aspectRatio, float nearPlaneDistance, float farPlaneDistance) =>
            (Matrix)MatrixD.CreatePerspectiveFieldOfView(fieldOfView, aspectRatio, nearPlaneDistance, farPlaneDistance);

        public static explicit operator Matrix(MatrixD m) => new Matrix(
            (float)m.M11, (float)m.M12, (float)m.M13, (float)m.M14,
            (float)m.M21, (float)m.M22, (float)m.M23, (float)m.M24,
            (float)m.M31, (float)m.M32, (float)m.M33, (float)m.M34,
            (float)m.M41, (float)m.M42, (float)m.M43, (float)m.M44);

        public override string ToString() => ((MatrixD)this).ToString();
    }

    /// <summary>A 4x4 double matrix, row-major with row vectors (XNA convention).</summary>
    public struct MatrixD
    {
        public double M11, M12, M13, M14;
        public double M21, M22, M23, M24;
        public double M31, M32, M33, M34;
        public double M41, M42, M43, M44;

        public static readonly MatrixD Identity = new MatrixD(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

        public MatrixD(double m11, double m12, double m13, double m14, double m21, double m22, double m23, double m24,
            double m31, double m32, double m33, double m34, double m41, double m42, double m43, double m44)
        {
            M11 = m11; M12 = m12; M13 = m13; M14 = m14;
            M21 = m21; M22 = m22; M23 = m23; M24 = m24;
            M31 = m31; M32 = m32; M33 = m33; M34 = m34;
            M41 = m41; M42 = m42; M43 = m43; M44 = m44;
        }

        public Vector3D Translation
        {
            get => new Vector3D(M41, M42, M43);
            set { M41 = value.X; M42 = value.Y; M43 = value.Z; }
        }

        public Vector3D Forward => new Vector3D(-M31, -M32, -M33);
        public Vector3D Up => new Vector3D(M21, M22, M23);

        double[] ToArray() => new[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };

        static MatrixD FromArray(double[] a) =>
            new MatrixD(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9], a[10], a[11], a[12], a[13], a[14], a[15]);

        public static MatrixD operator *(MatrixD left, MatrixD right)
        {
            double[] a = left.ToArray(), b = right.ToArray(), r = new double[16];
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    for (int k = 0; k < 4; k++)
                        r[row * 4 + col] += a[row * 4 + k] * b[k * 4 + col];
            return FromArray(r);
        }

        /// <summary>Gauss-Jordan elimination with partial pivoting; a singular matrix gives non-finite values.</summary>
        public static MatrixD Invert(MatrixD matrix)
        {
            double[] a = matrix.ToArray();
            double[] r = Identity.ToArray();
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < 4; row++)
                    if (Math.Abs(a[row * 4 + col]) > Math.Abs(a[pivot * 4 + col]))
                        pivot = row;
                for (int k = 0; k < 4; k++)
                {
                    Swap(a, pivot * 4 + k, col * 4 + k);
                    Swap(r, pivot * 4 + k, col * 4 + k);
                }
                double scale = 1.0 / a[col * 4 + col];
                for (int k = 0; k < 4; k++)
                {
                    a[col * 4 + k] *= scale;
                    r[col * 4 + k] *= scale;
                }
                for (int row = 0; row < 4; row++)
                {
                    if (row == col)
                        continue;
                    double factor = a[row * 4 + col];
                    for (int k = 0; k < 4; k++)
                    {
                        a[row * 4 + k] -= factor * a[col * 4 + k];
                        r[row * 4 + k] -= factor * r[col * 4 + k];
                    }
                }
            }
            return FromArray(r);
        }

        static void Swap(double[] a, int i, int j)
        {
            double t = a[i];
            a[i] = a[j];
            a[j] = t;
        }

        public static MatrixD CreateTranslation(Vector3D position)
        {
            MatrixD m = Identity;
            m.Translation = position;
            return m;
        }

        public static MatrixD CreateRotationX(double radians)
        {
            double c = Math.Cos(radians), s = Math.Sin(radians);
            return new MatrixD(1, 0, 0, 0, 0, c, s, 0, 0, -s, c, 0, 0, 0, 0, 1);
        }

        public static MatrixD CreateRotationY(double radians)
        {
            double c = Math.Cos(radians), s = Math.Sin(radians);
            return new MatrixD(c, 0, -s, 0, 0, 1, 0, 0, s, 0, c, 0, 0, 0, 0, 1);
        }

        public static MatrixD CreateRotationZ(double radians)
        {
            double c = Math.Cos(radians), s = Math.Sin(radians);
            return new MatrixD(c, s, 0, 0, -s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
        }

        /// <summary>Roll about Z first, then pitch about X, then yaw about Y (row vectors apply left to right).</summary>
        public static MatrixD CreateFromYawPitchRoll(double yaw, double pitch, double roll) =>
            CreateRotationZ(roll) * CreateRotationX(pitch) * CreateRotationY(yaw);

        /// <summary>A world matrix: Right, Up and Backward rows from the forward and up directions, then the position.</summary>
        public static MatrixD CreateWorld(Vector3D position, Vector3D forward, Vector3D up)
        {
            Vector3D z = Vector3D.Normalize(-forward);
            Vector3D x = Vector3D.Normalize(Vector3D.Cross(up, z));
            Vector3D y = Vector3D.Cross(z, x);
            return new MatrixD(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, position.X, position.Y, position.Z, 1);
        }

        public static MatrixD CreateWorld(Vector3D position, Vector3 forward, Vector3 up) =>
            CreateWorld(position, (Vector3D)forward, (Vector3D)up);

        /// <summary>A right-handed perspective projection mapping depth to [0, 1] (XNA convention); fieldOfView is vertical, in radians.</summary>
        public static MatrixD CreatePerspectiveFieldOfView(double fieldOfView, double aspectRatio, double nearPlaneDistance, double farPlaneDistance)
        {
            // This stub checks no arguments, while the XNA-style VRageMath method throws
            // ArgumentOutOfRangeException for a field of view outside (0, π), a plane distance
            // that is not positive, or a near plane not nearer than the far one.
            double yScale = 1.0 / Math.Tan(fieldOfView / 2);
            double xScale = yScale / aspectRatio;
            double depth = nearPlaneDistance - farPlaneDistance;
            return new MatrixD(
                xScale, 0, 0, 0,
                0, yScale, 0, 0,
                0, 0, farPlaneDistance / depth, -1,
                0, 0, nearPlaneDistance * farPlaneDistance / depth, 0);
        }

        public static implicit operator MatrixD(Matrix m) => new MatrixD(
            m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
            m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "{{ {{{0} {1} {2} {3}}} {{{4} {5} {6} {7}}} {{{8} {9} {10} {11}}} {{{12} {13} {14} {15}}} }}",
            M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44);
    }

    public static class MathHelper
    {
        public const float Pi = (float)Math.PI;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float ToRadians(float degrees) => degrees * (Pi / 180f);
    }
}

namespace VRageMath.PackedVector
{
    /// <summary>Four IEEE half floats in 64 bits: X in the lowest 16 bits, then Y, Z and W.</summary>
    public struct HalfVector4
    {
        public ulong PackedValue;

        public HalfVector4(float x, float y, float z, float w)
        {
            PackedValue = Pack(x) | (ulong)Pack(y) << 16 | (ulong)Pack(z) << 32 | (ulong)Pack(w) << 48;
        }

        public HalfVector4(Vector4 vector) : this(vector.X, vector.Y, vector.Z, vector.W)
        {
        }

        public Vector4 ToVector4() => new Vector4(
            Unpack((ushort)PackedValue), Unpack((ushort)(PackedValue >> 16)),
            Unpack((ushort)(PackedValue >> 32)), Unpack((ushort)(PackedValue >> 48)));

        /// <summary>Float to half, rounding to nearest even; the values converted here are zero or normal halves (too small gives zero).</summary>
        static unsafe ushort Pack(float value)
        {
            uint bits = *(uint*)&value;
            uint sign = (bits >> 16) & 0x8000u;
            int floatExponent = (int)((bits >> 23) & 0xff);
            uint mantissa = bits & 0x7fffffu;
            int exponent = floatExponent - 127 + 15;
            // Unlike the XNA-style packing in VRageMath, which writes subnormal halves for such
            // small values, this stub gives a signed zero.
            if (exponent <= 0)
                return (ushort)sign;
            uint result = (uint)exponent << 10 | mantissa >> 13;
            uint dropped = mantissa & 0x1fffu;
            // A carry out of the mantissa raises the exponent, as it should.
            if (dropped > 0x1000u || (dropped == 0x1000u && (result & 1) != 0))
                result++;
            return (ushort)(sign | result);
        }

        static unsafe float Unpack(ushort half)
        {
            uint sign = (uint)(half & 0x8000) << 16;
            int exponent = (half >> 10) & 0x1f;
            uint mantissa = half & 0x3ffu;
            // Pack makes no subnormal, infinity or NaN: exponent 0 is a zero.
            uint bits = exponent == 0 ? sign : sign | (uint)(exponent - 15 + 127) << 23 | mantissa << 13;
            return *(float*)&bits;
        }

        public override string ToString() => ToVector4().ToString();
    }
}
