/*
 * Describes a saved house and the fixed brick grid it refers to. WallPlan generates the grid once:
 * per-row cell lists for four base walls and two gable triangles, each keyed by row × 100 + slot.
 * A brick counts as supported when the cells placed in the row below, plus two ready beams, cover
 * its full footprint. Rows above a purlin's seat row also wait for that purlin. Profiles clips
 * gable bricks under the roof line and around purlin pockets. Validate checks a WallSave header
 * and its bricks before returning their key set.
 */
using System;
using System.Collections.Generic;

namespace Brickwork
{
    /// <summary>
    /// Row in 0..Rows-1 and slot index within that row's cell list.
    /// </summary>
    [Serializable] public class BrickRecord { public int row; public int slot; public BrickRecord(int row, int slot) { this.row = row; this.slot = slot; } }
    /// <summary>
    /// roof lists installed roof part ids. Validate checks the header and bricks but does not read
    /// this list.
    /// </summary>
    [Serializable] public class WallSave { public int version = 5; public string plan = "cottage-4x3-gable-v1"; public string units = "metres"; public string upAxis = "Y"; public List<BrickRecord> bricks = new List<BrickRecord>(); public List<int> roof = new List<int>(); }
    public static class WallPlan
    {
        /// <summary>
        /// Rows is BaseRows plus GableRows; Columns is not used in this code.
        /// </summary>
        public const int BaseRows = 32, GableRows = 12, Rows = 44, Columns = 16;
        public const float GableHalfWidth = 1.875f, GableRise = 0.9f, Pitch = 0.25f, Course = 0.075f, Depth = 0.115f, Joint = 0.01f, BaseY = 0.22f;
        /// <summary>
        /// Roof line height at x: 3.52 at the ridge (x = 0), falling linearly to 2.62 at x =
        /// ±1.875.
        /// </summary>
        public static float RoofHeight(float x) { return 3.52f - GableRise + GableRise * (1 - Math.Abs(x) / GableHalfWidth); }
        public static bool Legacy(WallSave save) { return save != null && save.version == 2 && save.plan == "cottage-4x3-v1"; }
        /// <summary>
        /// Purlins 0–4 sit at x = -1.5, -0.75, 0, 0.75 and 1.5.
        /// </summary>
        public static float PurlinX(int i) { return (i - 2) * .75f; }
        public static float PocketBottom(int i) { return RoofHeight(PurlinX(i)) - .15f; }
        /// <summary>
        /// Example: i = 2 gives pocket bottom 3.37, and (3.37 - 0.22) / 0.075 = 42, which floats
        /// make 41.999996, so 0.001 is added before the floor. i = 0 gives 2.65, so row 32.
        /// </summary>
        public static int SeatRow(int i) { return (int)Math.Floor((PocketBottom(i) - BaseY) / Course + .001f); }
        /// <summary>
        /// Only walls 0 and 1 qualify. The cell must overlap the 0.15 wide strip (±Course) centred
        /// on the purlin's x.
        /// </summary>
        public static bool NearPocket(int r, int s, int i)
        {
            Cell c = Get(r, s); return c.wall < 2 && c.x + c.width / 2 > PurlinX(i) - Course && c.x - c.width / 2 < PurlinX(i) + Course;
        }
        /// <summary>
        /// Beyond normal support, a brick above a purlin's seat row inside its pocket strip needs
        /// roof id i installed first.
        /// </summary>
        public static bool CanPlace(HashSet<int> bricks, HashSet<int> roof, int r, int s)
        {
            if (!Supported(bricks, r, s)) return false;
            for (int i = 0; i < 5; i++) if (r > SeatRow(i) && NearPocket(r, s, i) && !roof.Contains(i)) return false;
            return true;
        }
        /// <summary>
        /// Cuts the cell span at its edges, at the ridge, at ±tread and at the pocket strip edges.
        /// tread is where the roof line less 0.005 meets the cell top, since 0.48 is GableRise /
        /// GableHalfWidth. Each piece becomes a quad whose top follows that line, capped by the
        /// cell top and any pocket bottom. Empty pieces are dropped, and points are given relative
        /// to the cell centre.
        /// </summary>
        public static List<List<Point>> Profiles(float width, float height, float cx, float cy)
        {
            float left = cx - width / 2, right = cx + width / 2;
            float bottom = cy - height / 2, top = cy + height / 2;
            List<float> cuts = new List<float> { left, right };
            float tread = (RoofHeight(0) - top - .005f) / .48f;
            foreach (float t in new[] { -tread, 0, tread }) if (t > left && t < right) cuts.Add(t);
            for (int i = 0; i < 5; i++)
                foreach (float s in new[] { PurlinX(i) - Course, PurlinX(i) + Course })
                    if (s > left && s < right) cuts.Add(s);
            cuts.Sort();
            List<List<Point>> profiles = new List<List<Point>>();
            for (int i = 0; i < cuts.Count - 1; i++)
            {
                float a = cuts[i], b = cuts[i + 1], roofLimit = top;
                for (int j = 0; j < 5; j++)
                    if ((a + b) / 2 > PurlinX(j) - Course && (a + b) / 2 < PurlinX(j) + Course) roofLimit = Math.Min(roofLimit, PocketBottom(j));
                float leftTop = Math.Max(bottom, Math.Min(roofLimit, RoofHeight(a) - .005f));
                float rightTop = Math.Max(bottom, Math.Min(roofLimit, RoofHeight(b) - .005f));
                if (b - a >= .00001f && Math.Max(leftTop, rightTop) > bottom + .00001f) profiles.Add(new List<Point> { new Point(a - cx, bottom - cy), new Point(b - cx, bottom - cy), new Point(b - cx, rightTop - cy), new Point(a - cx, leftTop - cy) });
            }
            return profiles;
        }
        /// <summary>
        /// Base-row cells count as automatic when narrower than 0.072 after the joint. Gable cells
        /// count when the shoelace area of their clipped profiles is below a 0.072 wide,
        /// full-height piece.
        /// </summary>
        public static bool Automatic(int r, int s)
        {
            if (r < BaseRows) return CellWidth(r, s) - Joint < .072f;
            Cell cell = Get(r, s); float area = 0; const float height = .075f - Joint;
            foreach (List<Point> p in Profiles(cell.width - Joint, height, cell.x, BaseY + (r + .5f) * Course))
                for (int i = 0; i < p.Count; i++) { Point a = p[i], b = p[(i + 1) % p.Count]; area += a.x * b.y - b.x * a.y; }
            return area / 2 < height * .072f;
        }
        /// <summary>
        /// Gable rows shrink their half width linearly, for example 1.875 at row 32 and 0.9375 at
        /// row 38, and drop slivers of 0.012 or less. Base walls 0 and 1 span ±2 and walls 2 and 3
        /// span ±1.5, with alternate rows inset 0.125 at both ends in opposite parity per pair.
        /// </summary>
        static List<Cell>[] Generate()
        {
            List<Cell>[] rows = new List<Cell>[Rows];
            for (int r = 0; r < Rows; r++)
            {
                rows[r] = new List<Cell>();
                if (r >= BaseRows)
                {
                    float halfWidth = GableHalfWidth * (1 - (r - BaseRows) / (float)GableRows);
                    for (int wall = 0; wall < 2; wall++)
                        for (float x = -2 + (r % 2) * .125f; x < 2; x += Pitch)
                        {
                            float a = Math.Max(x, -halfWidth), b = Math.Min(x + Pitch, halfWidth);
                            if (b - a > .012f) Add(rows[r], wall, a, b);
                        }
                    continue;
                }
                for (int w = 0; w < 4; w++)
                {
                    bool turned = w >= 2;
                    float a = turned ? -1.5f : -2, b = -a;
                    if (turned ? r % 2 == 0 : r % 2 == 1) { a += .125f; b -= .125f; }
                    for (float x = a; x < b - .0001f; x += Pitch)
                    {
                        float end = Math.Min(x + Pitch, b);
                        // Openings are ±0.5 wide below the beam row and widen to ±0.75 on it (row
                        // 28 for wall 0, row 24 for wall 1). Bricks crossing an opening are cut at
                        // its edges.
                        float openingHalf = (w == 0 && r < 28) || (w == 1 && r >= GableRows && r < 24) ? .5f
                            : (w == 0 && r == 28) || (w == 1 && r == 24) ? .75f : 0;
                        if (openingHalf > 0 && x < openingHalf && end > -openingHalf)
                        {
                            if (x < -openingHalf) Add(rows[r], w, x, -openingHalf);
                            if (end > openingHalf) Add(rows[r], w, openingHalf, end);
                        }
                        else Add(rows[r], w, x, end);
                    }
                }
                // Key packs the slot into row × 100 + slot, so 100 or more slots in a row would
                // collide.
                if (rows[r].Count >= 100) throw new Exception("Key capacity exceeded");
            }
            return rows;
        }
        static void Add(List<Cell> list, int wall, float a, float b)
        {
            if (b - a < .001f) return;
            // Walls 0 and 1 run along x at z = ±1.4375, and walls 2 and 3 run along z at x =
            // ±1.9375. width is always measured along the run.
            list.Add(new Cell { x = wall < 2 ? (a + b) / 2 : (wall == 2 ? -1.9375f : 1.9375f), z = wall >= 2 ? (a + b) / 2 : (wall == 0 ? -1.4375f : 1.4375f), width = b - a, wall = wall });
        }
        static readonly List<Cell>[] cells = Generate();
        public struct Cell { public float x, z, width; public int wall; public bool Turn => wall >= 2; }
        public static Cell Get(int r, int s) { return cells[r][s]; }
        public static int Slots(int r) { return r < 0 || r >= Rows ? 0 : cells[r].Count; }
        public static int Total { get { int total = 0; foreach (List<Cell> row in cells) total += row.Count; return total; } }
        /// <summary>
        /// Row 3, slot 7 gives 307. Callers decode keys with key / 100 and key % 100.
        /// </summary>
        public static int Key(int r, int s) { return r * 100 + s; }
        public static bool Valid(int r, int s) { return r >= 0 && r < Rows && s >= 0 && s < Slots(r); }
        public static float CellWidth(int r, int s) { return Get(r, s).width; }
        public static float Centre(int r, int s) { return Get(r, s).x; }
        static float Overlap(float a, float b, float c, float d) { return Math.Max(0, Math.Min(b, d) - Math.Max(a, c)); }
        /// <summary>
        /// Plan-view overlap of two footprints, each 0.125 deep across its wall and width long
        /// along it; Turn swaps the axes.
        /// </summary>
        static float Area(Cell a, Cell b)
        {
            float ax = a.Turn ? .125f : a.width, az = a.Turn ? a.width : .125f;
            float bx = b.Turn ? .125f : b.width, bz = b.Turn ? b.width : .125f;
            return Overlap(a.x - ax / 2, a.x + ax / 2, b.x - bx / 2, b.x + bx / 2) * Overlap(a.z - az / 2, a.z + az / 2, b.z - bz / 2, b.z + bz / 2);
        }
        /// <summary>
        /// The summed overlap from the row below must equal the whole footprint (width × 0.125,
        /// less a small tolerance). So a brick half over a gap is unsupported.
        /// </summary>
        static bool Covered(HashSet<int> placed, int below, Cell c, bool beams)
        {
            float area = 0;
            for (int s = 0; s < Slots(below); s++) if (placed.Contains(Key(below, s))) area += Area(c, Get(below, s));
            if (beams) for (int i = 0; i < 2; i++) if (below == BeamRow(i) && BeamReady(placed, i)) area += Area(c, Beam(i));
            return area >= c.width * .125f - 1e-5f;
        }
        public static int BeamRow(int wall) { return wall == 0 ? 28 : 24; }
        /// <summary>
        /// The 1.5 wide beam spans the ±0.75 opening on its beam row.
        /// </summary>
        public static Cell Beam(int wall) { return new Cell { x = 0, z = wall == 0 ? -1.4375f : 1.4375f, width = 1.5f, wall = wall }; }
        /// <summary>
        /// The beam rests when 0.25 wide regions at x = ±0.625 in the row below are each fully
        /// covered. Passing beams = false avoids checking beams recursively.
        /// </summary>
        public static bool BeamReady(HashSet<int> placed, int wall)
        {
            Cell region = Beam(wall); region.width = Pitch;
            region.x = -.625f;
            if (!Covered(placed, BeamRow(wall) - 1, region, false)) return false;
            region.x = .625f;
            return Covered(placed, BeamRow(wall) - 1, region, false);
        }
        /// <summary>
        /// Any valid row-0 cell is supported.
        /// </summary>
        public static bool Supported(HashSet<int> placed, int r, int s) { return Valid(r, s) && (r == 0 || Covered(placed, r - 1, Get(r, s), true)); }
        /// <summary>
        /// Simulates the removal, prunes automatic bricks that lose support, then requires every
        /// remaining brick to stay supported. Roof dependencies are checked separately.
        /// </summary>
        public static bool CanRemove(HashSet<int> placed, int r, int s)
        {
            if (!placed.Contains(Key(r, s))) return false;
            HashSet<int> afterRemoval = new HashSet<int>(placed); afterRemoval.Remove(Key(r, s));
            PruneAutomatic(afterRemoval);
            foreach (int key in afterRemoval) if (!Supported(afterRemoval, key / 100, key % 100)) return false;
            return true;
        }
        public static void PruneAutomatic(HashSet<int> bricks)
        {
            // One pass over rows in ascending order, so a removal in a lower row is seen when
            // higher rows are checked.
            for (int r = 0; r < Rows; r++) for (int s = 0; s < Slots(r); s++) if (Automatic(r, s) && !Supported(bricks, r, s)) bricks.Remove(Key(r, s));
        }
        /// <summary>
        /// Throws ArgumentException on any header mismatch, null or out-of-grid brick, duplicate,
        /// legacy brick in a gable row, count above Total, or unsupported brick. Pocket rules from
        /// CanPlace are not checked.
        /// </summary>
        public static HashSet<int> Validate(WallSave save)
        {
            if (save == null || (!Legacy(save) && ((save.version != 3 && save.version != 4 && save.version != 5) || save.plan != "cottage-4x3-gable-v1") || save.units != "metres" || save.upAxis != "Y" || save.bricks == null || save.bricks.Count > Total)) throw new ArgumentException("Unsupported house save");
            HashSet<int> placed = new HashSet<int>();
            foreach (BrickRecord brick in save.bricks)
            {
                if (brick == null || !Valid(brick.row, brick.slot) || (Legacy(save) && brick.row >= BaseRows) || !placed.Add(Key(brick.row, brick.slot))) throw new ArgumentException("Invalid brick");
            }
            foreach (int key in placed) if (!Supported(placed, key / 100, key % 100)) throw new ArgumentException("Unsupported brick");
            return placed;
        }
        /// <summary>
        /// A 2D point in wall-face coordinates, with x along the wall and y up.
        /// </summary>
        public struct Point { public float x, y; public Point(float x, float y) { this.x = x; this.y = y; } }
    }
}
