using System;
using HarmonyLib;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace PenPosts;

// LetMeTameYou's hover text counts instances through BetterTameHover.getInstNum;
// this runs that count inside the animal's pen context. Resolved by name, so
// without the mod nothing is patched.
internal static class LmtyPatch
{
    internal static void TryPatch(Harmony h)
    {
        Type type = ModTypes.Find("LetMeTameYou.BetterTameHover", "LetMeTameYou");
        if (type == null)
        {
            return;
        }
        // Only the overload taking a single Procreation is patched.
        System.Reflection.MethodInfo target = AccessTools.Method(type, "getInstNum", new[] { typeof(Procreation) });
        if (target == null)
        {
            PenPostsPlugin.Log.LogWarning("LetMeTameYou found but BetterTameHover.getInstNum is missing; its hover text won't reflect pens.");
            return;
        }
        h.Patch(target,
            prefix: new HarmonyMethod(typeof(LmtyPatch), nameof(Prefix)),
            finalizer: new HarmonyMethod(typeof(LmtyPatch), nameof(Finalizer)));
        FileLog.Info(PenPostsPlugin.Log, "Pen counts also applied to LetMeTameYou's hover text.");
    }

    /// <summary>
    /// Harmony injects by parameter name, so _proc must match getInstNum's own parameter. __state
    /// carries Enter's result to the finalizer.
    /// </summary>
    private static void Prefix(Procreation _proc, out Context.State __state)
        => __state = Context.Enter(_proc);

    // The finalizer guarantees Context.Exit and passes any exception on.
    private static Exception Finalizer(Exception __exception, Context.State __state)
    {
        Context.Exit(__state);
        // Returning the exception unchanged lets it propagate as if unpatched; null means none
        // occurred.
        return __exception;
    }
}
