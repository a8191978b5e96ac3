using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PenPosts
{
    // The seams: the breeding patches (cap, young that stay young, the spawn area
    // caught where it's set rather than where it's read back) and the placards
    // that tell you what a pen holds.
    internal static class VanillaPatches
    {
        // --- finding pens at all -------------------------------------------------

        [HarmonyPostfix, HarmonyPatch(typeof(Sign), "Awake")]
        private static void SignAwake(Sign __instance)
        {
            PenRegistry.Add(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void ItemsLoaded()
        {
            ButcherKnife.Apply();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static void ItemsCopied()
        {
            ButcherKnife.Apply();
        }

        // Keeping a flyer off a cave's roof: asked first, before the game's own
        // under-world check and before the other mod's patch on it.
        [HarmonyPrefix, HarmonyPriority(Priority.First), HarmonyBefore("ModAuthor.HearthBelow"),
            HarmonyPatch(typeof(Character), "UnderWorldCheck")]
        private static void UnderWorldPrefix(Character __instance)
        {
            try { PenGuard.KeepOffRoof(__instance); }
            catch (Exception e) { PenPostsPlugin.Log?.LogDebug($"Keeping a flyer off the cave's roof failed: {e.Message}"); }
        }

        // One step of wandering: a walker in a cave is given its way before the
        // game's own random movement picks one.
        [HarmonyPrefix, HarmonyPatch(typeof(BaseAI), "RandomMovement")]
        private static void RandomMovementPrefix(BaseAI __instance, bool snapToGround)
        {
            try { PenGuard.CaveWander(__instance, snapToGround); }
            catch (Exception e) { PenPostsPlugin.Log?.LogDebug($"Cave wandering failed: {e.Message}"); }
        }

        // Every piece placed or lost where a fence might be: the pens' shapes
        // around it are measured again.
        [HarmonyPostfix, HarmonyPatch(typeof(WearNTear), "Awake")]
        private static void PieceAwake(WearNTear __instance)
        {
            try
            {
                var nview = __instance.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                    PenShapes.Changed(__instance.transform.position);
            }
            catch { }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(WearNTear), "OnDestroy")]
        private static void PieceGone(WearNTear __instance)
        {
            try { PenShapes.Changed(__instance.transform.position); }
            catch { }
        }

        // --- the cap -------------------------------------------------------------

        [HarmonyPrefix, HarmonyPatch(typeof(Procreation), "Procreate")]
        private static void ProcreatePrefix(Procreation __instance, out Context.State __state)
        {
            // The state travels to the finalizer through __state, not through Context, so each
            // call restores its own cap.
            __state = Context.Enter(__instance);
        }

        // A finalizer, not a postfix: a counter that errors inside would skip a postfix
        // and leave the cap written down for the rest of that animal's life.
        [HarmonyFinalizer, HarmonyPatch(typeof(Procreation), "Procreate")]
        private static Exception ProcreateFinalizer(Exception __exception, Context.State __state)
        {
            Context.Exit(__state);
            // The exception is handed back unchanged, so the game still sees any error Procreate
            // raised.
            return __exception;
        }

        // --- the young that stay young ---------------------------------------------

        // The count the cap is compared with, while a penned animal breeds: only the
        // pen's own animals. With young counted as what they become, an egg is counted
        // as the animal it hatches into, inside the pen; otherwise an animal is counted
        // inside the fence or the square, and anything else is asked around the pen.

        [HarmonyPrefix, HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.GetNrOfInstances),
            new Type[] { typeof(GameObject), typeof(Vector3), typeof(float), typeof(bool), typeof(bool) })]
        private static bool CountPrefix(GameObject prefab, ref Vector3 center, ref float maxRange, bool eventCreaturesOnly, bool procreationOnly, ref int __result)
        {
            try
            {
                var proc = Context.Current;
                var pen = Context.CurrentPen;
                // Returning true runs the game's count untouched. Only a plain count made during a
                // penned Procreate is redirected.
                if (proc == null || pen == null || eventCreaturesOnly || procreationOnly) return true;
                // 0.01: m_totalCheckRange is compared as a float, so an exact
                // compare could miss by rounding.
                if (Mathf.Abs(maxRange - proc.m_totalCheckRange) > 0.01f) return true;

                // With YoungNotEggs on, an egg prefab is counted as the animal it hatches into,
                // and only those standing inside the pen.
                var grown = PenPostsPlugin.YoungNotEggs.Value ? Hatchling(prefab) : null;
                if (grown != null)
                {
                    __result = PenShapes.Count(grown, p => PenRegistry.Inside(pen, p));
                    // Returning false skips the game's count, so __result stands as the answer.
                    return false;
                }
                if (pen.Shape != null && PenShapes.Enabled && !pen.Forced)
                {
                    // An animal is counted inside the fence's shape; anything else is
                    // asked around the shape's centre, as far as it reaches.
                    if (prefab != null && prefab.GetComponent<BaseAI>() != null)
                    {
                        __result = PenShapes.Count(prefab, pen.Shape);
                        return false;
                    }
                    // center and maxRange are ref parameters, so the game's own count runs on this
                    // area instead. The height is the breeding animal's, which keeps the check at
                    // its level.
                    center = new Vector3(pen.Shape.Centroid.x, proc.transform.position.y, pen.Shape.Centroid.z);
                    maxRange = pen.Shape.Reach;
                    return true;
                }
                if (pen.Square)
                {
                    // An animal is counted inside the square; anything else is asked
                    // around the pen's centre, out to the square's corners.
                    if (prefab != null && prefab.GetComponent<BaseAI>() != null)
                    {
                        __result = PenShapes.Count(prefab, p => PenRegistry.InSquare(pen, p));
                        return false;
                    }
                    center = new Vector3(pen.Center.x, proc.transform.position.y, pen.Center.z);
                    // Radius is half the square's side, so the corners lie Radius × √2 out: a
                    // Radius of 10 reaches 14.2 m.
                    maxRange = pen.Radius * 1.42f;
                    return true;
                }
                // A round pen, or a drawn one that is forced, off or not yet shaped: counted
                // around the pen's centre out to its radius.
                center = new Vector3(pen.Center.x, proc.transform.position.y, pen.Center.z);
                maxRange = pen.Radius;
            }
            catch (Exception e) { PenPostsPlugin.Log?.LogDebug($"Count redirect failed: {e.Message}"); }
            // After an exception the game's own count runs, with any center or maxRange already
            // written.
            return true;
        }

        // The grown animal an egg hatches into, or null for an animal itself and for
        // anything that hatches into no animal.
        internal static GameObject Hatchling(GameObject prefab)
        {
            // An animal itself is never treated as an egg.
            if (prefab == null || prefab.GetComponent<BaseAI>() != null) return null;
            var egg = prefab.GetComponent<EggGrow>();
            if (egg != null && egg.m_grownPrefab != null && egg.m_grownPrefab.GetComponent<BaseAI>() != null)
                return egg.m_grownPrefab;
            return null;
        }

        // A tamed animal in a full pen won't eat. Begin and End (with the exit finalizer)
        // bracket the feeding; the hunger postfix below reads what Begin set.
        [HarmonyPrefix, HarmonyPriority(Priority.First), HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
        private static void ConsumePrefix(MonsterAI __instance, out Tameable __state)
        {
            // Cleared first, so the finalizer gets null if Begin throws.
            __state = null;
            try { __state = FullPens.Begin(__instance); }
            catch (Exception e) { PenPostsPlugin.Log?.LogDebug($"Full pen feeding check failed: {e.Message}"); }
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
        private static Exception ConsumeFinalizer(Exception __exception, Tameable __state)
        {
            FullPens.End(__state);
            return __exception;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Tameable), nameof(Tameable.IsHungry))]
        private static void IsHungryPostfix(Tameable __instance, ref bool __result)
        {
            // This only ever turns hungry into not hungry, and only for the one Tameable that
            // Begin named.
            if (__result && FullPens.Suppressed != null && FullPens.Suppressed == __instance) __result = false;
        }

        // --- the placards ---------------------------------------------------------

        private static float _hoverCacheTime;
        private static Sign  _hoverCacheSign;
        private static string _hoverCacheText;
        [HarmonyPostfix, HarmonyPatch(typeof(Sign), nameof(Sign.GetHoverText))]
        private static void SignHover(Sign __instance, ref string __result)
        {
            try
            {
                if (!PenPostsPlugin.ShowPenHover.Value) return;
                var pen = PenRegistry.ParseSign(__instance);
                if (pen == null) return;
                // Describe walks every character, so the text is rebuilt at most once a second for
                // the sign being looked at. Looking at a different sign rebuilds it at once.
                if (_hoverCacheSign != __instance || Time.time - _hoverCacheTime > 1f)
                {
                    _hoverCacheSign = __instance;
                    _hoverCacheTime = Time.time;
                    _hoverCacheText = Describe(pen);
                }
                // Appended, so the game's own hover text stays first.
                __result += _hoverCacheText;
            }
            catch (Exception e) { PenPostsPlugin.Log?.LogDebug($"Hover failed: {e.Message}"); }
        }

        private static string AreaText(Pen pen)
        {
            // A drawn pen outranks the slider: its breeding uses the fence shape, and
            // the area line says so - plus what the writer ignored, said once here so
            // no animal ever has to.
            if (pen.Shape != null && PenShapes.Enabled && !pen.Forced)
            {
                string area = $"fenced area, {pen.Shape.Area:0} m²";
                var plugged = pen.Gaps.FindAll(g => g.Plugged);
                // One ignored gap is named by where it is; several are only counted.
                if (plugged.Count == 1) area += $" (small gap {plugged[0].Where} ignored)";
                else if (plugged.Count > 1) area += $" ({plugged.Count} small gaps ignored)";
                return area;
            }
            // Radius is half the side: a Radius of 5 shows as a 10 m square.
            string unfenced = pen.Square ? $"{pen.Radius * 2f:0.#} m square" : $"{pen.Radius:0.#} m radius";
            // Forced or shapes off means the slider is meant, so no fence note is added.
            if (pen.Forced || !PenShapes.Enabled) return unfenced;
            if (PenShapes.Unmeasured(pen)) return $"{unfenced} (measuring the fence...)";
            if (!string.IsNullOrEmpty(pen.ShapeNote)) return $"{unfenced} ({pen.ShapeNote})";
            return unfenced;
        }

        private static string Label(Pen pen, string key, int value,
            Dictionary<string, string> inside, Dictionary<string, string> grown)
        {
            // What it is called now. A known pet's local name, its prefab name as the
            // sign wrote it, a pretty name typed on the sign: whichever way the sign was
            // written, the animals in it are found, and each is asked under every name
            // it answers to. A name that is itself a known pet is that pet, and isn't
            // matched in part against the others.
            Func<string, bool> isName = CreatureNames.Ready() ? CreatureNames.Is : null;
            // Whole-word match against the shown name or the prefab. A young animal is reported
            // under its grown name, so the young and grown of one kind make a single match.
            var matched = inside.Where(kv => PenText.Whole(key, kv.Key) || PenText.Whole(key, kv.Value))
                .Select(kv => grown.TryGetValue(kv.Key, out var gr) ? gr : kv.Key).Distinct().ToList();
            // Partial matching is tried only when nothing matched whole and the key isn't itself a
            // known pet's name. Young animals are left out here.
            if (matched.Count == 0 && (isName is null || !isName(key)))
                matched = inside.Where(kv => !grown.ContainsKey(kv.Key) && (PenText.Part(key, kv.Key) || PenText.Part(key, kv.Value)))
                    .Select(kv => kv.Key).ToList();
            string shown = isName != null ? CreatureNames.Shown(key) : null;
            if (matched.Count == 1) return $"{matched[0]} {value}";
            if (matched.Count > 1) return $"{shown ?? Upper(key)} {value} ({string.Join(", ", matched)})";
            if (shown != null) return $"{shown} {value} (none inside)";
            // Logged only when something is inside, once per pen title and key, and at most 20
            // times in all.
            if (inside.Count > 0 && s_unmatchedTold.Count < 20 && s_unmatchedTold.Add(pen.Title + "|" + key))
                PenPostsPlugin.Log?.LogInfo($"Pen '{pen.Title}': the sign's '{key}' names none of the animals inside ({string.Join(", ", inside.Select(kv => $"{kv.Key} = {kv.Value}"))}); a name as the game shows it (with or without its spaces) or its prefab name works.");
            return $"{Upper(key)} {value} (no animal here by that name)";
        }

        private static readonly HashSet<string> s_unmatchedTold = new();
        private static string Upper(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        private static string Describe(Pen pen)
        {
            var counts = new Dictionary<string, int>();
            var prefabs = new Dictionary<string, string>();
            // An animal kind's grown form, when the animal inside is still young:
            // a sign's caps may name the grown one, so sign and pen must meet there.
            var grown = new Dictionary<string, string>();
            foreach (var c in Character.GetAllCharacters())
            {
                // Only tamed animals are listed; wild ones and players are skipped.
                if (c == null || c.IsPlayer() || !c.IsTamed()) continue;
                if (!PenRegistry.Inside(pen, c.transform.position)) continue;
                var name = Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name;
                // Counted by shown name, so two prefabs sharing a name are merged. The prefab kept
                // is the last one seen.
                counts.TryGetValue(name, out var n); counts[name] = n + 1;
                prefabs[name] = Utils.GetPrefabName(c.gameObject);
                var growup = c.GetComponent<Growup>();
                var adult = growup != null && growup.m_grownPrefab != null ? growup.m_grownPrefab.GetComponent<Character>() : null;
                if (adult != null) grown[name] = CreatureNames.Localize(adult.m_name);
            }

            // The same fallback CapFor uses, so the placard states the cap that breeding actually
            // applies.
            int whole = pen.Cap > 0 ? pen.Cap : PenPostsPlugin.DefaultCap.Value;
            bool asWritten = PenRegistry.ShownAsWritten(pen.Sign);
            var sb = new StringBuilder();
            sb.Append("\n<color=#9fd36b>Pen</color>");
            if (asWritten && !string.IsNullOrEmpty(pen.Title)) sb.Append($" \"{pen.Title}\"");
            // When the sign isn't shown as written, its kind names stay hidden and only their
            // number is given.
            string cap = pen.Caps is { Kinds.Count: > 0 }
                ? (asWritten ? "breeding cap " + string.Join(", ", pen.Caps.Kinds.Select(k => Label(pen, k.Key, k.Value, prefabs, grown))) : $"breeding caps for {pen.Caps.Kinds.Count} kind{(pen.Caps.Kinds.Count == 1 ? "" : "s")}") + (whole > 0 ? $", others {whole}" : ", others their own")
                : (whole > 0 ? $"breeding cap {whole}" : "each animal's own breeding cap");
            sb.Append($": {AreaText(pen)}, {cap}");
            if (counts.Count == 0) sb.Append("\nNo tamed animals inside");
            else
            {
                sb.Append("\nInside: ");
                // The most numerous kinds are listed first.
                sb.Append(string.Join(", ", counts.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} {kv.Value}")));
            }
            if (PenPostsPlugin.ShowAreaOnLook.Value)
                sb.Append("\n<color=#c0c0c0>The pen's area shows while you look at this sign</color>");
            return sb.ToString();
        }
    }
}
