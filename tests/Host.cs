/*
 * Gives each test a fresh host by resetting World, pointing Paths.ConfigPath at a unique temporary
 * folder and capturing console output so tests can read log lines. Tests call Start first, which
 * loads the plug-in, logs Astrid in and runs one frame. Walk, Goto, Wait and Frames then move the
 * player and run frames of 0.1 seconds each. Parallel runs are switched off because World, the
 * console and the config path are shared by the whole process.
 */
using System;
using System.IO;
using BepInEx;
using OdinsThread;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OdinsThread.Tests;

/// <summary>Plays the host: loads the plug-in as BepInEx does, logs a world in and runs frames.</summary>
public abstract class Host : IDisposable
{
    /// <summary>
    /// Kept so that Dispose can give the console back after the test.
    /// </summary>
    readonly TextWriter _console = System.Console.Out;
    readonly StringWriter _out = new StringWriter();
    /// <summary>
    /// A new folder for each test instance, so config and trail files never carry over between
    /// tests; Dispose deletes it.
    /// </summary>
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "odinsthread-" + Guid.NewGuid().ToString("N"));

    protected Host()
    {
        World.Reset();
        Paths.ConfigPath = Dir;
        System.Console.SetOut(_out);
    }

    public void Dispose()
    {
        World.Reset();
        System.Console.SetOut(_console);
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
    }

    protected string Output => _out.ToString();
    internal static Trail Trail => Trail.Instance;
    internal static System.Collections.Generic.List<TrailPoint> Points => Trail.Instance.Points;
    protected static Player Me => Player.m_localPlayer;
    protected static string TrailFile(string file = "Astrid__Midgard_2a.thread") => Path.Combine(Paths.ConfigPath, "OdinsThread", file);

    /// <summary>The plug-in loaded as the host loads it, Astrid in Midgard (UID 42) at the origin, and one frame run.</summary>
    protected static Plugin Start()
    {
        Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        World.Login("Astrid", "Astrid", "Midgard", 42, new Vector3(0f, 0f, 0f));
        Frames(1);
        return plugin;
    }

    protected static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Frame(0.1f);
    }

    /// <summary>
    /// Rounds up to whole frames of 0.1 s, so Wait(2f) runs 20 frames.
    /// </summary>
    protected static void Wait(float seconds) => Frames((int)Math.Ceiling(seconds * 10f));

    /// <summary>Walks on the ground to (x, z), half a metre a frame.</summary>
    protected static void Walk(float x, float z)
    {
        Vector3 from = Me.transform.position;
        // One frame per half metre, rounded up, so a 40 m walk runs 80 frames; a walk of zero
        // distance runs no frames at all.
        int steps = (int)Math.Ceiling(new Vector3(x - from.x, 0f, z - from.z).magnitude / 0.5f);
        for (int i = 1; i <= steps; i++)
        {
            // Moves a fraction i/steps of the way and keeps the height, so the last step lands
            // exactly on the target.
            Me.transform.position = new Vector3(from.x + (x - from.x) * i / steps, from.y, from.z + (z - from.z) * i / steps);
            Frames(1);
        }
    }

    protected static void Goto(float x, float y, float z)
    {
        Me.transform.position = new Vector3(x, y, z);
        Frames(1);
    }

    protected static void AssertAt(int index, float x, float z, byte flags)
    {
        TrailPoint p = Points[index];
        // Rounding to two decimals absorbs float drift from Walk's steps, and comparing one tuple
        // shows all three values when the assert fails.
        Assert.Equal((x, z, flags), ((float)Math.Round(p.X, 2), (float)Math.Round(p.Z, 2), p.Flags));
    }
}
