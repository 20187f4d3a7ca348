/*
 * Checks that loading the plug-in reads the cfg, patches TeleportWorld.Teleport and creates the
 * map layers, and that destroying it undoes the patch and saves the trail. It also checks that
 * debug log lines appear only after DebugLog is switched on.
 */
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace OdinsThread.Tests;

public class LoadTests : Host
{
    [Fact]
    public void Load_binds_settings_from_the_cfg_patches_and_creates_the_trail_then_unloads()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, Plugin.Guid + ".cfg"), "[Trail]\n# edited\nSpacing = 50\nMaxDays = 3\n\n[General]\nToggleKey = T + LeftAlt\n");
        Plugin plugin = Start();

        // Spacing = 50 in the file is expected to read back as 20, while MaxDays = 3 is taken as
        // written, and keys missing from the file keep their defaults.
        Assert.Equal(20f, Plugin.Spacing.Value);
        Assert.Equal(3, Plugin.MaxDays.Value);
        Assert.Equal(KeyCode.LeftAlt, Assert.Single(Plugin.ToggleKey.Value.Modifiers));
        Assert.Equal(20000, Plugin.MaxPoints.Value);
        Assert.Equal("gold", Plugin.Colour.Value);
        var teleport = AccessTools.Method(typeof(TeleportWorld), "Teleport");
        Assert.Single(Harmony.GetPatchInfo(teleport).Prefixes);
        Assert.NotNull(plugin.GetComponentInChildren<MapLayers>());
        Assert.Contains("[Info   : Odin's Thread] Odin's Thread 0.1.0 loaded.", Output);

        // Unloading must clear Trail.Instance, remove the prefix and still write the trail file.
        Object.Destroy(plugin);
        Assert.Null(Trail.Instance);
        Assert.Empty(Harmony.GetPatchInfo(teleport).Prefixes);
        Assert.True(File.Exists(TrailFile()));
    }

    [Fact]
    public void DebugLog_writes_loads_saves_breaks_deaths_and_portal_trips()
    {
        Start();
        // This 100 m jump comes before DebugLog is on, so it must not be logged.
        Goto(100f, 0f, 0f);
        Assert.DoesNotContain("Jumped", Output);

        Plugin.DebugLog.Value = true;
        Goto(0f, 0f, 0f);
        var gate = new GameObject("Portal").AddComponent<TeleportWorld>();
        gate.m_target = new Vector3(300f, 0f, 0f);
        gate.Teleport(Me);
        Frames(3);
        Me.OnDeath();
        // Six points: the start at the origin, the jump out to 100, the jump back to 0, the portal
        // entry at (0, 0), the exit at (300, 0) and the death mark at (300, 0).
        foreach (string line in new[] { "Loaded 0 trail points from Astrid__Midgard_2a.thread.", "Jumped 100 m in one frame. The thread breaks.",
            "Into a portal at (0, 0).", "Came out of a portal at (300, 0).", "Died at (300, 0). Marked.", "Saved 6 points (death)." })
            Assert.Contains("[Info   : Odin's Thread] " + line, Output);
    }
}
