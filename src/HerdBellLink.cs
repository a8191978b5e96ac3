using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace PenPosts;

// Herd Bell, resolved by name only (ModTypes). If it is loaded, an animal whose
// pen is full but whose bell can still collect from it is left out of the
// full-pen fast. Without Herd Bell this is a no-op.

internal static class HerdBellLink
{
    private static bool s_tried;
    private static Type s_yield;
    private static PropertyInfo s_nearBell;
    private static PropertyInfo s_stored;
    private static PropertyInfo s_grown;
    private static PropertyInfo s_products;
    private static ConfigEntry<bool> s_requireFed;
    private static ConfigEntry<int> s_maxStored;

    private static bool Resolve()
    {
        // s_tried is set before the lookup, so a missing or failing Herd Bell is never looked up
        // again.
        if (s_tried)
        {
            return s_yield != null;
        }
        s_tried = true;
        try
        {
            Type yield = ModTypes.Find("HerdBellMod.HerdYield", "Herd Bell");
            Type plugin = ModTypes.Find("HerdBellMod.HerdBellPlugin", "Herd Bell");
            if (yield == null || plugin == null)
            {
                return false;
            }
            // NearBell is the one property required. Stored also needs MaxStored for the
            // full-store test.
            s_nearBell = AccessTools.Property(yield, "NearBell");
            s_stored = AccessTools.Property(yield, "Stored");
            // Optional: without it the grown check is skipped.
            s_grown = AccessTools.Property(yield, "IsGrown");
            // Optional: without it the empty-products check is skipped.
            s_products = AccessTools.Property(yield, "Products");
            // These are static fields, read with a null target. A missing field leaves null and
            // its test is skipped.
            s_requireFed = AccessTools.Field(plugin, "RequireFed")?.GetValue(null) as ConfigEntry<bool>;
            s_maxStored = AccessTools.Field(plugin, "MaxStored")?.GetValue(null) as ConfigEntry<int>;
            if (s_nearBell == null)
            {
                return false;
            }
            // s_yield is set only after every read has succeeded, and it is what Resolve reports
            // from then on.
            s_yield = yield;
            FileLog.Info(PenPostsPlugin.Log, "Herd Bell found: animals that can't breed keep eating while a bell can still collect from them.");
            return true;
        }
        catch (Exception ex)
        {
            PenPostsPlugin.Log?.LogWarning("Herd Bell found but couldn't be read; full pens ignore it: " + ex.Message);
            // A failed read leaves Resolve answering false for the rest of the session.
            s_yield = null;
            return false;
        }
    }

    // Can this animal's herd bell still collect from it, so that the full-pen
    // fast should leave it alone for now?
    internal static bool StillProducing(Component animal)
    {
        if (!Resolve())
        {
            return false;
        }
        try
        {
            // When Herd Bell doesn't require feeding, fasting can't stop the
            // bell, so the animal is not held out of its fast.
            if (s_requireFed != null && !s_requireFed.Value)
            {
                return false;
            }
            Component yield = animal.GetComponent(s_yield);
            if (yield == null)
            {
                return false;
            }
            // A creature that hasn't grown up can't work a bell.
            if (s_grown != null && !(bool)s_grown.GetValue(yield))
            {
                return false;
            }
            // A bell with nothing it can make isn't producing either; a null
            // list reads as before.
            if (s_products != null && s_products.GetValue(yield) is ICollection products && products.Count == 0)
            {
                return false;
            }
            if (!(bool)s_nearBell.GetValue(yield))
            {
                return false;
            }
            // A full store collects nothing, so it isn't producing either.
            if (s_stored != null && s_maxStored != null && (int)s_stored.GetValue(yield) >= s_maxStored.Value)
            {
                return false;
            }
            return true;
        }
        catch
        {
            // Any reflection failure reads as not producing, so the animal may fast.
            return false;
        }
    }
}
