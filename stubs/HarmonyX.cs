/*
 * Stand-in for the one member the plugin calls from HarmonyX, the Harmony build that BepInEx ships
 * (not served by the registry); the rest of Harmony is the real Lib.Harmony package.
 */
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Removes only the patches made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
