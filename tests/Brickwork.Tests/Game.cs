using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Xunit;

// The engine stand-in holds one scene, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brickwork.Tests
{
    /// <summary>
    /// Opens the game as stubs/Player does, with a fresh save folder, and plays it through the
    /// host's input: pointer, buttons, keys and IMGUI clicks; it reads what a player would see.
    /// </summary>
    public abstract class Game : IDisposable
    {
        protected readonly string Saves;
        protected Game()
        {
            Host.Clear();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("brickwork").FullName);
            Saves = Application.persistentDataPath;
        }
        public void Dispose() => Host.Clear();

        protected static void Open() { Player.Open(); Frames(); }
        protected static void Frames(int count = 1) { for (int i = 0; i < count; i++) Host.Frame(); }
        protected static IEnumerable<GameObject> Named(string name) => Host.Objects.Where(o => o.name == name);
        protected static Camera View => Named("Workshop camera").Single().GetComponent<Camera>();
        protected static void PointAt(Vector3 world) { Vector3 p = View.WorldToScreenPoint(world); Host.Pointer(p.x, p.y); }
        protected static void Press(int button = 0) { Host.Button(button, true); Frames(); }
        protected static void Release(int button = 0) { Host.Button(button, false); Frames(); }
        protected static void Tap(KeyCode key, KeyCode? held = null)
        {
            if (held.HasValue) Host.Key(held.Value, true);
            Host.Key(key, true); Frames(); Host.Key(key, false);
            if (held.HasValue) Host.Key(held.Value, false);
            Frames();
        }
        // The pass that takes the click drew its texts before it; the next pass shows what it did.
        protected static void Click(string button) { Assert.Contains(button, Host.Texts); Host.Click(button); Frames(2); }
        protected static bool Shows(string text) => Host.Texts.Any(t => t.Contains(text));
        protected static int Built => int.Parse(Host.Texts.Single(t => t.StartsWith("已完成 ")).Split(' ')[1]);

        // Slot centres and the outer face of wall 0 (south, facing the camera), as the plan lays them.
        protected static Vector3 Centre(int row, int slot) { WallPlan.Cell cell = WallPlan.Get(row, slot); return new Vector3(cell.x, 0.22f + row * 0.075f + 0.0375f, cell.z); }
        protected static Vector3 Face(int row, int slot) => Centre(row, slot) - new Vector3(0, 0, 0.0575f);

        protected static List<object> Rows(int rows)
        {
            var bricks = new List<object>();
            for (int r = 0; r < rows; r++) for (int s = 0; s < WallPlan.Slots(r); s++) bricks.Add(new { row = r, slot = s });
            return bricks;
        }
        protected void WriteSave(string file, IEnumerable<object> bricks, int[] roof = null, int version = 5, string plan = "cottage-4x3-gable-v1")
            => File.WriteAllText(Path.Combine(Saves, file), JsonSerializer.Serialize(new { version, plan, units = "metres", upAxis = "Y", bricks, roof = roof ?? new int[0] }));
    }
}
