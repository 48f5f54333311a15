/*
 * Drives the game through pointer, key, wheel and button input inherited from Game, then checks
 * the brick count, status texts and scene objects that result. Tests that seed a house call
 * WriteSave before Open, so the game starts from that file. Steps inside a test run in order, and
 * each assertion relies on the state left by the input before it, such as undo taking back bricks
 * that came from the save.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Xunit;

namespace Brickwork.Tests
{
    // The jobs a player does with the mouse and keys.
    public class HandTests : Game
    {
        [Fact]
        public void LayABrickByHand()
        {
            Open();
            // The brick's bed lies 0.034 under its centre; 0.24 is the brick's length.
            Vector3 centre = Centre(0, 0), bed = centre - new Vector3(0, 0.034f, 0), half = new Vector3(0.12f, 0, 0);
            // Two plain clicks on the centre are expected to lay nothing yet, so Built is still 0.
            PointAt(centre); Press(); Release(); Press(); Release();
            Assert.Equal(0, Built);
            // Dragging from bed - half to bed + half sweeps the whole 0.24 length along x, from x
            // - 0.12 to x + 0.12, with a frame at each end.
            Press(); PointAt(bed - half); Frames(); PointAt(bed + half); Frames(); Release();
            Assert.True(Shows("● 放砖"));
            // Holding the press on the centre for 30 frames, then releasing, must seat exactly one
            // brick, named Brick 0:0, and show the status checked below.
            PointAt(centre); Press();
            Frames(30); Release();
            Assert.Equal(1, Built);
            Assert.True(Shows("已找平"));
            Assert.Single(Named("Brick 0:0"));
        }

        [Fact]
        public void DelRemovesATopBrickAndRefusesOneUnderAnother()
        {
            // Rows(2) lays the first two courses, so row 1 bricks are on top and row 0 bricks sit
            // under them.
            WriteSave("house-v6.json", Rows(2));
            Open();
            int before = Built;
            // Face(1, 1) is in the top course, so Delete removes it and Built drops by one.
            PointAt(Face(1, 1)); Tap(KeyCode.Delete);
            Assert.Equal(before - 1, Built);
            Assert.True(Shows("已移除砖块。"));
            // Face(0, 3) is under row 1, so Delete is refused and Built stays at before - 1.
            PointAt(Face(0, 3)); Tap(KeyCode.Delete);
            Assert.Equal(before - 1, Built);
            Assert.True(Shows("上面还有砖块，请先从上往下拆除。"));
        }

        [Fact]
        public void UndoTakesBackTheLastBricksThenHasNothing()
        {
            // Only two bricks are saved, row 0 slots 0 and 1, so the undo steps below can empty
            // the house.
            WriteSave("house-v6.json", new object[] { new { row = 0, slot = 0 }, new { row = 0, slot = 1 } });
            Open();
            // A bed of mortar in progress goes first.
            PointAt(Centre(0, 2)); Press(); Release();
            // The first Ctrl+Z only cancels the bed started at slot 2, leaving both saved bricks;
            // the second takes back slot 1.
            Tap(KeyCode.Z, KeyCode.LeftControl);
            Assert.True(Shows("已取消当前砖的施工。"));
            Assert.Equal(2, Built);
            Tap(KeyCode.Z, KeyCode.LeftControl);
            Assert.Equal(1, Built);
            Assert.Empty(Named("Brick 0:1"));
            // The on-screen undo button works like Ctrl+Z: it removes slot 0, and one more press
            // finds nothing left.
            Click("撤销");
            Assert.Equal(0, Built);
            Click("撤销");
            Assert.True(Shows("没有可撤销的放置。"));
        }

        [Fact]
        public void SaveWritesSortedBricksAndKeepsTheLastAsBackup()
        {
            // The v5 file lists slots 2, 0, 1 out of order, and F5 must write house-v6.json with
            // them as 0, 1, 2.
            WriteSave("house-v5.json", new object[] { new { row = 0, slot = 2 }, new { row = 0, slot = 0 }, new { row = 0, slot = 1 } });
            Open();
            Tap(KeyCode.F5);
            string path = Path.Combine(Saves, "house-v6.json"), first = File.ReadAllText(path);
            var slots = JsonDocument.Parse(first).RootElement.GetProperty("bricks").EnumerateArray().Select(b => b.GetProperty("slot").GetInt32());
            Assert.Equal(new[] { 0, 1, 2 }, slots);
            // After one undo, saving again must move the earlier file text into the .bak copy and
            // leave 2 bricks in the new file.
            Tap(KeyCode.Z, KeyCode.LeftControl); Click("保存 F5");
            Assert.Equal(first, File.ReadAllText(path + ".bak"));
            Assert.Equal(2, JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("bricks").GetArrayLength());
        }

        [Fact]
        public void LoadRestoresTheSaveAndABadFileLeavesTheHouse()
        {
            WriteSave("house-v6.json", Rows(1));
            Open();
            int saved = Built;
            Assert.Contains(Host.Logs, line => line.StartsWith($"LOAD_OK: bricks={saved}"));
            // Two undos remove bricks in memory only, so F9 reloading the file brings the count
            // back to saved.
            Tap(KeyCode.Z, KeyCode.LeftControl); Tap(KeyCode.Z, KeyCode.LeftControl);
            Tap(KeyCode.F9);
            Assert.Equal(saved, Built);
            // Truncated JSON makes the next load fail; after one more undo the count must stay at
            // saved - 1, so the failed load leaves the house as it was.
            File.WriteAllText(Path.Combine(Saves, "house-v6.json"), "{ \"bricks\": [");
            Tap(KeyCode.Z, KeyCode.LeftControl); Click("恢复存档 F9");
            Assert.True(Shows("读取失败"));
            Assert.Equal(saved - 1, Built);
        }

        [Fact]
        public void AnOldPlanSaveIsMigratedAtStart()
        {
            // Version 2 of the old plan: base rows only, and its old frame goes.
            WriteSave("house-v2.json", Rows(2), roof: new[] { 0, 1 }, version: 2, plan: "cottage-4x3-v1");
            // Opening with only the v2 file must leave one house-v2-before-gable-*.json copy and a
            // house-v6.json at version 5 with the walls kept and the roof list empty.
            Open();
            Assert.Single(Directory.GetFiles(Saves, "house-v2-before-gable-*.json"));
            var rewritten = JsonDocument.Parse(File.ReadAllText(Path.Combine(Saves, "house-v6.json"))).RootElement;
            Assert.Equal(5, rewritten.GetProperty("version").GetInt32());
            Assert.Equal(Rows(2).Count, rewritten.GetProperty("bricks").GetArrayLength());
            Assert.Equal(0, rewritten.GetProperty("roof").GetArrayLength());
            Assert.True(Shows($"保留了 {Rows(2).Count} 块墙砖"));
        }

        [Fact]
        public void RoofPartsGoOnAndComeOffByHand()
        {
            // Walls up to row 32 seat purlins 1 and 5.
            WriteSave("house-v6.json", Rows(33));
            Open();
            Click("屋顶");
            Assert.True(Shows("● 屋顶"));
            Assert.True(Named("檩条 1 guide").Single().activeSelf);
            // The point takes its x and y from end a of Parts[0], and its z of -0.125 is halfway
            // between -0.25 and 0.
            RoofPlan.Part purlin = RoofPlan.Parts[0];
            // Between the rafters at z = -0.25 and 0, so the click is nearest the purlin.
            Vector3 onPurlin = new Vector3(purlin.a.x, purlin.a.y, -0.125f);
            PointAt(onPurlin); Press(); Release();
            Assert.True(Shows("固定 檩条 1"));
            // Escape drops the picked part, so the prompt goes; a 60-frame hold on the same spot
            // then installs it and the count reads 1/31.
            Tap(KeyCode.Escape);
            Assert.False(Shows("固定 檩条 1"));
            Press(); Frames(60); Release();
            Assert.True(Shows("骨架 1/31"));
            // A seat brick under it stays: low on its face, under the pocket.
            PointAt(Face(32, 1) - new Vector3(0, 0.0225f, 0)); Tap(KeyCode.Delete);
            Assert.True(Shows("承托着檩条，请先拆除檩条。"));
            // Deleting the purlin itself is allowed and takes the count back to 0/31.
            PointAt(onPurlin); Tap(KeyCode.Delete);
            Assert.True(Shows("骨架 0/31"));
            RoofPlan.Part rafter = RoofPlan.Parts[11];
            // With purlin 1 gone, a click at the midpoint of Parts[11] must be refused with a
            // message naming purlin 1 as the part to install first.
            PointAt((rafter.a + rafter.b) / 2); Press(); Release();
            Assert.True(Shows("先安装：檩条 1"));
            Click("砌墙");
            Assert.True(Shows("● 砌墙"));
        }

        [Fact]
        public void ViewTurnsResetsHidesGuidesAndMutes()
        {
            Open();
            Vector3 home = View.transform.position;
            Host.Pointer(640, 400);
            // A one-frame right-button drag of Mouse X 5 must move the camera more than 1 unit,
            // and Home must bring it back within 1e-4.
            Host.Button(1, true); Host.Axis("Mouse X", 5); Frames(); Release(1);
            Assert.True(Vector3.Distance(home, View.transform.position) > 1);
            Tap(KeyCode.Home);
            Assert.True(Vector3.Distance(home, View.transform.position) < 1e-4f);
            // Shift pans: the camera moves without turning.
            Vector3 forward = View.transform.rotation * Vector3.forward;
            // With Shift held the same drag moves the camera, but its forward vector must stay
            // within 1e-4 of where it was.
            Host.Key(KeyCode.LeftShift, true); Host.Button(1, true); Host.Axis("Mouse X", 5); Frames(); Host.Key(KeyCode.LeftShift, false); Release(1);
            Assert.True(Vector3.Distance(home, View.transform.position) > 0.1f);
            Assert.True(Vector3.Distance(forward, View.transform.rotation * Vector3.forward) < 1e-4f);
            Tap(KeyCode.Home);
            // The wheel zooms, but not over the panel.
            Host.Wheel(5); Frames();
            Assert.True(Vector3.Distance(home, View.transform.position) > 1);
            // At (100, 700) the pointer is over the panel, so the wheel there must leave the
            // camera at home.
            Tap(KeyCode.Home); Host.Pointer(100, 700); Host.Wheel(5); Frames();
            Assert.True(Vector3.Distance(home, View.transform.position) < 1e-4f);
            // G must hide every Target and deactivate the house outline, and a second G must bring
            // back the same number of targets.
            int guides = Named("Target").Count();
            Tap(KeyCode.G);
            Assert.Empty(Named("Target"));
            Assert.All(Named("House reference"), line => Assert.False(line.activeSelf));
            Tap(KeyCode.G);
            Assert.Equal(guides, Named("Target").Count());
            // M turns sound off and changes the label, and clicking that label must turn it back
            // on.
            Tap(KeyCode.M);
            Assert.Contains("声音：关闭 [M]", Host.Texts);
            Click("声音：关闭 [M]");
            Assert.Contains("声音：开启 [M]", Host.Texts);
        }
    }
}
