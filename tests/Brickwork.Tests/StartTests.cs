/*
 * Opens the game and checks the starting scene. The first test writes no save and expects the
 * yard, the house outline and the guides for the first course. The other two check a lintel shown
 * by a seeded save, and a tree seen from a fixed camera.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Brickwork.Tests
{
    public class StartTests : Game
    {
        [Fact]
        public void StartOpensTheYardAndTheHouseOutline()
        {
            Open();
            Assert.Contains("SAVE_LOCATION: " + Path.Combine(Saves, "house-v6.json"), Host.Logs);
            // No save is written, so the counter starts at 0 and no LOAD_ line is logged.
            Assert.Contains("已完成 0 / 1796 块 · 自由选择墙面", Host.Texts);
            Assert.Single(Named("Ground"));
            Assert.NotNull(Named("Sun").Single().GetComponent<Light>());
            Assert.Single(Named("Tree"));
            var outline = Named("House reference").Select(o => o.GetComponent<LineRenderer>()).ToList();
            Assert.NotEmpty(outline);
            Assert.All(outline, line => Assert.NotNull(line.sharedMaterial));
            var lintels = Named("Automatic lintel").ToList();
            Assert.Equal(2, lintels.Count);
            Assert.All(lintels, lintel => Assert.False(lintel.activeSelf));
            // Both lintels exist at start but are inactive.
            Assert.Equal(20, Named("Spare bricks").Count());
            // Four edges for each open slot of the first course.
            Assert.Equal(4 * Enumerable.Range(0, WallPlan.Slots(0)).Count(s => !WallPlan.Automatic(0, s)), Named("Target").Count());
            Assert.DoesNotContain(Host.Logs, line => line.StartsWith("LOAD_"));
        }

        [Fact]
        public void LintelShowsOnceItsBeamCourseIsReady()
        {
            // Row 23 bears the north wall's beam course (row 24); the south one waits for row 27.
            WriteSave("house-v6.json", Rows(24));
            Open();
            // With rows 0 to 23 laid, exactly one of the two lintels is active.
            Assert.Equal(1, Named("Automatic lintel").Count(lintel => lintel.activeSelf));
        }

        [Fact]
        public void TreeStandsInTheTreeView()
        {
            // The load test's tree view: yaw 14, pitch 24, 15 m from (-1.4, 2.0, 1.0), at 1280 x 800.
            Open();
            Vector3 lookAt = new Vector3(-1.4f, 2.0f, 1.0f);
            // Quaternion.Euler(24, 14, 0) turns the -15 z offset so that the camera sits behind
            // and above the look-at point. A point 2 m above the tree's origin must then project
            // inside the screen with positive depth.
            View.transform.position = lookAt + Quaternion.Euler(24, 14, 0) * new Vector3(0, 0, -15);
            View.transform.LookAt(lookAt);
            Vector3 tree = View.WorldToScreenPoint(Named("Tree").Single().transform.position + Vector3.up * 2);
            Assert.InRange(tree.x, 0, 1280); Assert.InRange(tree.y, 0, 800); Assert.True(tree.z > 0);
        }
    }
}
