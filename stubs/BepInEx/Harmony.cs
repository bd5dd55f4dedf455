// Stand-in for the members that the Harmony build BepInEx ships has over Lib.Harmony 2.4.3: UnpatchSelf, which
// removes every patch this Harmony instance made, and PatchAll of one annotated class.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }

        public static void PatchAll(this Harmony harmony, Type type) { harmony.CreateClassProcessor(type).Patch(); }
    }
}
