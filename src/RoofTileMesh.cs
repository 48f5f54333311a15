using System.Collections.Generic;
using UnityEngine;

namespace Brickwork
{
    // Clay roof tile meshes: a shallow curved tile, a half-round ridge tile and the half-round
    // plate that closes the ridge's end. Length runs along local z, width along local x.
    public static class RoofTileMesh
    {
        // Eight segments across the width are enough for a smooth curve at roof scale.
        const int Segments = 8;

        public static Mesh Create(float width, float length, bool ridge)
        {
            // A field tile dips 0.012 at its middle; a ridge tile is a half round of radius width / 2.
            float r = width / 2, thickness = ridge ? 0.015f : 0.012f;
            var profile = new List<Vector2>();
            for (int i = 0; i <= Segments; i++)
            {
                float u = i / (float)Segments;
                profile.Add(ridge ? Arc(r, u) : new Vector2(-r + width * u, -0.012f * Mathf.Sin(Mathf.PI * u)));
            }
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            // The outer and inner faces lie half the thickness either side of the profile, along
            // its normal.
            var outer = new List<Vector2>(); var inner = new List<Vector2>();
            for (int i = 0; i <= Segments; i++)
            {
                Vector2 along = profile[System.Math.Min(i + 1, Segments)] - profile[System.Math.Max(i - 1, 0)];
                Vector2 normal = new Vector2(-along.y, along.x) * (thickness / 2 / along.magnitude);
                outer.Add(profile[i] + normal); inner.Add(profile[i] - normal);
            }
            float back = -length / 2, front = length / 2;
            for (int i = 0; i < Segments; i++)
            {
                Quad(vertices, uvs, triangles, At(outer[i], back), At(outer[i], front), At(outer[i + 1], front), At(outer[i + 1], back));
                Quad(vertices, uvs, triangles, At(inner[i + 1], back), At(inner[i + 1], front), At(inner[i], front), At(inner[i], back));
                Quad(vertices, uvs, triangles, At(inner[i], back), At(outer[i], back), At(outer[i + 1], back), At(inner[i + 1], back));
                Quad(vertices, uvs, triangles, At(inner[i + 1], front), At(outer[i + 1], front), At(outer[i], front), At(inner[i], front));
            }
            Quad(vertices, uvs, triangles, At(inner[0], back), At(inner[0], front), At(outer[0], front), At(outer[0], back));
            Quad(vertices, uvs, triangles, At(outer[Segments], back), At(outer[Segments], front), At(inner[Segments], front), At(inner[Segments], back));
            return Build(ridge ? "Ridge tile" : "Clay tile", vertices, uvs, triangles);
        }

        // A half-round plate of radius width / 2, centred like the ridge tile it closes.
        public static Mesh EndCap(float width, float thickness)
        {
            float r = width / 2;
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            var rim = new List<Vector2>();
            for (int i = 0; i <= Segments; i++) rim.Add(Arc(r, i / (float)Segments));
            // Both faces are fans from the middle of the flat edge, wound in opposite directions.
            for (int face = -1; face <= 1; face += 2)
            {
                int start = vertices.Count;
                vertices.Add(new Vector3(0, -r / 2, face * thickness / 2)); uvs.Add(new Vector2(0.5f, 0));
                foreach (Vector2 p in rim) { vertices.Add(new Vector3(p.x, p.y, face * thickness / 2)); uvs.Add(new Vector2(p.x / width + 0.5f, p.y / r + 0.5f)); }
                for (int i = 1; i <= Segments; i++)
                { triangles.Add(start); triangles.Add(start + (face == 1 ? i + 1 : i)); triangles.Add(start + (face == 1 ? i : i + 1)); }
            }
            rim.Add(rim[0]);
            for (int i = 0; i <= Segments; i++)
                Quad(vertices, uvs, triangles, At(rim[i], -thickness / 2), At(rim[i + 1], -thickness / 2), At(rim[i + 1], thickness / 2), At(rim[i], thickness / 2));
            return Build("Ridge end cap", vertices, uvs, triangles);
        }

        // The half round of the ridge, from u = 0 at its left foot to 1 at its right, centred on
        // the origin: it runs from y = -r / 2 to r / 2.
        static Vector2 Arc(float r, float u) { return new Vector2(-r * System.MathF.Cos(Mathf.PI * u), r * Mathf.Sin(Mathf.PI * u) - r / 2); }

        static Vector3 At(Vector2 p, float z) { return new Vector3(p.x, p.y, z); }

        // Each quad gets its own four vertices, so RecalculateNormals keeps the edges hard.
        static void Quad(List<Vector3> vertices, List<Vector2> uvs, List<int> triangles, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int start = vertices.Count;
            vertices.AddRange(new[] { a, b, c, d });
            uvs.AddRange(new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right });
            triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
        }

        static Mesh Build(string name, List<Vector3> vertices, List<Vector2> uvs, List<int> triangles)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
    }
}
