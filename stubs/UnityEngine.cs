// Stand-in for the Unity engine, which no registry serves: only the members this project's code
// calls. Nothing is rendered; Graphics.DrawMesh records each call in Graphics.Drawn.
using System;
using System.Collections.Generic;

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

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public override string ToString() => $"({x:0.###}, {y:0.###}, {z:0.###})";
    }

    public struct Quaternion
    {
        /// <summary>
        /// The default struct here carries no components at all, while Unity's identity is the
        /// rotation (0, 0, 0, 1).
        /// </summary>
        public static Quaternion identity => new Quaternion();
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

    /// <summary>Keeps the position and scale it was built from; rotation is not used here.</summary>
    public struct Matrix4x4
    {
        public Vector3 position, scale;

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { position = pos, scale = s };
    }

    public static class Mathf
    {
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);

        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public class Shader
    {
        public string name;
    }

    public class Material
    {
        public string name;
        public Shader shader;
        public byte[] mainTexture;
    }

    public class Mesh
    {
    }

    public class Camera
    {
    }

    /// <summary>Holds the colour last set on it.</summary>
    public class MaterialPropertyBlock
    {
        public Color color;

        public void SetColor(int nameID, Color value) => color = value;
    }

    public class DrawCall
    {
        public Material material;
        public Vector3 position, scale;
        public Color color;
    }

    public static class Graphics
    {
        public static readonly List<DrawCall> Drawn = new List<DrawCall>();

        /// <summary>
        /// Mesh, layer, camera and submesh are ignored, and a null property block throws here,
        /// while Unity accepts null.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties)
        {
            Drawn.Add(new DrawCall { material = material, position = matrix.position, scale = matrix.scale, color = properties.color });
        }
    }
}
