using System;
using System.Collections.Generic;
using UnityEngine;

namespace Brickwork
{
    /// <summary>
    /// The roof, part by part: purlins over the gable pockets, rafters, battens, tiles from the
    /// eaves up, ridge tiles, bargeboards, verge tiles and the two ridge end caps. Slope 0 falls to
    /// the west (-x), slope 1 to the east; the ridge runs along z over x = 0.
    /// </summary>
    public static class RoofPlan
    {
        public class Part
        {
            public int id, kind, endSign;
            public string name;
            public Vector3 a, b;
            public float width, thickness, depth;
            public bool edgeRafter;
            public List<int> dependencies = new List<int>(), wallSupports = new List<int>();
        }
        /// <summary>
        /// Eaves at |x| = 2.15 and verges at z = ±1.58, as Workshop's outline draws the finished
        /// roof. A slope has 8 courses; 16 columns of 0.1975 span the 3.16, the outer two verge tiles.
        /// </summary>
        const float Eave = 2.15f, Verge = 1.58f;
        const int Courses = 8, Columns = 14;
        const float Run = Eave / Courses, Column = 2 * Verge / (Columns + 2), Ridge = 0.2f;
        static readonly string[] Slopes = { "西坡", "东坡" }, Ends = { "南", "北" };
        public static readonly List<Part> Parts = Generate();
        /// <summary>
        /// Height above the roof line (the purlin tops): rafters 0.03 thick, battens 0.012 on them,
        /// tiles centred 0.055 up, where the outline draws the finished roof.
        /// </summary>
        static Vector3 At(float x, float lift, float z) { return new Vector3(x, WallPlan.RoofHeight(x) + lift, z); }
        // Ids by kind: purlins 0 to 4, rafters 5 to 30, battens 31 to 46, tiles 47 to 270, ridge
        // tiles 271 to 284, bargeboards 285 to 288, verge tiles 289 to 320, end caps 321 and 322.
        static float Side(int slope) { return slope == 0 ? -1 : 1; }
        static int Rafter(int slope, int k) { return 5 + slope * 13 + k; }
        static int Batten(int slope, int course) { return 31 + slope * Courses + course; }
        static int Tile(int slope, int course, int column) { return 47 + slope * Courses * Columns + course * Columns + column; }
        static int RidgeTile(int k) { return 271 + k; }
        static int Bargeboard(int slope, int end) { return RidgeTile(Columns) + slope * 2 + end; }
        static int VergeTile(int slope, int end, int course) { return 289 + (slope * 2 + end) * Courses + course; }
        static List<Part> Generate()
        {
            List<Part> parts = new List<Part>();
            for (int i = 0; i < 5; i++)
            {
                // The purlin's 0.12 section sits 0.03 up on its bearing pad, so its top meets the
                // roof line: for i = 2 the pocket bottom is 3.37 and the top 3.37 + 0.15 = 3.52.
                float y = WallPlan.PocketBottom(i) + .09f;
                Part purlin = Add(parts, 0, "檩条 " + (i + 1), new Vector3(WallPlan.PurlinX(i), y, -Verge), new Vector3(WallPlan.PurlinX(i), y, Verge), .12f, .12f);
                int r = WallPlan.SeatRow(i);
                for (int s = 0; s < WallPlan.Slots(r); s++) if (WallPlan.NearPocket(r, s, i)) purlin.wallSupports.Add(WallPlan.Key(r, s));
            }
            for (int slope = 0; slope < 2; slope++)
            {
                // 13 rafters at 0.25 centres from z = -1.5 to 1.5; the outer two are the deeper
                // edge rafters, their tops flush with the rest.
                for (int k = 0; k < 13; k++)
                {
                    bool edge = k == 0 || k == 12; float z = -1.5f + k * .25f, lift = edge ? -.015f : .015f;
                    Part rafter = Add(parts, 0, Slopes[slope] + "椽子 " + (k + 1), At(Side(slope) * Eave, lift, z), At(0, lift, z), .03f, .03f);
                    rafter.edgeRafter = edge; rafter.depth = edge ? .09f : .03f;
                    for (int p = 0; p < 3; p++) rafter.dependencies.Add(slope * 2 + p);
                    // Its foot rests on the top course of wall 2 or 3 wherever the two overlap in z.
                    for (int s = 0; s < WallPlan.Slots(31); s++)
                    {
                        WallPlan.Cell cell = WallPlan.Get(31, s);
                        if (cell.wall == 2 + slope && Math.Abs(cell.z - z) < (cell.width + rafter.width) / 2 - .0001f) rafter.wallSupports.Add(WallPlan.Key(31, s));
                    }
                }
            }
            for (int slope = 0; slope < 2; slope++)
                for (int c = 0; c < Courses; c++)
                {
                    // Each batten carries the head of its course, 0.8 of a course up from its foot.
                    float x = Side(slope) * (Eave - (c + .8f) * Run);
                    Part batten = Add(parts, 1, Slopes[slope] + "挂瓦条 " + (c + 1), At(x, .036f, -Verge), At(x, .036f, Verge), .012f, .012f);
                    for (int k = 0; k < 13; k++) batten.dependencies.Add(Rafter(slope, k));
                }
            for (int slope = 0; slope < 2; slope++)
                for (int c = 0; c < Courses; c++)
                    for (int column = 0; column < Columns; column++)
                    {
                        Part tile = AddTile(parts, 2, slope, c, -Verge + Column * (column + 1.5f), Slopes[slope] + "瓦 " + (c + 1) + "-" + (column + 1));
                        tile.dependencies.Add(Batten(slope, c));
                        if (c > 0) tile.dependencies.Add(Tile(slope, c - 1, column));
                    }
            // 14 ridge tiles of 3.16 / 14 ≈ 0.226, each over the top field tiles it overlaps in z.
            float ridgeLength = 2 * Verge / Columns, ridgeY = WallPlan.RoofHeight(0) + WallPlan.Course;
            for (int k = 0; k < Columns; k++)
            {
                float z0 = -Verge + k * ridgeLength, z1 = z0 + ridgeLength;
                Part ridge = Add(parts, 3, "屋脊瓦 " + (k + 1), new Vector3(0, ridgeY, z0), new Vector3(0, ridgeY, z1), Ridge, .015f);
                for (int slope = 0; slope < 2; slope++)
                    for (int column = 0; column < Columns; column++)
                        if (-Verge + Column * (column + 1) < z1 && -Verge + Column * (column + 2) > z0) ridge.dependencies.Add(Tile(slope, Courses - 1, column));
            }
            for (int slope = 0; slope < 2; slope++)
                for (int end = 0; end < 2; end++)
                {
                    // 0.16 deep and 0.022 thick, just outside the purlin ends.
                    float z = (end == 0 ? -1 : 1) * (Verge + .011f);
                    Part board = Add(parts, 4, Slopes[slope] + "博风板 " + Ends[end], At(Side(slope) * Eave, .02f, z), At(0, .02f, z), .16f, .022f);
                    board.dependencies.Add(Rafter(slope, end == 0 ? 0 : 12));
                }
            for (int slope = 0; slope < 2; slope++)
                for (int end = 0; end < 2; end++)
                    for (int c = 0; c < Courses; c++)
                    {
                        Part verge = AddTile(parts, 5, slope, c, (end == 0 ? -1 : 1) * (Verge - Column / 2), Slopes[slope] + "山墙边瓦 " + Ends[end] + " " + (c + 1));
                        verge.endSign = end == 0 ? -1 : 1;
                        verge.dependencies.AddRange(new[] { Bargeboard(slope, end), Batten(slope, c), Tile(slope, c, end == 0 ? 0 : Columns - 1) });
                        if (c > 0) verge.dependencies.Add(VergeTile(slope, end, c - 1));
                    }
            for (int end = 0; end < 2; end++)
            {
                // A 0.024 plate across the open end of the ridge.
                float z = (end == 0 ? -1 : 1) * Verge, outward = end == 0 ? -.024f : .024f;
                Part cap = Add(parts, 6, "脊瓦封头 " + Ends[end], new Vector3(0, ridgeY, z), new Vector3(0, ridgeY, z + outward), Ridge, .024f);
                cap.dependencies.AddRange(new[] { RidgeTile(end == 0 ? 0 : Columns - 1), VergeTile(0, end, Courses - 1), VergeTile(1, end, Courses - 1) });
            }
            return parts;
        }
        static Part Add(List<Part> parts, int kind, string name, Vector3 a, Vector3 b, float width, float thickness)
        {
            Part part = new Part { id = parts.Count, kind = kind, name = name, a = a, b = b, width = width, thickness = thickness, depth = thickness };
            parts.Add(part); return part;
        }
        // A tile runs from the foot of its course to the head, along the slope; width along z.
        static Part AddTile(List<Part> parts, int kind, int slope, int course, float z, string name)
        {
            return Add(parts, kind, name, At(Side(slope) * (Eave - course * Run), .055f, z), At(Side(slope) * (Eave - (course + 1) * Run), .055f, z), Column, .012f);
        }
        public static bool Supported(int id, HashSet<int> bricks, HashSet<int> installed)
        {
            Part part = Parts[id];
            foreach (int dependency in part.dependencies) if (!installed.Contains(dependency)) return false;
            foreach (int key in part.wallSupports) if (!bricks.Contains(key)) return false;
            return true;
        }
        public static bool CanRemove(int id, HashSet<int> installed)
        {
            foreach (int other in installed) if (Parts[other].dependencies.Contains(id)) return false;
            return true;
        }
        /// <summary>
        /// Local z along the timber. Purlins and rafters keep local y up; battens lie on the slope,
        /// local y along its normal: (-0.48, 1, 0) on slope 0, (0.48, 1, 0) on slope 1.
        /// </summary>
        public static Quaternion TimberRotation(Part part)
        {
            Vector3 up = part.kind == 1 ? new Vector3(Math.Sign(part.a.x) * .48f, 1, 0) : Vector3.up;
            return Quaternion.LookRotation((part.b - part.a).normalized, up);
        }
        public static HashSet<int> Validate(List<int> roof, HashSet<int> bricks)
        {
            // Saves from before the roof have none. Throws ArgumentException for an unknown or
            // repeated id, or a part that the bricks and the set itself do not support.
            HashSet<int> installed = new HashSet<int>();
            if (roof == null) return installed;
            foreach (int id in roof) if (id < 0 || id >= Parts.Count || !installed.Add(id)) throw new ArgumentException("Invalid roof part");
            foreach (int id in installed) if (!Supported(id, bricks, installed)) throw new ArgumentException("Unsupported roof part");
            return installed;
        }
        /// <summary>
        /// A legacy save's old frame does not fit the gable plan and is dropped.
        /// </summary>
        public static HashSet<int> ReadSave(WallSave save, HashSet<int> bricks) { return WallPlan.Legacy(save) ? new HashSet<int>() : Validate(save.roof, bricks); }
    }
}
