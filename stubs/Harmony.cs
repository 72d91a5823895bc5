// Stand-in for the mod loader's Harmony fork: its PatchAll(Type), handed on to the real package.
using System;

namespace HarmonyLib {
    public static class HarmonyForkExtensions {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
