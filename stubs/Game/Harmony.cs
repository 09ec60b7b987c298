// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which BepInEx's Harmony has and the served
// Lib.Harmony lacks: removes every patch that this Harmony instance made.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
