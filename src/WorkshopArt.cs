/*
 * Supplies the workshop's procedural art and sound. Materials are URP Lit materials whose tint is
 * multiplied by a seeded greyscale base texture. Meshes are built in code: a soft-edged box brick,
 * and a gable brick extruded from WallPlan.Profiles. Environment hands scene setup to
 * CountryYard.Create. WorkshopSound synthesises five clips and creates its AudioSource in Awake,
 * so its play methods only work once Awake has run. Its Muted flag both blocks new sounds and
 * mutes the source.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Brickwork
{
    // Procedural clay, roof tile and timber materials, plus soft-edged and
    // sloped gable brick meshes.
    public static class WorkshopArt
    {
        /// <summary>
        /// Hashes key into the range 0 to count-1 with unchecked shifts, xors and multiplies, so
        /// negative keys wrap rather than throw. The same key and count always give the same index.
        /// The modulo by count throws on zero, so count must be positive.
        /// </summary>
        public static int Variant(int key, int count)
        {
            uint u = unchecked((uint)key + 0x9e3779b9);
            u = unchecked((u ^ (u >> 16)) * 0x85ebca6b);
            u = unchecked((u ^ (u >> 13)) * 0xc2b2ae35);
            return (int)((u ^ (u >> 16)) % (uint)count);
        }

        /// <summary>
        /// Turns roughness into URP smoothness, so the default 0.85 gives 0.15. Instancing lets
        /// renderers that share the material be drawn with GPU instancing.
        /// </summary>
        public static Material Lit(string name, Color colour, float roughness = 0.85f)
        {
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit"))
            { name = name };
            material.SetColor("_BaseColor", colour);
            material.SetFloat("_Smoothness", 1f - roughness);
            material.enableInstancing = true;
            return material;
        }

        /// <summary>
        /// Variant 0 gives the darkest clay and 5 the lightest, and Color.Lerp clamps anything
        /// above 5. The texture is seeded by variant, so a variant always gets the same speckle.
        /// Each call allocates a new material and a new texture.
        /// </summary>
        public static Material Brick(int variant)
        {
            var material = Lit("Handmade clay " + variant, Color.Lerp(
                new Color(0.56f, 0.3f, 0.21f), new Color(0.68f, 0.39f, 0.28f), variant / 5f));
            var surface = new Texture2D(64, 64, TextureFormat.RGB24, true);
            var random = new System.Random(310 + variant);
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                {
                    float shade = 0.78f + 0.2f * (float)random.NextDouble();
                    // About 3.5% of pixels are darkened to roughly 0.51–0.64 against the usual
                    // 0.78–0.98.
                    if (random.NextDouble() < 0.035) shade *= 0.65f;
                    surface.SetPixel(x, y, new Color(shade, shade, shade));
                }
            surface.Apply();
            material.SetTexture("_BaseMap", surface);
            return material;
        }

        public static Material RoofClay(int variant)
        {
            // The tint rises linearly with variant without clamping, so variant 3 gives (0.526,
            // 0.304, 0.198).
            var material = Lit("Weathered roof clay " + variant,
                new Color(0.49f + variant * 0.012f, 0.28f + variant * 0.008f, 0.18f + variant * 0.006f));
            var surface = new Texture2D(128, 128, TextureFormat.RGB24, true);
            var random = new System.Random(700 + variant);
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
                {
                    // Perlin noise is sampled more slowly along x than along y, which stretches
                    // the mottling horizontally. A little seeded noise is added on top.
                    float grain = 0.83f + 0.14f * Mathf.PerlinNoise(x * 0.09f, y * 0.16f)
                        + (float)random.NextDouble() * 0.035f;
                    surface.SetPixel(x, y, new Color(grain, grain, grain));
                }
            surface.Apply();
            material.SetTexture("_BaseMap", surface);
            return material;
        }

        public static Material Wood()
        {
            var material = Lit("Roof timber", new Color(0.54f, 0.38f, 0.23f));
            var surface = new Texture2D(64, 128, TextureFormat.RGB24, true);
            for (int y = 0; y < 128; y++) for (int x = 0; x < 64; x++)
                {
                    // The y scale is eight times smaller than the x scale, so the noise forms
                    // streaks running along the texture's y axis like grain. No random source is
                    // used, so every call gives the same texture.
                    float grain = 0.75f + 0.2f * Mathf.PerlinNoise(x * 0.28f, y * 0.035f);
                    surface.SetPixel(x, y, new Color(grain, grain, grain));
                }
            surface.Apply();
            material.SetTexture("_BaseMap", surface);
            return material;
        }

        public static GameObject Box(string name, Vector3 p, Vector3 size, Material mat,
            Transform parent = null)
        {
            var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            block.name = name;
            // The parent is set first without keeping the world position. Position is then set in
            // world space, while the scale stays local to the parent.
            block.transform.SetParent(parent, false);
            block.transform.position = p;
            block.transform.localScale = size;
            // Assigning sharedMaterial keeps many cubes on one material instead of creating
            // per-renderer copies.
            block.GetComponent<Renderer>().sharedMaterial = mat;
            return block;
        }

        // A brick with softly rounded edges, meshed from a small grid on each face.
        public static Mesh SoftBrick(Vector3 size)
        {
            // Edge radius is at most 0.003 and at most 20% of the smallest side. For size (0.2,
            // 0.065, 0.1), 0.065 × 0.2 = 0.013, so r = 0.003.
            float r = Mathf.Min(0.003f, Mathf.Min(size.x, Mathf.Min(size.y, size.z)) * 0.2f);
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();

            foreach (Vector3 normal in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down,
        Vector3.forward, Vector3.back })
            {
                // Picks a tangent that cannot be parallel to the face normal. Side2 completes the
                // face's axes.
                Vector3 side = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 side2 = Vector3.Cross(normal, side);
                int start = vertices.Count;

                // Each face is a 5×5 vertex grid. The vertices are not shared with neighbouring
                // faces, so each face keeps its own normals.
                for (int j = 0; j <= 4; j++)
                {
                    for (int i = 0; i <= 4; i++)
                    {
                        float[] curve = { -1f, -0.94f, 0f, 0.94f, 1f };
                        // Points on the face are pulled into a box shrunk by r and pushed back out
                        // by r along the offset. Points away from the edges land on the flat face
                        // with the face normal. Points at ±1 wrap round the rounded edge or
                        // corner. The ±0.94 rows put a band of vertices close to each edge.
                        Vector3 local = Vector3.Scale(normal + side * curve[i]
                            + side2 * curve[j], size * 0.5f);
                        Vector3 limit = size * 0.5f - Vector3.one * r;
                        Vector3 clamped = new Vector3(Mathf.Clamp(local.x, -limit.x, limit.x),
                            Mathf.Clamp(local.y, -limit.y, limit.y), Mathf.Clamp(local.z, -limit.z, limit.z));
                        Vector3 outward = (local - clamped).normalized;
                        vertices.Add(clamped + outward * r);
                        normals.Add(outward);
                        uvs.Add(new Vector2(i / 4f, j / 4f));
                    }
                }

                for (int j = 0; j < 4; j++)
                    for (int i = 0; i < 4; i++)
                    {
                        int a = start + j * 5 + i;
                        // Two triangles per grid cell: 16 cells and 32 triangles per face, 192
                        // triangles and 150 vertices in all.
                        triangles.AddRange(new[] { a, a + 1, a + 5, a + 1, a + 6, a + 5 });
                    }
            }

            var mesh = new Mesh { name = "Soft edged clay" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // Normals were set explicitly, so only bounds are recalculated.
            mesh.RecalculateBounds();
            return mesh;
        }

        // A gable brick extruded from the planner's profiles.
        public static Mesh GableBrick(Vector3 size, float centreX, float centreY)
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            // Each profile from the planner is extruded along z over the brick's depth, centred on
            // zero.
            foreach (var points in WallPlan.Profiles(size.x, size.y, centreX, centreY))
            {
                var profile = new List<Vector2>();
                foreach (var p in points) profile.Add(new Vector2(p.x, p.y));
                // Face -1 is the back cap and +1 the front. The index order is swapped between
                // them so the two caps face opposite ways.
                for (int face = -1; face <= 1; face += 2)
                {
                    int start = vertices.Count;
                    foreach (var point in profile) { vertices.Add(new Vector3(point.x, point.y, face * size.z / 2f)); uvs.Add(point * 8f); }
                    // Fans triangles from the first profile point, which fills the polygon
                    // correctly when it is convex.
                    for (int i = 1; i < profile.Count - 1; i++)
                    { triangles.Add(start); triangles.Add(start + (face == 1 ? i : i + 1)); triangles.Add(start + (face == 1 ? i + 1 : i)); }
                }
                // Adds one side quad per profile edge, with the modulo closing the last edge back
                // to the first point. The quads use their own vertices, so RecalculateNormals
                // gives flat sides.
                for (int i = 0; i < profile.Count; i++)
                {
                    Vector2 a = profile[i], b = profile[(i + 1) % profile.Count];
                    int start = vertices.Count;
                    vertices.AddRange(new[] { new Vector3(a.x, a.y, -size.z / 2f), new Vector3(b.x, b.y, -size.z / 2f),
                        new Vector3(b.x, b.y, size.z / 2f), new Vector3(a.x, a.y, size.z / 2f) });
                    uvs.AddRange(new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up });
                    triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
                }
            }
            var mesh = new Mesh { name = "Sloped gable brick" };
            mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        public static void Environment()
        {
            CountryYard.Create();
        }
    }

    // Synthesised workshop sounds: clay contacts, mortar, course completion, wood and tile taps.
    public class WorkshopSound : MonoBehaviour
    {
        AudioSource source;
        AudioClip brick, mortar, finish, wood, tile;
        public bool Muted { get; private set; }

        void Awake()
        {
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            brick = Make("Clay contact", 0.17f, 150f, 22f, 0.55f);
            mortar = Make("Mortar sweep", 0.30f, 70f, 8f, 0.9f);
            finish = Make("Course complete", 0.5f, 660f, 7f, 0.04f);
            tile = Make("Tile contact", 0.16f, 920f, 28f, 0.16f);
            wood = Make("Wood fixing", 0.22f, 310f, 24f, 0.23f);
        }

        /// <summary>
        /// Mono clip at 22050 Hz, where seconds × rate is truncated, so 0.17 s gives 3748 samples.
        /// Seeding by name length makes each clip identical on every run.
        /// </summary>
        static AudioClip Make(string name, float seconds, float frequency, float decay, float noise)
        {
            int rate = 22050;
            var data = new float[(int)(rate * seconds)];
            var rng = new System.Random(name.Length);
            float low = 0;
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)rate;
                // One-pole low-pass filter with factor 0.25 that softens white noise into a duller
                // rumble.
                low = Mathf.Lerp(low, (float)rng.NextDouble() * 2 - 1, 0.25f);
                float tone = Mathf.Sin(2 * Mathf.PI * frequency * t)
                    + 0.3f * Mathf.Sin(2 * Mathf.PI * frequency * 1.5f * t);
                // Noise blends the filtered noise against a tone of the base frequency plus a 1.5×
                // partial. The attack ramp reaches full level after about 1.4 ms to avoid a click.
                // The exponential then fades the sound, and mortar's decay of 8 leaves about 9% at
                // 0.3 s.
                data[i] = (low * noise + tone * (1 - noise) * 0.4f)
                    * Mathf.Exp(-decay * t) * Mathf.Min(1, t * 700) * 0.6f;
            }
            var clip = AudioClip.Create(name, data.Length, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        public void Play(bool isMortar, bool completed)
        {
            if (Muted) return;
            // Completion wins over mortar and plays at a fixed pitch. Other contacts vary by up to
            // 6% so repeats sound less identical.
            source.pitch = completed ? 1f : Random.Range(0.94f, 1.06f);
            source.PlayOneShot(completed ? finish : (isMortar ? mortar : brick), 0.65f);
        }

        public void WoodTap()
        {
            if (Muted) return;
            source.pitch = Random.Range(0.93f, 1.07f);
            source.PlayOneShot(wood, 0.7f);
        }

        public void TileTap()
        {
            if (Muted) return;
            source.pitch = Random.Range(0.96f, 1.04f);
            source.PlayOneShot(tile, 0.55f);
        }

        public void Toggle()
        {
            Muted = !Muted;
            // Muting the source also silences clips already playing, while Muted stops new ones
            // from being started.
            source.mute = Muted;
        }
    }
}
