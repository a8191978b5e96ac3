// Stand-in for the two members of BepInEx's HarmonyX that PenPosts calls and Lib.Harmony lacks.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the patches of one annotated class (HarmonyX's Harmony.PatchAll(Type)).</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        /// <summary>Removes every patch this Harmony instance made (HarmonyX's Harmony.UnpatchSelf()).</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
