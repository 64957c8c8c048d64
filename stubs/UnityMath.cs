// Stand-in for Unity's value types and math (UnityEngine): vectors, rotations, curves, colours and the screen.
using System;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3 (float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 forward => new Vector3 (0, 0, 1);
        public static Vector3 up => new Vector3 (0, 1, 0);
        public float magnitude => Mathf.Sqrt (x * x + y * y + z * z);

        public static Vector3 operator + (Vector3 a, Vector3 b) => new Vector3 (a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator - (Vector3 a, Vector3 b) => new Vector3 (a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator * (Vector3 a, float d) => new Vector3 (a.x * d, a.y * d, a.z * d);
        public static float Distance (Vector3 a, Vector3 b) => (a - b).magnitude;
        public override string ToString () => string.Format ("({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion (float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion (0, 0, 0, 1);

        /// <summary>Degrees, applied in Unity's order: z, then x, then y.</summary>
        public static Quaternion Euler (float x, float y, float z)
        {
            Quaternion Axis (float ax, float ay, float az, float deg)
            {
                float h = deg * Mathf.Deg2Rad * 0.5f, s = Mathf.Sin (h);
                return new Quaternion (ax * s, ay * s, az * s, Mathf.Cos (h));
            }
            return Axis (0, 1, 0, y) * Axis (1, 0, 0, x) * Axis (0, 0, 1, z);
        }

        public static float Angle (Quaternion a, Quaternion b)
        {
            float dot = Mathf.Min (Mathf.Abs (a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1f);
            return dot > 0.999999f ? 0f : Mathf.Acos (dot) * 2f * Mathf.Rad2Deg;
        }

        public static Quaternion operator * (Quaternion a, Quaternion b) => new Quaternion (
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator * (Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion (v.x, v.y, v.z, 0) * new Quaternion (-q.x, -q.y, -q.z, q.w);
            return new Vector3 (r.x, r.y, r.z);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static int Min (int a, int b) => Math.Min (a, b);
        public static float Min (float a, float b) => Math.Min (a, b);
        public static float Max (float a, float b) => Math.Max (a, b);
        public static float Abs (float f) => Math.Abs (f);
        public static float Sqrt (float f) => (float)Math.Sqrt (f);
        public static float Pow (float f, float p) => (float)Math.Pow (f, p);
        public static float Log10 (float f) => (float)Math.Log10 (f);
        public static float Sin (float f) => (float)Math.Sin (f);
        public static float Cos (float f) => (float)Math.Cos (f);
        public static float Acos (float f) => (float)Math.Acos (f);
        public static float Clamp01 (float value) => Math.Clamp (value, 0f, 1f);

        public static float InverseLerp (float a, float b, float value) => a != b ? Clamp01 ((value - a) / (b - a)) : 0f;
    }

    public struct Keyframe
    {
        public float time, value;

        public Keyframe (float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    /// <summary>Linear between keys, clamped at the ends.</summary>
    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve (params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public float Evaluate (float time)
        {
            if (time <= keys[0].time)
                return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                if (time <= keys[i].time)
                {
                    var a = keys[i - 1];
                    var b = keys[i];
                    return a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
                }
            }
            return keys[keys.Length - 1].value;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color (float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect (float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
