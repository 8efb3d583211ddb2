// Stand-in for Unity's math types (Vector3, Vector4, Quaternion, Color, Mathf), computing as Unity does.
using System;
using System.Globalization;

namespace UnityEngine {
    public struct Vector3 {
        public float x, y, z;

        public Vector3(float x, float y, float z) {
            this.x = x; this.y = y; this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        /// <summary>
        /// A zero vector divides by zero here, giving NaN, where Unity's normalized returns the
        /// zero vector for very short vectors.
        /// </summary>
        public Vector3 normalized => this / MathF.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static Vector3 Cross(Vector3 a, Vector3 b) {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public override string ToString() {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public struct Vector4 {
        public float x, y, z, w;
    }

    public struct Quaternion {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) {
            this.x = x; this.y = y; this.z = z; this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v) {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        /// Equal when they turn alike, by their dot product, as Unity compares
        public static bool operator ==(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w > 0.999999f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

        public static Quaternion Inverse(Quaternion q) {
            return new Quaternion(-q.x, -q.y, -q.z, q.w);
        }

        static Quaternion AngleAxis(float angle, Vector3 axis) {
            float half = angle * MathF.PI / 360f;
            Vector3 a = axis.normalized * MathF.Sin(half);
            return new Quaternion(a.x, a.y, a.z, MathF.Cos(half));
        }

        /// Degrees, turned about z, then x, then y, as Unity does
        public static Quaternion Euler(float x, float y, float z) {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        }

        public Vector3 eulerAngles {
            get {
                float ex = MathF.Asin(Math.Clamp(2f * (w * x - y * z), -1f, 1f));
                float ey = MathF.Atan2(2f * (w * y + x * z), 1f - 2f * (x * x + y * y));
                float ez = MathF.Atan2(2f * (w * z + x * y), 1f - 2f * (x * x + z * z));
                return new Vector3(Degrees(ex), Degrees(ey), Degrees(ez));
            }
        }

        static float Degrees(float radians) {
            return (radians * 180f / MathF.PI + 360f) % 360f;
        }

        /// <summary>
        /// A zero forward gives NaN here, where Unity logs a message and returns the identity.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) {
            Vector3 f = forward.normalized, r = Vector3.Cross(upwards, f).normalized, u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f) {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4f);
            }
            if (r.x > u.y && r.x > f.z) {
                float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(s / 4f, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z) {
                float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, s / 4f, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float t = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, t / 4f, (r.y - u.x) / t);
        }

        public override string ToString() {
            return string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
        }
    }

    public struct Color {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public override string ToString() {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    public static class Mathf {
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Sin(float f) => MathF.Sin(f);
    }
}
