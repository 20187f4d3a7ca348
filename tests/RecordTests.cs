/*
 * Checks which positions become trail points and which flags they carry: Start opens a new piece
 * of thread, Death marks where the player fell and Portal marks the ends of a portal trip. Each
 * test begins from the single start point that login records at the origin, then walks, jumps,
 * teleports or dies and reads the points back with AssertAt.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace OdinsThread.Tests;

public class RecordTests : Host
{
    const byte NewPiece = TrailPoint.Start, Death = TrailPoint.Death, Portal = TrailPoint.Portal;

    [Fact]
    public void Walk_adds_a_point_each_spacing_and_thins_straight_runs()
    {
        Start();
        // 3 m is too short to add a point.
        Walk(3f, 0f);
        Assert.Single(Points);
        Walk(40f, 0f);
        Walk(40f, 40f);
        // Only the corners are left, because points added along each straight run are thinned
        // away.
        Assert.Equal(3, Points.Count);
        AssertAt(0, 0f, 0f, NewPiece);
        AssertAt(1, 40f, 0f, 0);
        AssertAt(2, 40f, 40f, 0);

        // A straight 100 m run north keeps a point at z 112 as well as the end point at 140.
        Walk(40f, 140f);
        Assert.Equal(5, Points.Count);
        AssertAt(3, 40f, 112f, 0);
        AssertAt(4, 40f, 140f, 0);
    }

    [Fact]
    public void A_jump_indoors_the_intro_and_death_break_the_thread()
    {
        Start();
        Walk(10f, 0f);
        Goto(100f, 0f, 0f);
        // Index 2 shows that a point was kept at the end of the first piece before the jump opened
        // a new one.
        AssertAt(2, 100f, 0f, NewPiece);

        // Points are expected for the start, the end of the first walk and the new piece opened by
        // the jump, but none for a walk at dungeon height; coming out at (100, 20) opens a new
        // piece.
        Goto(100f, Character.DungeonHeight, 0f);
        Walk(100f, 20f);
        Goto(100f, 0f, 20f);
        Assert.Equal(4, Points.Count);
        AssertAt(3, 100f, 20f, NewPiece);

        // During the intro nothing is recorded, and the first position after it opens a new piece.
        Me.m_intro = true;
        Walk(100f, 40f);
        Me.m_intro = false;
        Goto(100f, 0f, 41f);
        AssertAt(4, 100f, 41f, NewPiece);

        // The death point is the sixth; walking before a respawn adds nothing.
        Me.OnDeath();
        Walk(120f, 41f);
        Assert.Equal(6, Points.Count);
    }

    [Fact]
    public void Nothing_is_recorded_while_disabled()
    {
        Start();
        // With Enabled off, no walk, jump, teleport or death adds a point.
        Plugin.Enabled.Value = false;
        Walk(20f, 0f);
        Goto(20f, 0f, 200f);
        Me.TeleportTo(new Vector3(0f, 0f, 500f));
        Frames(3);
        Me.OnDeath();
        Assert.Single(Points);
    }

    [Fact]
    public void Portal_trips_mark_both_ends_and_plain_teleports_do_not()
    {
        Start();
        Walk(12f, 0f);
        var gate = new GameObject("Portal").AddComponent<TeleportWorld>();
        gate.m_target = new Vector3(500f, 0f, 500f);
        Assert.True(gate.Teleport(Me));
        Frames(3);
        // Index 1 is the point from the 12 m walk, so the entry mark is a second point at the same
        // place.
        AssertAt(2, 12f, 0f, Portal);
        AssertAt(3, 500f, 500f, NewPiece | Portal);

        // The second TeleportTo is expected to be refused, so only the trip to z 900 counts; it
        // leaves a plain point where the player left and a Start point without Portal where the
        // player arrived.
        Assert.True(Me.TeleportTo(new Vector3(0f, 0f, 900f)));
        Assert.False(Me.TeleportTo(new Vector3(0f, 0f, 1500f)));
        Frames(3);
        Assert.Equal(6, Points.Count);
        AssertAt(4, 500f, 500f, 0);
        AssertAt(5, 0f, 900f, NewPiece);
    }

    [Fact]
    public void Another_players_portal_and_indoor_ends_mark_nothing()
    {
        Start();
        var other = new GameObject("Other").AddComponent<Player>();
        var gate = new GameObject("Portal").AddComponent<TeleportWorld>();
        gate.m_target = new Vector3(800f, 0f, 0f);
        // Another player's portal trip must leave the local trail untouched.
        gate.Teleport(other);
        Frames(3);
        Assert.Single(Points);

        // Leaving from dungeon height marks only the exit; going in to dungeon height marks only
        // the entry, and the return to the surface opens a plain new piece.
        Goto(0f, Character.DungeonHeight, 0f);
        gate.Teleport(Me);
        Frames(3);
        AssertAt(1, 800f, 0f, NewPiece | Portal);

        gate.m_target = new Vector3(0f, Character.DungeonHeight, 0f);
        gate.Teleport(Me);
        Frames(3);
        Goto(0f, 0f, 0f);
        Assert.Equal(4, Points.Count);
        AssertAt(2, 800f, 0f, Portal);
        AssertAt(3, 0f, 0f, NewPiece);
    }

    [Fact]
    public void A_death_is_marked_where_the_player_fell_saved_at_once_and_breaks_the_thread()
    {
        Start();
        Walk(12f, 0f);
        Me.OnDeath();
        AssertAt(2, 12f, 0f, Death);
        // The death is written at once: the file already holds all three points.
        Assert.Equal(3, TrailStore.Load(TrailFile()).Count);

        // Respawning opens a new piece at the spawn point.
        World.Spawn(new Vector3(12f, 0f, 0f));
        Frames(1);
        AssertAt(3, 12f, 0f, NewPiece);
    }
}
