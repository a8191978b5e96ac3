using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PenPosts
{
    // Which herd and which pen a breed attempt belongs to, for the calls in between.
    internal static class Context
    {
        internal static Procreation  Current;
        internal static Pen          CurrentPen;

        // A kind the sign names breeds up to that kind's cap; every other kind up to
        // the sign's cap for the rest, or Pen cap. Told, once per sign, kind and
        // reading, which cap an animal got.
        internal static int CapFor(Pen pen, Procreation proc)
        {
            if (pen == null) return 0;
            // The pen's own cap wins over the configured default; when both are 0 this returns 0,
            // and Enter then leaves the animal's own cap alone.
            int whole = pen.Cap > 0 ? pen.Cap : PenPostsPlugin.DefaultCap.Value;
            if (pen.Caps?.Kinds.Count > 0 && proc != null)
            {
                var ch  = proc.GetComponent<Character>();
                var shown = ch != null ? CreatureNames.Localize(ch.m_name) : null;
                // The caps' own matching: the animal's shown name, its prefab name,
                // and its young's names.
                string prefab = Utils.GetPrefabName(proc.gameObject);
                int kindCap = PenText.KindCap(pen.Caps, CreatureNames.Ready() ? CreatureNames.Is : null, new[] { shown, prefab }, YoungNames(proc, prefab));
                TellCap(pen, proc, shown, prefab, kindCap, whole);
                // A kindCap of 0 means none of the sign's kinds matched this animal, so it falls
                // back to the pen-wide cap.
                if (kindCap > 0) return kindCap;
            }
            return whole;
        }

        private static readonly Dictionary<string, string[]> s_young = new();
        private static readonly HashSet<string> s_capTold = new();

        // The young's own shown name and prefab: an egg is followed to what hatches
        // from it, so a sign naming that reaches it.
        internal static string[] YoungNames(Procreation proc, string prefab)
        {
            // Keyed by the parent's prefab. An empty result is cached too, so a prefab whose young
            // can't be resolved isn't looked up again.
            if (s_young.TryGetValue(prefab, out var names)) return names;
            names = Array.Empty<string>();
            try
            {
                var egg = proc.m_offspring;
                if (egg != null && egg.GetComponent<Character>() == null) egg = VanillaPatches.Hatchling(egg);
                var grown = egg != null ? egg.GetComponent<Character>() : null;
                if (grown != null) names = new[] { CreatureNames.Localize(grown.m_name), Utils.GetPrefabName(egg) };
            }
            catch { }
            // The cache stops growing at 500 prefabs; past that, names are worked out afresh on
            // each call.
            if (s_young.Count < 500) s_young[prefab] = names;
            return names;
        }

        // Says which cap an animal breeds up to, and how to name it on the sign when
        // the sign's kinds miss it.
        private static void TellCap(Pen pen, Procreation proc, string shown, string prefab, int kindCap, int whole)
        {
            if (pen.Sign == null || s_capTold.Count >= 20) return;
            // The key includes ReadAs, so the same sign read a different way is reported again. At
            // most 20 lines are ever logged.
            if (!s_capTold.Add($"{pen.Sign.GetInstanceID()}|{prefab}|{kindCap}|{pen.ReadAs}")) return;
            string asked = PenRegistry.ShownAsWritten(pen.Sign) ? string.Join(", ", pen.Caps.Kinds.Select(k => $"'{k.Key}' {k.Value}")) : $"{pen.Caps.Kinds.Count} kind(s)";
            PenPostsPlugin.Log?.LogInfo(kindCap > 0
                ? $"Pen {PenRegistry.NameOf(pen)}: {shown} ({prefab}) breeds up to {kindCap} there, its kind's cap on the sign (the sign's kinds: {asked})."
                : $"Pen {PenRegistry.NameOf(pen)}: {shown} ({prefab}) isn't one of the sign's kinds ({asked}), so it breeds up to " +
                  (whole > 0 ? $"{whole} (the sign's cap for every other kind, or Pen cap)." : $"its own cap ({proc.m_maxCreatures}, from LetMeTameYou or the game).") +
                  " Name it on the sign as the game shows it, with or without its spaces, or by its prefab name.");
        }

        // The registered pen holding this animal, or null when the animal isn't in one
        // (or the pen's fence hasn't been measured yet).
        internal static Pen PenOf(Procreation proc)
        {
            var pen = PenRegistry.FindPen(proc.transform.position);
            // A pen whose fence hasn't been measured yet (a world loaded with one in it,
            // before its pieces have all settled): outside the known shape, so its
            // animals breed by the game's own rules until the measuring finishes - the
            // safe side, never free.
            if (pen != null && PenShapes.Unmeasured(pen))
            {
                PenShapes.Request(pen);
                if (s_unmeasuredTold.Count < 10 && pen.Sign != null && s_unmeasuredTold.Add(pen.Sign.GetInstanceID()))
                {
                    float near = PenShapes.PlayerDistance(pen);
                    PenPostsPlugin.Log?.LogInfo($"Pen {PenRegistry.NameOf(pen)} was asked about a {Utils.GetPrefabName(proc.gameObject)} before its fence was measured (" +
                        (near >= 0 ? $"you're {near:0} m away" : "no player here") + "): its animals breed by the game's own rules until it's measured, which is next.");
                }
                // Returning null makes Enter skip the pen entirely, so the game's own cap and
                // count apply.
                return null;
            }
            return pen;
        }

        private static readonly HashSet<int> s_unmeasuredTold = new();

        // The Procreate prefix's work. Current is a static so the Count patch can read
        // it from inside the call, and so a nested Procreate never stacks: one counts,
        // one caps.
        internal struct State { public bool Set; public Procreation Proc; public int OldCap; public bool CapChanged; }

        internal static State Enter(Procreation proc)
        {
            var st = new State();
            try
            {
                // A nested Procreate returns with Set false, so its Exit leaves the outer call's
                // Current and cap in place.
                if (proc == null || Current != null) return st;
                var pen = PenOf(proc);
                if (pen == null) return st;
                // Set is marked before CapFor runs, so if CapFor throws, Exit still clears Current
                // and CurrentPen.
                st.Set = true;
                st.Proc = proc;
                Current = proc;
                CurrentPen = pen;
                int cap = CapFor(pen, proc);
                if (cap > 0)
                {
                    // The old cap is kept only when it was overwritten, so Exit writes back only
                    // what Enter changed.
                    st.OldCap = proc.m_maxCreatures;
                    st.CapChanged = true;
                    proc.m_maxCreatures = cap;
                }
            }
            catch (Exception e) { PenPostsPlugin.Log?.LogDebug($"Enter failed: {e.Message}"); }
            return st;
        }

        internal static void Exit(State st)
        {
            if (!st.Set) return;
            try
            {
                if (st.CapChanged && st.Proc != null) st.Proc.m_maxCreatures = st.OldCap;
            }
            catch { }
            // These are cleared even if restoring the cap threw, so the next Procreate isn't
            // treated as nested.
            Current = null;
            CurrentPen = null;
        }
    }
}
