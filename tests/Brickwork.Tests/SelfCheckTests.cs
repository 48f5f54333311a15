/*
 * Runs Player.dll from the test output folder under dotnet with each set of flags, in its own
 * process, and waits up to three minutes; if the player does not quit, the process tree is killed
 * and the test fails. XDG_CONFIG_HOME points at a fresh temporary folder, and the save folder
 * under it holds only the seeded three-brick house-v6.json. A pass needs exit code 0 and the
 * expected line in standard output, plus, when a capture name is given, a PNG of the expected size
 * in the save folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Brickwork.Tests
{
    // Each self-check runs the built player with its flag, in a fresh save folder.
    public class SelfCheckTests
    {
        [Theory]
        [InlineData("--smoke-test", "BRICKWORK_SMOKE_OK", "smoke.png")]
        [InlineData("--fast-wall-test", "FAST_WALL_TEST_OK: stops=", null)]
        [InlineData("--roof-test", "BRICKWORK_ROOF_TEST_OK: 323 members", "roof-test.png")]
        [InlineData("--load-test", "BRICKWORK_LOAD_TEST_OK: 3", "load-test.png")]
        [InlineData("--load-test --tree-view", "BRICKWORK_LOAD_TEST_OK: 3", "real-tree-test.png")]
        public async Task SelfCheckPasses(string flags, string okLine, string capture)
        {
            string config = Directory.CreateTempSubdirectory("brickwork").FullName, saves = Path.Combine(config, "unity3d", "DefaultCompany", "Brickwork");
            // The load test reads a save: three bricks of the first course.
            Directory.CreateDirectory(saves);
            File.WriteAllText(Path.Combine(saves, "house-v6.json"),
                "{\"version\":5,\"plan\":\"cottage-4x3-gable-v1\",\"units\":\"metres\",\"upAxis\":\"Y\",\"bricks\":[{\"row\":0,\"slot\":0},{\"row\":0,\"slot\":1},{\"row\":0,\"slot\":2}],\"roof\":[]}");
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Player.dll")}\" {flags}") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["XDG_CONFIG_HOME"] = config;
            using Process player = Process.Start(start);
            // Both streams are read from the start, before the wait, so a full pipe buffer cannot
            // stall the player.
            Task<string> output = player.StandardOutput.ReadToEndAsync(), errors = player.StandardError.ReadToEndAsync();
            using (var limit = new CancellationTokenSource(TimeSpan.FromMinutes(3)))
                try { await player.WaitForExitAsync(limit.Token); }
                catch (OperationCanceledException) { player.Kill(true); Assert.Fail("the player did not quit: " + await errors); }
            Assert.True(player.ExitCode == 0, await errors);
            Assert.Contains(okLine, await output);
            // The fast-wall case has no capture, so it ends after the output check.
            if (capture == null) return;
            byte[] png = File.ReadAllBytes(Path.Combine(saves, capture));
            // The first four bytes must match the start of the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
            // The header's width and height, big-endian: 1280 x 800.
            Assert.Equal(new byte[] { 0, 0, 5, 0, 0, 0, 3, 0x20 }, png[16..24]);
            // Only the smoke test also writes a result file, which must start with PASS.
            if (flags == "--smoke-test") Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(saves, "smoke-result.txt")));
        }
    }
}
