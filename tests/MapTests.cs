/*
 * Checks the two map layers, the cut button and the toggle key by reading the vertices
 * TrailGraphic builds. Quads splits a layer's mesh into groups of four and can filter them by the
 * red byte of the first vertex, so the thread line, death crosses and portal rings can be told
 * apart by colour. View narrows both map windows around the world's origin. Every test runs a
 * frame after moving before it reads a mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace OdinsThread.Tests;

public class MapTests : Host
{
    /// <summary>
    /// Red bytes used only to sort quads by colour; a gold of 0.91 gives 0.91 × 255 ≈ 232.
    /// </summary>
    const byte Gold = 232, DeathRed = 217, PortalBlue = 140;

    static TrailGraphic Layer(bool large) =>
        (large ? Minimap.instance.m_mapImageLarge : Minimap.instance.m_mapImageSmall).GetComponentInChildren<TrailGraphic>();

    /// <summary>The quads a layer drew, of one colour (by its red) when given.</summary>
    static List<UIVertex[]> Quads(bool large, byte? red = null)
    {
        List<UIVertex> mesh = Layer(large).Mesh;
        // Integer division drops any vertices left over after the last full group of four.
        return Enumerable.Range(0, mesh.Count / 4).Select(i => mesh.GetRange(i * 4, 4).ToArray())
            .Where(q => red == null || q[0].color.r == red).ToList();
    }

    /// <summary>Both map windows centred on the world's origin, 0.02 of the texture wide.</summary>
    static void View()
    {
        // A window from 0.49 to 0.51 is centred on 0.5 of the texture.
        Minimap.instance.m_mapImageSmall.uvRect = Minimap.instance.m_mapImageLarge.uvRect = new Rect(0.49f, 0.49f, 0.02f, 0.02f);
        Frames(1);
    }

    static Button CutButton => Minimap.instance.m_largeRoot.GetComponentInChildren<Button>();
    static string Label => CutButton.GetComponentInChildren<TMP_Text>().text;

    [Fact]
    public void The_thread_is_drawn_where_the_player_walked_on_both_maps()
    {
        Start();
        View();
        Walk(40f, 0f);
        Frames(1);
        // The fraction of the panel one metre covers: 1/12/2048 of the texture per metre divided
        // by a 0.02 window, about 0.002035, so a point 20 m east sits about 8.14 px right of
        // centre on a 200 px panel.
        float metre = 1f / 12f / 2048f / 0.02f;
        // Each map is checked against the panel width and height the test expects for it.
        foreach ((bool large, float width, float height) in new[] { (false, 200f, 200f), (true, 1000f, 800f) })
        {
            // A straight 40 m walk leaves two points and so one segment, whose quad is centred at
            // 20 m east.
            UIVertex[] quad = Assert.Single(Quads(large));
            Assert.Equal(width / 2f + 20f * metre * width, quad.Average(v => v.position.x), 2);
            Assert.Equal(height / 2f, quad.Average(v => v.position.y), 2);
            // Alpha 153 is the value of a fresh thread, the same one the fading test starts from.
            Assert.Equal(new Color32(Gold, 194, 89, 153), quad[0].color);
        }
    }

    [Fact]
    public void A_break_leaves_a_gap_and_the_line_is_clipped_to_the_panel()
    {
        Start();
        View();
        Walk(40f, 0f);
        // An 80 m jump in one frame breaks the thread, so the two 40 m runs give two quads and
        // nothing joins them.
        Goto(0f, 0f, 80f);
        Walk(40f, 80f);
        Frames(1);
        Assert.Equal(2, Quads(false).Count);

        // 400 m east lies outside the view; the largest x must stay between the right edge at 200
        // and 3 past it.
        Walk(400f, 80f);
        Frames(1);
        Assert.InRange(Quads(false).SelectMany(q => q).Max(v => v.position.x), 200f, 203f);
    }

    [Fact]
    public void Crosses_and_rings_follow_MarkDeaths_and_MarkPortals()
    {
        Start();
        View();
        var gate = new GameObject("Portal").AddComponent<TeleportWorld>();
        gate.m_target = new Vector3(100f, 0f, 0f);
        gate.Teleport(Me);
        Frames(3);
        Me.OnDeath();
        Frames(1);
        // After one portal trip and one death, the cross is drawn as two quads and the rings as
        // twenty quads in all.
        Assert.Equal(2, Quads(false, DeathRed).Count);
        Assert.Equal(20, Quads(false, PortalBlue).Count);

        // Turning both settings off needs only one frame to remove every marker.
        Plugin.MarkDeaths.Value = false;
        Plugin.MarkPortals.Value = false;
        Frames(1);
        Assert.Empty(Quads(false, DeathRed).Concat(Quads(false, PortalBlue)));
    }

    [Fact]
    public void The_thread_fades_with_age_toward_MaxDays_or_slowly_with_MaxDays_0()
    {
        Start();
        View();
        Walk(12f, 0f);
        Frames(1);
        Assert.Equal(153, Quads(false)[0][0].color.a);
        World.SkipDays(5);
        // The check comes just over five seconds later rather than after a single frame.
        Wait(5.1f);
        Assert.Equal(88, Quads(false)[0][0].color.a);
        // A settings change redraws on the next frame; with MaxDays 0 the same five days give a
        // lighter fade, 96 instead of 88.
        Plugin.MaxDays.Value = 0;
        Frames(1);
        Assert.Equal(96, Quads(false)[0][0].color.a);
    }

    [Fact]
    public void OnMinimap_and_OnMap_switch_each_layer_and_the_button()
    {
        Start();
        // OnMinimap hides only the small layer; OnMap hides the large layer and the button;
        // Enabled off hides both even though OnMap is back on.
        Plugin.OnMinimap.Value = false;
        Frames(1);
        Assert.False(Layer(false).gameObject.activeSelf);
        Assert.True(Layer(true).gameObject.activeSelf && CutButton.gameObject.activeSelf);

        Plugin.OnMap.Value = false;
        Frames(1);
        Assert.False(Layer(true).gameObject.activeSelf || CutButton.gameObject.activeSelf);

        Plugin.OnMap.Value = true;
        Plugin.Enabled.Value = false;
        Frames(1);
        Assert.False(Layer(true).gameObject.activeSelf || CutButton.gameObject.activeSelf);
    }

    [Fact]
    public void At_most_16000_line_quads_are_drawn_with_one_log_line_and_later_markers_still_show()
    {
        // 17000 points in rows of 100, 2 m apart along x and 1 m apart along z, where only the
        // last one is flagged Death, so it falls after the line cap.
        TrailStore.Save(TrailFile(), Enumerable.Range(0, 17000)
            .Select(i => new TrailPoint { X = i % 100 * 2f, Z = i / 100, Flags = i == 16999 ? TrailPoint.Death : (byte)0 }).ToList());
        Start();
        View();
        Walk(4f, 0f);
        Frames(1);
        // 16000 line quads on the large map, the death cross still drawn, and the warning logged
        // once over all the frames.
        Assert.Equal(16000, Quads(true, Gold).Count);
        Assert.Equal(2, Quads(true, DeathRed).Count);
        Assert.Single(Output.Split('\n'), l => l.Contains("too busy to draw in full"));
    }

    [Fact]
    public void A_new_minimap_gets_fresh_layers_and_a_fresh_button()
    {
        Start();
        TrailGraphic old = Layer(false);
        UnityEngine.Object.Destroy(Minimap.instance.gameObject);
        Frames(1);
        new GameObject("Minimap").AddComponent<Minimap>();
        Frames(1);
        // Uses the object's bool conversion, which must be false for the destroyed layer.
        Assert.False(old);
        Assert.True(Layer(false) && Layer(true));
        Assert.Equal("Cut the thread", Label);
    }

    [Fact]
    public void The_toggle_key_hides_and_shows_both_layers_while_recording_goes_on()
    {
        Start();
        Plugin.ToggleKey.Value = new KeyboardShortcut(KeyCode.T, KeyCode.LeftAlt);
        // T alone must not match a shortcut that needs LeftAlt.
        ZInput.Press(KeyCode.T);
        Frames(1);
        Assert.DoesNotContain("[HUD]", Output);

        ZInput.Press(KeyCode.T, KeyCode.LeftAlt);
        Frames(1);
        Assert.Contains("[HUD] Odin's Thread: hidden. Still recording.", Output);
        Assert.False(Layer(false).gameObject.activeSelf || Layer(true).gameObject.activeSelf);
        // Hiding only affects drawing: the 12 m walk still adds a second point.
        Walk(12f, 0f);
        Assert.Equal(2, Points.Count);

        ZInput.Press(KeyCode.T, KeyCode.LeftAlt);
        Frames(1);
        Assert.Contains("[HUD] Odin's Thread: shown", Output);
        Assert.True(Layer(false).gameObject.activeSelf && Layer(true).gameObject.activeSelf);
    }

    [Fact]
    public void The_toggle_key_never_fires_while_typing_or_when_unbound()
    {
        Start();
        Plugin.ToggleKey.Value = new KeyboardShortcut(KeyCode.F7);
        // Each step switches on one typing state, presses F7, runs a frame and switches it off
        // again, so every state is tested on its own.
        foreach (Action<bool> typing in new Action<bool>[]
        {
            on => Chat.instance.m_focused = on, on => global::Console.m_visible = on, on => TextInput.m_visible = on,
            on => Minimap.instance.m_namingPin = on, on => Menu.m_visible = on
        })
        {
            typing(true);
            ZInput.Press(KeyCode.F7);
            Frames(1);
            typing(false);
        }
        // An empty shortcut must not fire even when KeyCode.None is reported as pressed.
        Plugin.ToggleKey.Value = KeyboardShortcut.Empty;
        ZInput.Press(KeyCode.None);
        Frames(1);
        Assert.DoesNotContain("[HUD]", Output);
    }

    [Fact]
    public void Two_clicks_within_3_seconds_cut_the_thread_and_delete_its_file()
    {
        Start();
        Walk(12f, 0f);
        // Waits more than a minute so the save after the change has written the file that the cut
        // has to delete.
        Wait(61f);
        CutButton.onClick.Invoke();
        Assert.Equal("Cut it? Click again.", Label);
        // The first click only asks and leaves the points alone.
        Assert.Equal(2, Points.Count);

        Wait(2f);
        CutButton.onClick.Invoke();
        Assert.Equal("Thread cut.", Label);
        Assert.Empty(Points);
        Assert.False(File.Exists(TrailFile()));
        // The label returns to its usual text just over three seconds after the cut.
        Wait(3.1f);
        Assert.Equal("Cut the thread", Label);
    }

    [Fact]
    public void A_click_after_the_window_only_asks_again()
    {
        Start();
        CutButton.onClick.Invoke();
        // Letting the three-second window run out makes the next click ask again instead of
        // cutting.
        Wait(3.1f);
        Assert.Equal("Cut the thread", Label);
        CutButton.onClick.Invoke();
        Assert.Equal("Cut it? Click again.", Label);
        // The start point from login is still there.
        Assert.Single(Points);
    }

    [Fact]
    public void A_settings_change_trims_to_the_new_limit_and_redraws_in_the_new_colour()
    {
        // 1200 points, 100 per row with rows 1 m apart; with the start point added at login that
        // is 1201 points, below the default limit of 20000.
        TrailStore.Save(TrailFile(), Enumerable.Range(0, 1200).Select(i => new TrailPoint { X = i % 100, Z = i / 100 }).ToList());
        Start();
        View();
        Assert.All(Quads(true), q => Assert.Equal(Gold, q[0].color.r));
        // 1201 points over a limit of 1000 are trimmed to 95 % of the limit, 950, and the redraw
        // uses the new hex colour.
        Plugin.MaxPoints.Value = 1000;
        Plugin.Colour.Value = "#00FF00";
        Frames(1);
        Assert.Equal(950, Points.Count);
        Assert.NotEmpty(Quads(true));
        Assert.All(Quads(true), q => Assert.Equal((0, 255, 0), (q[0].color.r, q[0].color.g, q[0].color.b)));
    }

    [Fact]
    public void Colours_are_read_by_name_and_hex_with_or_without_the_hash_else_gold()
    {
        Start();
        Plugin.Colour.Value = "Purple";
        // BaseColour changes as soon as the setting changes, without running a frame.
        Assert.Equal(new Color(0.66f, 0.50f, 0.86f), Trail.BaseColour);
        Plugin.Colour.Value = "FF0000";
        Assert.Equal(new Color(1f, 0f, 0f), Trail.BaseColour);
        Plugin.Colour.Value = "mauve";
        Assert.Equal(new Color(0.91f, 0.76f, 0.35f), Trail.BaseColour);
        Assert.Contains("[Warning: Odin's Thread] Colour \"mauve\" isn't a colour Odin knows. Using gold.", Output);
    }
}
