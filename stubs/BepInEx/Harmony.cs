// Stand-in for the one member that the Harmony build BepInEx ships has over Lib.Harmony 2.4.3: UnpatchSelf, which
// removes every patch this Harmony instance made.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
