using HarmonyLib;

namespace OdinsThread
{
    /// <summary>Knows a portal screen (and then a portal arrival) is on the way.</summary>
    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    static class PortalPatch
    {
        /// <summary>
        /// Only the local player's portal trip counts; a portal used by someone else must not mark
        /// this trail.
        /// </summary>
        static void Prefix(Player player)
        {
            if (player != null && player == Player.m_localPlayer) Trail.PortalPending = true;
        }

        /// <summary>
        /// Cleared after Teleport returns, so the flag covers only the TeleportTo call made inside
        /// it, and a later plain teleport is not mistaken for a portal.
        /// </summary>
        static void Postfix()
        {
            Trail.PortalPending = false;
        }
    }

    /// <summary>The moment a teleport actually starts, by portal or otherwise.</summary>
    [HarmonyPatch(typeof(Player), "TeleportTo")]
    static class TeleportPatch
    {
        /// <summary>
        /// Only a TeleportTo that reports success starts a trip; a refused one leaves the thread
        /// unbroken.
        /// </summary>
        static void Postfix(Player __instance, bool __result)
        {
            if (__result && __instance == Player.m_localPlayer
                && Trail.Instance != null) Trail.Instance.OnTeleportStart(__instance, Trail.PortalPending);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    static class DeathPatch
    {
        /// <summary>
        /// A prefix, so the position recorded is where the player fell, before death handling moves
        /// or replaces the character.
        /// </summary>
        static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer && Trail.Instance != null) Trail.Instance.OnDeath(__instance);
        }
    }

    /// <summary>Save before the profile and ZNet go away.</summary>
    [HarmonyPatch(typeof(Game), "Shutdown")]
    static class ShutdownPatch
    {
        /// <summary>
        /// A prefix, because Save needs the path already chosen from the profile and ZNet, which
        /// are gone after Shutdown.
        /// </summary>
        static void Prefix()
        {
            if (Trail.Instance != null) Trail.Instance.Save("logging out");
        }
    }
}
