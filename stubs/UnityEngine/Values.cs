// Stand-in for the Unity engine (UnityEngine.dll): the value types and plain components that the
// plug-in and the game stand-in use. No rendering, physics or sound happens here. Not Unity's code.
using System;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        /// <summary>
        /// A fixed absolute tolerance of 1e-5; Unity's tolerance grows with the larger magnitude of
        /// the two, so large values that Unity calls equal can differ here.
        /// </summary>
        public static bool Approximately(float a, float b) => MathF.Abs(a - b) < 1e-5f;
    }

    public static class Random
    {
        static readonly System.Random s_random = new();

        /// <summary>A whole number from min up to, not including, max.</summary>
        public static int Range(int min, int max) => s_random.Next(min, max);
    }

    public enum KeyCode
    {
        None = 0,
        LeftAlt = 308,
    }

    public class MissingComponentException : Exception
    {
        public MissingComponentException(string message) : base(message) { }
    }

    public class Light : Behaviour
    {
        public float range = 10f;
    }

    public class Collider : Behaviour { }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f, pitch = 1f, minDistance = 1f, maxDistance = 500f;
    }

    public class ParticleSystem : Component { }

    public class Material
    {
        public Color color = new(1f, 1f, 1f, 1f);
    }

    public class MeshRenderer : Component
    {
        public Material material = new();
    }
}
