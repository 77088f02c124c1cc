/*
 * Stand-in for the engine's maths and colour types: Mathf, vectors, quaternions, rectangles,
 * colours and the HTML colour parser, each with just the members the mod and the example call.
 */
using System;
using System.Globalization;

namespace UnityEngine
{
    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);

        public static int RoundToInt(float value) => (int)Math.Round(value, MidpointRounding.ToEven);

        public static int CeilToInt(float value) => (int)Math.Ceiling(value);

        public static int FloorToInt(float value) => (int)Math.Floor(value);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static int Max(int a, int b) => Math.Max(a, b);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Abs(float value) => Math.Abs(value);

        public static float Sign(float value) => value >= 0f ? 1f : -1f;
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);

        public static Vector2 operator /(Vector2 vector, float divisor) => new Vector2(vector.x / divisor, vector.y / divisor);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z = 0f)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion identity => new Quaternion { w = 1f };

        /// <summary>Rotates the point: v + 2w(q x v) + 2q x (q x v).</summary>
        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            float tx = 2f * (rotation.y * point.z - rotation.z * point.y);
            float ty = 2f * (rotation.z * point.x - rotation.x * point.z);
            float tz = 2f * (rotation.x * point.y - rotation.y * point.x);
            return new Vector3(
                point.x + rotation.w * tx + (rotation.y * tz - rotation.z * ty),
                point.y + rotation.w * ty + (rotation.z * tx - rotation.x * tz),
                point.z + rotation.w * tz + (rotation.x * ty - rotation.y * tx));
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }

        public float y { get; set; }

        public float width { get; set; }

        public float height { get; set; }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class ColorUtility
    {
        /// <summary>Reads #RRGGBB.</summary>
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = default;
            // Only #RRGGBB parses here. Unity also accepts #RGB, #RGBA, #RRGGBBAA and colour names
            // such as red, and all of those give false in this stub.
            if (html == null || html.Length != 7 || html[0] != '#' ||
                !int.TryParse(html.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
            {
                return false;
            }
            color = new Color((value >> 16) / 255f, ((value >> 8) & 255) / 255f, (value & 255) / 255f);
            return true;
        }
    }
}
