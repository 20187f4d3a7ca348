/*
 * This is the BepInEx entry point. Awake binds every setting into static config entries that Trail
 * and MapLayers read each frame. It hooks setting changes to Trail, applies every Harmony patch in
 * the assembly, and then adds Trail to the plugin's object, whose own Awake adds MapLayers.
 * OnDestroy removes the patches and the Trail component.
 */
using BepInEx;
using BepInEx.Configuration;

namespace OdinsThread
{
    /// <summary>Odin's Thread. BepInEx entry point; all the work is done by Trail.</summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "talvira.valheim.odinsthread";
        public const string Name = "Odin's Thread";
        public const string Version = BuildInfo.Version;

        /// <summary>
        /// Log is assigned first in Awake, because Trail and MapLayers write through it as soon as
        /// they exist.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static HarmonyLib.Harmony Patcher;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;

        internal static ConfigEntry<bool> OnMinimap;
        internal static ConfigEntry<bool> OnMap;
        internal static ConfigEntry<string> Colour;
        internal static ConfigEntry<float> Opacity;
        internal static ConfigEntry<bool> MarkDeaths;
        internal static ConfigEntry<bool> MarkPortals;

        internal static ConfigEntry<float> Spacing;
        internal static ConfigEntry<int> MaxDays;
        internal static ConfigEntry<int> MaxPoints;

        internal static ConfigEntry<bool> DebugLog;

        Trail _trail;

        void Awake()
        {
            Log = Logger;

            // Config.Bind returns the value already stored in the config file when there is one,
            // and the default otherwise.
            Enabled = Config.Bind(
                "General", "Enabled", true,
                "Master switch. Off = nothing is recorded and nothing is drawn. The trail you already have is kept.");
            ToggleKey = Config.Bind(
                "General", "ToggleKey", KeyboardShortcut.Empty,
                "Hides or shows the thread on both maps. Recording carries on while it's hidden. Unbound by default; any key or combination works, e.g. F7 or T + LeftAlt.");

            OnMinimap = Config.Bind(
                "Display", "OnMinimap", true,
                "Draw the thread on the minimap.");
            OnMap = Config.Bind(
                "Display", "OnMap", true,
                "Draw the thread on the big map, with the \"Cut the thread\" button.");
            Colour = Config.Bind(
                "Display", "Colour", "gold",
                "Colour of the thread: gold, amber, silver, white, red, blue, green, purple, or #RRGGBB.");
            // The AcceptableValueRange makes BepInEx clamp out-of-range values, so Opacity always
            // stays within 0.1 to 1.
            Opacity = Config.Bind(
                "Display", "Opacity", 0.6f,
                new ConfigDescription("How strong today's trail is, 0.1 to 1. Older trail is fainter.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            MarkDeaths = Config.Bind(
                "Display", "MarkDeaths", true,
                "A small cross where you died.");
            MarkPortals = Config.Bind(
                "Display", "MarkPortals", true,
                "A small ring at both ends of every portal trip.");

            Spacing = Config.Bind(
                "Trail", "Spacing", 4f,
                new ConfigDescription("Metres you move between trail points, 1 to 20. Straight stretches are thinned out further.",
                    new AcceptableValueRange<float>(1f, 20f)));
            // Trail.Trim applies the age limit only when MaxDays is above zero.
            MaxDays = Config.Bind(
                "Trail", "MaxDays", 10,
                new ConfigDescription("In-game days before old trail is forgotten, 0 to 100. 0 = keep everything (it still fades, and MaxPoints still applies).",
                    new AcceptableValueRange<int>(0, 100)));
            // Once the point count goes over this limit, Trim cuts to 95% of it. For example, at
            // 20000, the 20001st point gives cut = 20001 - 20000 + 1000 = 1001, leaving 19000.
            MaxPoints = Config.Bind(
                "Trail", "MaxPoints", 20000,
                new ConfigDescription("Most trail points kept per character per world, 1000 to 100000. The oldest go first.",
                    new AcceptableValueRange<int>(1000, 100000)));

            DebugLog = Config.Bind(
                "Debug", "DebugLog", false,
                "Write loads, saves, breaks in the thread, deaths and portal trips to the BepInEx log.");

            // This fires for any entry. Trail.Instance is null until the Trail component below
            // runs its Awake, or after it is destroyed, hence the check.
            Config.SettingChanged += (_, __) =>
            {
                if (Trail.Instance != null) Trail.Instance.SettingsChanged();
            };

            Patcher = new HarmonyLib.Harmony(Guid);
            // PatchAll applies every HarmonyPatch class in this assembly: the portal, teleport,
            // death and shutdown hooks.
            Patcher.PatchAll(typeof(Plugin).Assembly);

            // Trail is added after patching. Its Awake sets Trail.Instance, which each patch tests
            // before calling in.
            _trail = gameObject.AddComponent<Trail>();

            Logger.LogInfo($"{Name} {Version} loaded. Odin is holding the other end.");
        }

        void OnDestroy()
        {
            // UnpatchSelf removes only the patches registered under this Harmony id.
            if (Patcher != null) Patcher.UnpatchSelf();
            if (_trail != null) Destroy(_trail);
        }
    }
}
