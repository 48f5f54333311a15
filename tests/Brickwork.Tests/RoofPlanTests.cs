/*
 * Checks RoofPlan's support, removal and validation rules directly on the static plan, with no
 * game running. Wall bricks are passed as sets of WallPlan keys and installed roof parts as sets
 * of part ids. Bricks builds the keys for every slot of the lower rows, and Before marks every
 * lower-id part installed, so each test changes only the condition it is checking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Brickwork.Tests
{
    // The roof's rules, on the plan itself.
    public class RoofPlanTests
    {
        /// <summary>
        /// Rows count from 0, so Bricks(n) covers rows 0 to n - 1; for example, Bricks(42) stops at
        /// row 41 and leaves row 42 open.
        /// </summary>
        static HashSet<int> Bricks(int rows)
        {
            var bricks = new HashSet<int>();
            for (int r = 0; r < rows; r++) for (int s = 0; s < WallPlan.Slots(r); s++) bricks.Add(WallPlan.Key(r, s));
            return bricks;
        }
        static RoofPlan.Part First(int kind) => RoofPlan.Parts.First(p => p.kind == kind);
        // Every part below the given one in id order, so each has what it rests on.
        static HashSet<int> Before(int id) => new HashSet<int>(Enumerable.Range(0, id));

        [Fact]
        public void PurlinWaitsForItsSeatBricks()
        {
            // All rows below purlin 0's seat row are not enough; adding its wallSupports keys
            // makes it supported with no roof parts installed.
            HashSet<int> walls = Bricks(WallPlan.SeatRow(0)), none = new HashSet<int>();
            Assert.False(RoofPlan.Supported(0, walls, none));
            walls.UnionWith(RoofPlan.Parts[0].wallSupports);
            Assert.True(RoofPlan.Supported(0, walls, none));
            // The middle purlin's pocket bottom, 3.37, is row 42's bed: row 42 goes on beside
            // the pocket before the purlin, row 43 waits for it.
            HashSet<int> high = Bricks(42);
            // With rows 0 to 41 laid and no purlins, some row-42 slot beside pocket 2 that is not
            // automatic must already be placeable.
            Assert.Contains(Enumerable.Range(0, WallPlan.Slots(42)), s => WallPlan.NearPocket(42, s, 2) && !WallPlan.Automatic(42, s) && WallPlan.CanPlace(high, none, 42, s));
        }

        [Fact]
        public void RafterWaitsForItsPurlinsAndItsWall()
        {
            RoofPlan.Part rafter = RoofPlan.Parts[5];
            HashSet<int> walls = Bricks(WallPlan.Rows), purlins = new HashSet<int> { 0, 1 };
            // With every wall row laid, part 5 fails with purlins {0, 1} and passes once 2 is
            // added.
            Assert.False(RoofPlan.Supported(5, walls, purlins));
            purlins.Add(2);
            Assert.True(RoofPlan.Supported(5, walls, purlins));
            // Taking away the first key in its wallSupports makes it fail again, so walls count as
            // well as purlins.
            walls.Remove(rafter.wallSupports[0]);
            Assert.False(RoofPlan.Supported(5, walls, purlins));
        }

        [Fact]
        public void TilesGoOnFromTheEavesUp()
        {
            HashSet<int> walls = Bricks(WallPlan.Rows);
            // First(2) takes the lowest-index kind-2 part as the eave, and above is a kind-2 part
            // that depends on it and must sit higher.
            RoofPlan.Part eave = First(2);
            RoofPlan.Part above = RoofPlan.Parts.First(p => p.kind == 2 && p.dependencies.Contains(eave.id));
            Assert.True(above.a.y > eave.a.y);
            HashSet<int> installed = Before(eave.id);
            Assert.True(RoofPlan.Supported(eave.id, walls, installed));
            Assert.False(RoofPlan.Supported(above.id, walls, installed));
            installed.Add(eave.id);
            Assert.True(RoofPlan.Supported(above.id, walls, installed));
        }

        [Fact]
        public void APartThatAnotherRestsOnStays()
        {
            var installed = new HashSet<int> { 0, 1, 2, 5 };
            // Part 5 is installed on top of 0, so 0 cannot be removed until 5 is taken off.
            Assert.False(RoofPlan.CanRemove(0, installed));
            Assert.True(RoofPlan.CanRemove(5, installed));
            installed.Remove(5);
            Assert.True(RoofPlan.CanRemove(0, installed));
        }

        [Fact]
        public void ValidateRefusesBadIdsAndTakesNoRoof()
        {
            HashSet<int> walls = Bricks(WallPlan.Rows);
            // A null list gives an empty roof, and every id in order passes on full walls. An id
            // past the end, a repeated id, part 5 without its prerequisites, or part 0 without its
            // seat bricks each throw ArgumentException.
            Assert.Empty(RoofPlan.Validate(null, walls));
            Assert.Equal(RoofPlan.Parts.Count, RoofPlan.Validate(Enumerable.Range(0, RoofPlan.Parts.Count).ToList(), walls).Count);
            Assert.Throws<ArgumentException>(() => RoofPlan.Validate(new List<int> { RoofPlan.Parts.Count }, walls));
            Assert.Throws<ArgumentException>(() => RoofPlan.Validate(new List<int> { 0, 0 }, walls));
            Assert.Throws<ArgumentException>(() => RoofPlan.Validate(new List<int> { 5 }, walls));
            Assert.Throws<ArgumentException>(() => RoofPlan.Validate(new List<int> { 0 }, Bricks(WallPlan.SeatRow(0))));
        }

        [Fact]
        public void ReadSaveDropsALegacyRoof()
        {
            // A version 2 save under the old plan name has its roof dropped, 99 included, while a
            // default save is checked and throws because part 0 has no walls.
            var legacy = new WallSave { version = 2, plan = "cottage-4x3-v1", roof = new List<int> { 0, 99 } };
            Assert.Empty(RoofPlan.ReadSave(legacy, new HashSet<int>()));
            var current = new WallSave { roof = new List<int> { 0 } };
            Assert.Throws<ArgumentException>(() => RoofPlan.ReadSave(current, new HashSet<int>()));
        }
    }
}
