using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace OdinsThread
{
    /// <summary>
    /// The per-character, per-world thread: records where the local player goes, marks deaths and portal trips, and keeps the trail saved. Straight stretches are thinned out.
    /// </summary>
    internal sealed class Trail : MonoBehaviour
    {
        /// <summary>
        /// One frame's movement beyond 60 m on the ground plane is treated as a jump and breaks the
        /// thread.
        /// </summary>
        const float JumpMetres = 60f;
        const float StraightTolerance = 0.75f;
        /// <summary>
        /// A straight run is merged only while its span stays under 60 m, so long roads keep a
        /// point about every 60 m.
        /// </summary>
        const float MaxStraightRun = 60f;
        const float SaveInterval = 60f;
        const float PruneInterval = 30f;
        /// <summary>
        /// Used when EnvMan is missing or reports a non-positive day length.
        /// </summary>
        const float DefaultDayLength = 1200f;

        /// <summary>
        /// Flags are bits and can combine, e.g. 5 is a break that is also a portal end.
        /// </summary>
        const byte BreakBefore = TrailPoint.Start;   // no line is drawn from the point before
        const byte Death = TrailPoint.Death;         // a death is marked here
        const byte Portal = TrailPoint.Portal;       // one end of a portal trip

        /// <summary>Set by the TeleportWorld.Teleport patch while a portal teleport is being started.</summary>
        internal static bool PortalPending;

        internal static Trail Instance { get; private set; }

        internal readonly List<TrailPoint> Points = new List<TrailPoint>();

        /// <summary>
        /// Starts true so the first point after loading starts a new piece of thread.
        /// </summary>
        bool _breakNext = true;               // the next recorded point doesn't join the last
        string _path;
        ZNet _net;
        PlayerProfile _profile;
        Player _player;
        Vector3 _lastFramePos;
        bool _teleporting;
        bool _teleportIsPortal;

        bool _dirty;
        float _nextSave;
        float _nextPrune;

        MapLayers _layers;

        internal int Revision { get; private set; }
        internal bool Hidden { get; private set; }

        internal static float DayLength
        {
            get
            {
                return EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0
                    ? EnvMan.instance.m_dayLengthSec : DefaultDayLength;
            }
        }

        internal static double Now
        {
            // World time in seconds; 0 when there is no ZNet, so points stamped then look older
            // than any horizon.
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0; }
        }

        void Awake()
        {
            Instance = this;
            _layers = gameObject.AddComponent<MapLayers>();
            ReadColour();
        }

        void OnDestroy()
        {
            // Saves only if there are unsaved changes and a file is known.
            Save("unloading");
            if (_layers != null) Destroy(_layers);
            if (Instance == this) Instance = null;
        }

        void OnApplicationQuit()
        {
            Save("quitting");
        }

        internal void SettingsChanged()
        {
            ReadColour();
            Trim();
            Revision++;
        }

        void Update()
        {
            Player player = Player.m_localPlayer;
            // Losing the player breaks the thread and saves, since the world may be about to go. A
            // destroyed player compares equal to null, so the reference itself is tested.
            if (player == null)
            {
                if ((object)_player != null)
                {
                    _player = null;
                    _breakNext = true;
                    Save("player gone");
                }
                return;
            }

            if (!EnsureLoaded()) return;

            if (player != _player)
            {
                // A new Player: login, respawn, or the world coming back into view.
                _player = player;
                _breakNext = true;
                _teleporting = false;
                // Resetting the last frame position keeps a respawn or login from looking like a
                // one-frame jump.
                _lastFramePos = player.transform.position;
            }

            HandleToggleKey(player);

            // Trimming by time runs on a timer because age limits pass even when nothing is added.
            if (Time.time >= _nextPrune)
            {
                _nextPrune = Time.time + PruneInterval;
                Trim();
            }
            if (_dirty && Time.time >= _nextSave) Save("autosave");

            // Loading, trimming and saving still happen while disabled; only recording stops.
            if (!Plugin.Enabled.Value) return;
            Record(player);
        }

        /// <summary>
        /// One frame's worth of movement: extend the thread, break it, or leave it be.
        /// </summary>
        void Record(Player player)
        {
            Vector3 pos = player.transform.position;

            if (player.IsDead() || player.InIntro())
            {
                _breakNext = true;        // no point where you died or woke up; the death is marked separately
                _lastFramePos = pos;
                return;
            }

            // While teleporting, positions are not recorded; only the arrival is.
            if (player.IsTeleporting())
            {
                _teleporting = true;
                _lastFramePos = pos;
                return;
            }

            if (_teleporting)
            {
                _teleporting = false;
                // The departure point already set a break for the next point, and the arrival
                // point itself carries BreakBefore, so no line crosses the jump.
                _breakNext = false;       // wherever you came out, the thread carries on from it
                _lastFramePos = pos;

                // Indoors nothing is recorded, so the arrival isn't either.
                if (!Character.InInterior(pos))
                {
                    // Marked as a portal end only if TeleportWorld flagged the trip.
                    Add(pos, (byte)(BreakBefore | (_teleportIsPortal ? Portal : 0)));
                    Debug(_teleportIsPortal
                        ? "Came out of a portal at " + Where(pos) + "."
                        : "Arrived at " + Where(pos) + ".");
                }
                else
                {
                    _breakNext = true;
                }
                _teleportIsPortal = false;
                return;
            }

            if (Character.InInterior(pos))
            {
                // Inside: nothing recorded, and leaving is a break.
                _breakNext = true;
                _lastFramePos = pos;
                return;
            }

            // A jump too far for one frame wasn't the ground moving us, so break rather than draw a straight line across it.
            if (Flat(pos - _lastFramePos).sqrMagnitude > JumpMetres * JumpMetres)
            {
                Debug($"Jumped {Flat(pos - _lastFramePos).magnitude:0} m in one frame. The thread breaks.");
                _breakNext = true;
            }
            _lastFramePos = pos;

            if (_breakNext || Points.Count == 0)
            {
                _breakNext = false;
                Add(pos, BreakBefore);
                return;
            }

            TrailPoint last = Points[Points.Count - 1];
            float spacing = Plugin.Spacing.Value;
            // Nothing is added until the player is Spacing metres from the last point on the
            // ground plane.
            if (Sqr(pos.x - last.X) + Sqr(pos.z - last.Z) < spacing * spacing) return;

            // Thin the middle of a straight run out: if the last point is still within StraightTolerance of the line between the point before it and the new position, just move the last point along instead of adding one.
            if (Points.Count >= 2 && last.Flags == 0)
            {
                TrailPoint prev = Points[Points.Count - 2];
                if (!prev.Has(Death) && !prev.Has(Portal)
                    && Sqr(pos.x - prev.X) + Sqr(pos.z - prev.Z) < MaxStraightRun * MaxStraightRun
                    && DistanceToLine(last.X, last.Z, prev.X, prev.Z, pos.x, pos.z) < StraightTolerance)
                {
                    last.X = pos.x;
                    last.Z = pos.z;
                    // The moved point takes the new time, so a merged run ages from its latest
                    // use.
                    last.Time = Now;
                    Points[Points.Count - 1] = last;
                    Changed();
                    return;
                }
            }

            Add(pos, 0);
        }

        /// <summary>Called from the Player.TeleportTo patch while the player is still at the spot being left. `portal` is true when the TeleportWorld.Teleport patch flagged a portal trip.</summary>
        internal void OnTeleportStart(Player player, bool portal)
        {
            if (!EnsureLoaded() || !Plugin.Enabled.Value) return;
            Vector3 from = player.transform.position;
            _teleporting = true;
            _teleportIsPortal = portal;

            // Indoor departures are not marked, but the teleport is still tracked so the arrival
            // is handled.
            if (Character.InInterior(from)) return;

            // The departure joins the thread unless a break was already pending.
            Add(from, (byte)((_breakNext ? BreakBefore : 0) | (portal ? Portal : 0)));
            _breakNext = true;
            Debug(portal ? "Into a portal at " + Where(from) + "." : "Teleporting from " + Where(from) + ".");
        }

        internal void OnDeath(Player player)
        {
            if (!EnsureLoaded() || !Plugin.Enabled.Value) return;
            Vector3 pos = player.transform.position;
            if (!Character.InInterior(pos))
                Add(pos, (byte)((_breakNext ? BreakBefore : 0) | Death));
            _breakNext = true;
            Debug("Died at " + Where(pos) + ". Marked.");
            // Saved at once so the death mark survives a crash or quit right after dying.
            Save("death");
        }

        internal void Clear()
        {
            Points.Clear();
            _breakNext = true;
            Changed();
            if (_path != null)
            {
                try
                {
                    TrailStore.Delete(_path);
                    // The file and the list now agree, so nothing is left to save.
                    _dirty = false;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Couldn't delete " + _path + ": " + e.Message);
                }
            }
            Plugin.Log.LogInfo("Thread cut. This character's trail in this world is gone.");
        }

        void Add(Vector3 pos, byte flags)
        {
            Points.Add(new TrailPoint { X = pos.x, Z = pos.z, Time = Now, Flags = flags });
            // Trimming here keeps the list at or below MaxPoints after every addition.
            if (Points.Count > Plugin.MaxPoints.Value) Trim();
            Changed();
        }

        void Changed()
        {
            Revision++;
            // The first change schedules a save SaveInterval seconds later; further changes don't
            // push it back.
            if (!_dirty) { _dirty = true; _nextSave = Time.time + SaveInterval; }
        }

        void Trim()
        {
            int cut = 0;

            int days = Plugin.MaxDays.Value;
            // Without ZNet there is no world clock, so age-based cutting is skipped.
            if (days > 0 && ZNet.instance != null)
            {
                double horizon = Now - (double)days * DayLength;
                while (cut < Points.Count && Points[cut].Time < horizon) cut++;
            }

            int max = Plugin.MaxPoints.Value;
            // E.g. 20001 points with MaxPoints 20000: cut = 1 + 1000, leaving 19000.
            if (Points.Count - cut > max) cut = Points.Count - max + max / 20;   // trim down to 95% so this doesn't run again at every new point

            if (cut <= 0) return;
            // Guard against the cut exceeding the list.
            cut = Math.Min(cut, Points.Count);
            Points.RemoveRange(0, cut);
            if (Points.Count > 0)
            {
                // The head of the thread past the cut is the start of a fresh one.
                TrailPoint head = Points[0];
                head.Flags |= BreakBefore;
                Points[0] = head;
            }
            Changed();
            Debug($"Forgot {cut} old points; {Points.Count} left.");
        }

        /// <summary>
        /// Watches for a change of character or world and swaps the backing file accordingly. Returns false until there's somewhere to save to (main menu, between worlds).
        /// </summary>
        bool EnsureLoaded()
        {
            ZNet net = ZNet.instance;
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;

            // Fast path: the same world and profile as last frame means the file is already
            // chosen.
            if (_path != null && net == _net && profile == _profile) return true;

            string path = TrailStore.PathFor(profile, net);
            // No path means no profile or world yet, so nothing can be recorded or saved.
            if (path == null) return false;

            _net = net;
            _profile = profile;

            // A new ZNet or profile object can still map to the same file, e.g. after rejoining;
            // then the points in memory are kept.
            if (path == _path) return true;

            // The old world's points are saved under the old path before the list is replaced.
            if (_path != null) Save("changing worlds");
            _path = path;
            Points.Clear();
            _dirty = false;
            _breakNext = true;

            try
            {
                Points.AddRange(TrailStore.Load(path));
                Plugin.Log.LogInfo($"Loaded {Points.Count} trail points from {Path.GetFileName(path)}.");
            }
            catch (Exception e)
            {
                // Keep the old file and start fresh.
                Plugin.Log.LogWarning("Couldn't read " + Path.GetFileName(path) + " (" + e.Message + "). Starting a fresh thread; the old file is kept as .bad.");
                // Copy failures are ignored; the fresh thread overwrites the original file on the
                // next save.
                try { File.Copy(path, path + ".bad", true); } catch (Exception) { }
                Points.Clear();
            }

            Revision++;
            return true;
        }

        internal void Save(string why)
        {
            // Nothing to do without a file or unsaved changes.
            if (_path == null || !_dirty) return;
            try
            {
                TrailStore.Save(_path, Points);
                _dirty = false;
                Debug($"Saved {Points.Count} points ({why}).");
            }
            catch (Exception e)
            {
                // _dirty stays set, so the autosave retries after another interval.
                _nextSave = Time.time + SaveInterval;   // and try again later, rather than every frame
                Plugin.Log.LogWarning("Couldn't save the thread to " + _path + ": " + e.Message);
            }
        }

        void HandleToggleKey(Player player)
        {
            KeyboardShortcut key = Plugin.ToggleKey.Value;
            // Keys typed into chat, the console, a text box, a map pin name or the menu never
            // toggle.
            if (!Pressed(key) || Typing()) return;
            Hidden = !Hidden;
            Revision++;
            player.Message(MessageHud.MessageType.TopLeft, Hidden ? "Odin's Thread: hidden. Still recording." : "Odin's Thread: shown");
        }

        static bool Typing()
        {
            return (Chat.instance != null && Chat.instance.HasFocus())
                || Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput() || Menu.IsVisible();
        }

        static bool Pressed(KeyboardShortcut key)
        {
            // Fires only on the frame the main key goes down while every modifier is held.
            if (key.MainKey == KeyCode.None || !ZInput.GetKeyDown(key.MainKey)) return false;
            foreach (KeyCode m in key.Modifiers) if (!ZInput.GetKey(m)) return false;
            return true;
        }

        static readonly Dictionary<string, Color> Named = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            { "gold", new Color(0.91f, 0.76f, 0.35f) },
            { "amber", new Color(1.00f, 0.62f, 0.20f) },
            { "silver", new Color(0.80f, 0.82f, 0.86f) },
            { "white", Color.white },
            { "red", new Color(0.86f, 0.30f, 0.26f) },
            { "blue", new Color(0.40f, 0.66f, 0.95f) },
            { "green", new Color(0.50f, 0.78f, 0.38f) },
            { "purple", new Color(0.66f, 0.50f, 0.86f) }
        };

        internal Color BaseColour { get; private set; } = new Color(0.91f, 0.76f, 0.35f);

        void ReadColour()
        {
            string value = (Plugin.Colour.Value ?? "").Trim();
            Color named;
            if (Named.TryGetValue(value, out named)) { BaseColour = named; return; }
            Color parsed;
            // Accepts both "#RRGGBB" and the bare "RRGGBB".
            if (ColorUtility.TryParseHtmlString(value, out parsed) || ColorUtility.TryParseHtmlString("#" + value, out parsed))
            {
                // Alpha is dropped; the layers apply Opacity themselves.
                BaseColour = new Color(parsed.r, parsed.g, parsed.b);
                return;
            }
            BaseColour = Named["gold"];
            Plugin.Log.LogWarning("Colour \"" + value + "\" isn't a colour Odin knows. Using gold.");
        }

        static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }
        static float Sqr(float v) { return v * v; }
        static string Where(Vector3 p) { return $"({p.x:0}, {p.z:0})"; }

        static float DistanceToLine(float px, float pz, float ax, float az, float bx, float bz)
        {
            float dx = bx - ax, dz = bz - az;
            float len = Mathf.Sqrt(dx * dx + dz * dz);
            // When the line's two ends nearly coincide, the distance to the first end is used
            // instead.
            if (len < 0.001f) return Mathf.Sqrt(Sqr(px - ax) + Sqr(pz - az));
            // Perpendicular distance from p to the line through a and b, from the cross product
            // over the line length; e.g. a (0,0), b (10,0), p (5,0.5) gives 0.5.
            return Mathf.Abs(dx * (az - pz) - (ax - px) * dz) / len;
        }

        static void Debug(string message)
        {
            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo(message);
        }
    }
}
