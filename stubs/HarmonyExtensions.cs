// Stand-in for the one Harmony member the game's loader build has and Lib.Harmony lacks.
using HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
