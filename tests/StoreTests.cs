/*
 * Checks when the trail is saved and loaded and what the file store accepts. A save comes due a
 * minute after a change, and also on logout, when the player object goes and on quitting. Each
 * character and world pair has its own file, a file that can't be read is kept with a .bad suffix,
 * and points are pruned by MaxDays and MaxPoints.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace OdinsThread.Tests;

public class StoreTests : Host
{
    [Fact]
    public void Each_character_and_world_has_a_file_saved_a_minute_after_a_change_and_on_logout()
    {
        Start();
        Walk(12f, 0f);
        // After the walk, the save falls due between 57 and 58 seconds of waiting.
        Wait(57f);
        Assert.False(File.Exists(TrailFile()));
        Wait(1f);
        Assert.Equal(2, TrailStore.Load(TrailFile()).Count);

        Walk(12f, 12f);
        // Shutdown saves at once, including the third point from the walk north.
        Game.instance.Shutdown();
        Assert.Equal(3, TrailStore.Load(TrailFile()).Count);

        Frames(1);
        // A different character in the same world starts from its own single point.
        World.Login("Bjorn", "Bjorn", "Midgard", 42, new Vector3(5f, 0f, 5f));
        Frames(1);
        Assert.Single(Points);
        // Switching worlds saves Bjorn's file, and world UID 43 gives Astrid a fresh thread.
        World.Login("Astrid", "Astrid", "Midgard", 43, new Vector3(0f, 0f, 0f));
        Frames(1);
        Assert.Single(TrailStore.Load(TrailFile("Bjorn__Midgard_2a.thread")));
        Assert.Single(Points);
        // Back in UID 42, the three saved points load and login adds a fourth; the UID 43 session
        // has been saved under its own file.
        World.Login("Astrid", "Astrid", "Midgard", 42, new Vector3(0f, 0f, 0f));
        Frames(1);
        Assert.Equal(4, Points.Count);
        Assert.True(File.Exists(TrailFile("Astrid__Midgard_2b.thread")));
    }

    [Fact]
    public void The_trail_is_saved_when_the_player_goes_and_on_quitting()
    {
        Start();
        // Removing the player object saves the trail.
        Object.Destroy(Me.gameObject);
        Frames(1);
        Assert.Single(TrailStore.Load(TrailFile()));

        World.Spawn(new Vector3(30f, 0f, 0f));
        Frames(1);
        Plugin.DebugLog.Value = true;
        // The two points are the first start point and the one opened by the spawn at (30, 0).
        Engine.Quit();
        Assert.Contains("Saved 2 points (quitting).", Output);
    }

    [Fact]
    public void A_damaged_file_is_kept_as_bad_and_a_fresh_thread_starts()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TrailFile()));
        // Three bytes can't be a valid file; the bytes must be kept unchanged beside it and a
        // fresh single-point thread begins.
        File.WriteAllBytes(TrailFile(), new byte[] { 1, 2, 3 });
        Start();
        Assert.Contains("[Warning: Odin's Thread] Couldn't read Astrid__Midgard_2a.thread", Output);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(TrailFile() + ".bad"));
        Assert.Single(Points);
    }

    [Fact]
    public void Save_then_load_gives_the_same_points()
    {
        var points = new List<TrailPoint>
        {
            new TrailPoint { X = 1.5f, Z = -2f, Time = 123.25, Flags = 5 },
            new TrailPoint { X = 3f, Z = 4f, Time = 1e6, Flags = 2 }
        };
        TrailStore.Save(TrailFile(), points);
        // Saving again to the same path must replace the file, and the repeated first point must
        // be kept, so Load returns three points in order.
        TrailStore.Save(TrailFile(), points.Take(1).Concat(points).ToList());
        Assert.Equal(points.Take(1).Concat(points), TrailStore.Load(TrailFile()));
    }

    /// <summary>
    /// The second and third cases use the magic the test treats as valid, so each case fails on one
    /// field only: a wrong magic, version 2 or a negative count.
    /// </summary>
    [Theory]
    [InlineData(0x12345678u, 1, 0)]
    [InlineData(0x5248544Fu, 2, 0)]
    [InlineData(0x5248544Fu, 1, -1)]
    public void Load_refuses_foreign_files_other_versions_and_implausible_counts(uint magic, int version, int count)
    {
        Directory.CreateDirectory(Dir);
        string path = Path.Combine(Dir, "x");
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write(magic);
            w.Write(version);
            w.Write(count);
        }
        Assert.Throws<InvalidDataException>(() => TrailStore.Load(path));
    }

    [Fact]
    public void Points_past_MaxDays_are_forgotten_on_the_half_minute_unless_MaxDays_is_0()
    {
        Start();
        Walk(0f, 12f);
        World.SkipDays(11);
        Walk(12f, 12f);
        // Eleven days on, the start point and the point at (0, 12) are older than MaxDays and go
        // at the next half-minute check; the surviving point becomes a Start point.
        Wait(31f);
        Assert.Single(Points);
        AssertAt(0, 12f, 12f, TrailPoint.Start);

        // With MaxDays 0 nothing ages out, even after 500 days.
        Plugin.MaxDays.Value = 0;
        World.SkipDays(500);
        Wait(31f);
        Assert.Single(Points);
    }

    [Fact]
    public void Past_MaxPoints_the_oldest_go_down_to_95_percent()
    {
        TrailStore.Save(TrailFile(), Enumerable.Range(0, 1000).Select(i => new TrailPoint { X = i }).ToList());
        File.WriteAllText(Path.Combine(Dir, Plugin.Guid + ".cfg"), "[Trail]\nMaxPoints = 1000\n");
        Start();
        // 1000 saved points plus the start point at login make 1001; the oldest 51 (x 0 to 50) go,
        // leaving 950 that begin at x 51, which becomes a Start point.
        Assert.Equal(950, Points.Count);
        AssertAt(0, 51f, 0f, TrailPoint.Start);
    }
}
