// Stand-in for the Unity engine's value types, math helpers, assets and the Canvas: plain data,
// with no rendering.
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 one { get { return new Vector2(1, 1); } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public static Vector4 zero { get { return new Vector4(); } }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1, 1); } }
    }

    public static class Mathf
    {
        /// <summary>
        /// When min is above max this returns max, so Clamp(5, 10, 0) gives 0. Unity's Mathf.Clamp
        /// tests the lower bound first and gives 10.
        /// </summary>
        public static int Clamp(int value, int min, int max) { return Math.Min(Math.Max(value, min), max); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
    }

    /// <summary>A blank placeholder: the art is never drawn here.</summary>
    public class Texture : Object { }
    public sealed class Texture2D : Texture { }
    public sealed class Sprite : Object { }
    public sealed class Material : Object { }

    public sealed class AudioSource : Behaviour
    {
        public float volume = 1;
    }

    public enum RenderMode { ScreenSpaceOverlay }

    /// <summary>
    /// Unity's TexCoord2 and TexCoord3 flags are absent here; the flags declared keep Unity's
    /// values.
    /// </summary>
    [Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, Normal = 8, Tangent = 16 }

    /// <summary>The console prints the active canvases in sorting order.</summary>
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public AdditionalCanvasShaderChannels additionalShaderChannels;
    }
}
