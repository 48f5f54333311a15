// Stand-in for the Unity player: it opens the game's scene, whose one object carries the Workshop
// behaviour, then runs frames at Application.targetFrameRate until Application.Quit, and exits
// with Quit's code. It has no window: input comes from the host (UnityEngine.Host).
using System.Diagnostics;
using System.Threading;
using Brickwork;
using UnityEngine;

public static class Player
{
    /// <summary>The scene: one object with the Workshop behaviour.</summary>
    public static Workshop Open() => new GameObject("Workshop").AddComponent<Workshop>();

    public static int Main()
    {
        Open();
        var clock = Stopwatch.StartNew(); double due = 0;
        while (!Host.Quitting)
        {
            Host.Frame();
            due += Time.deltaTime;
            double ahead = due - clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(System.TimeSpan.FromSeconds(ahead));
        }
        return Host.ExitCode;
    }
}
