// Stand-in for the Unity engine's rendering side and URP. It draws nothing: meshes, materials,
// shaders, lights and renderers keep what they are given; the camera projects for real; a capture
// is a blank image of the right size, written as a real PNG by StbImageWriteSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using StbImageWriteSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalAdditionalCameraData : Component { public bool renderPostProcessing { get; set; } }
}

namespace UnityEngine
{
    public enum TextureFormat { RGB24 }
    public enum CameraClearFlags { Skybox }
    public enum LightType { Directional }

    public sealed class Mesh : Object
    {
        internal List<Vector3> vertices = new(), normals = new();
        internal List<Vector2> uv = new();
        internal List<int> triangles = new();
        internal Vector3 min, max;
        public int vertexCount => vertices.Count;
        public void SetVertices(List<Vector3> inVertices) { vertices = new(inVertices); RecalculateBounds(); }
        public void SetNormals(List<Vector3> inNormals) => normals = new(inNormals);
        public void SetUVs(int channel, List<Vector2> uvs) => uv = new(uvs);
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = new(inTriangles);
        public void RecalculateBounds()
        {
            min = max = vertices.Count > 0 ? vertices[0] : Vector3.zero;
            foreach (Vector3 v in vertices)
            {
                min = new(MathF.Min(min.x, v.x), MathF.Min(min.y, v.y), MathF.Min(min.z, v.z));
                max = new(MathF.Max(max.x, v.x), MathF.Max(max.y, v.y), MathF.Max(max.z, v.z));
            }
        }
        // Each vertex takes the sum of its triangles' face normals, which weighs them by area.
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertices.Count];
            for (int i = 0; i + 2 < triangles.Count; i += 3)
            {
                Vector3 a = vertices[triangles[i]], face = Vector3.Cross(vertices[triangles[i + 1]] - a, vertices[triangles[i + 2]] - a);
                for (int k = 0; k < 3; k++) sums[triangles[i + k]] += face;
            }
            normals = new List<Vector3>(Array.ConvertAll(sums, n => n.normalized));
        }
        // The unit cube of CreatePrimitive, shared as the engine shares its built-in mesh.
        internal static readonly Mesh Cube = MakeCube();
        static Mesh MakeCube()
        {
            var corners = new List<Vector3>();
            for (int i = 0; i < 8; i++) corners.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            var cube = new Mesh { name = "Cube" };
            cube.SetVertices(corners);
            cube.SetTriangles(new List<int> { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 }, 0);
            cube.RecalculateNormals();
            return cube;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Shader lit = new() { name = "Universal Render Pipeline/Lit" };
        public static Shader Find(string name) => name == lit.name ? lit : null;
    }

    public static class Resources
    {
        /// <summary>
        /// The build copies the project's Resources folder beside the program. It holds shaders
        /// only, named in their first line (Shader "Brickwork/Guide"); anything else gives null.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".shader");
            if (typeof(T) != typeof(Shader) || !File.Exists(file)) return null;
            return new Shader { name = Regex.Match(File.ReadAllText(file), "Shader\\s+\"([^\"]*)\"").Groups[1].Value } as T;
        }
    }

    public sealed class Material : Object
    {
        internal readonly Shader shader;
        internal readonly Dictionary<string, object> values;
        public bool enableInstancing { get; set; }
        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            values = new(); name = shader.name;
        }
        public Material(Material source) { shader = source.shader; values = new(source.values); name = source.name; enableInstancing = source.enableInstancing; }
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetTexture(string property, Texture2D value) => values[property] = value;
    }

    public sealed class Texture2D : Object
    {
        readonly int width, height;
        readonly Color[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && x < width && y >= 0 && y < height) pixels[y * width + x] = color; }
        public void Apply() { }
        // Camera.Render draws nothing, so the active render texture reads back black.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++) for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, new Color(0, 0, 0));
        }
        // Row 0 is the bottom of the texture and the last row of the PNG.
        public byte[] EncodeToPNG()
        {
            byte[] rgb = new byte[width * height * 3];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
                {
                    Color c = pixels[y * width + x]; int at = ((height - 1 - y) * width + x) * 3;
                    rgb[at] = (byte)(Mathf.Clamp01(c.r) * 255 + 0.5f); rgb[at + 1] = (byte)(Mathf.Clamp01(c.g) * 255 + 0.5f); rgb[at + 2] = (byte)(Mathf.Clamp01(c.b) * 255 + 0.5f);
                }
            using var png = new MemoryStream();
            new ImageWriter().WritePng(rgb, width, height, ColorComponents.RedGreenBlue, png);
            return png.ToArray();
        }
    }

    public sealed class RenderTexture : Object
    {
        internal readonly int width, height;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public static RenderTexture active { get; set; }
        public void Release() { }
    }

    public class Renderer : Component { public Material sharedMaterial { get; set; } }
    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public sealed class LineRenderer : Renderer
    {
        internal Vector3[] positions = new Vector3[0];
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPositions(Vector3[] points) => Array.Copy(points, positions, Math.Min(points.Length, positions.Length));
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }
    public sealed class Light : Component
    {
        public LightType type { get; set; }
        public float intensity { get; set; }
    }

    /// <summary>
    /// Looks along its +z with a vertical field of view; the screen is Screen.width by
    /// Screen.height pixels, or the target texture's size while one is set.
    /// </summary>
    public sealed class Camera : Component
    {
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000;
        public CameraClearFlags clearFlags { get; set; }
        public RenderTexture targetTexture { get; set; }
        public void Render() { }
        float Width => targetTexture != null ? targetTexture.width : Screen.width;
        float Height => targetTexture != null ? targetTexture.height : Screen.height;
        float Tan => MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);
        // x from the left, y from the bottom, z the distance along the camera's forward.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float aspect = Width / Height;
            return new((local.x / (local.z * Tan * aspect) + 1) / 2 * Width, (local.y / (local.z * Tan) + 1) / 2 * Height, local.z);
        }
        public Ray ScreenPointToRay(Vector3 position)
        {
            float aspect = Width / Height;
            Vector3 local = new((position.x / Width * 2 - 1) * Tan * aspect, (position.y / Height * 2 - 1) * Tan, 1);
            return new Ray(transform.position, transform.rotation * local);
        }
    }
}
