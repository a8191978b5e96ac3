using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace PenPosts;

/// <summary>A full pen keeps its hungry tamed animals from eating, so they
/// don't breed past the pen's cap.</summary>
/// <remarks>
/// Begin runs before a tamed animal's feeding decision and clears its consume
/// target while its pen is full; End lets it go again. Nothing is messaged
/// and no component is disabled, so feeding it later still works as usual.
/// </remarks>
internal static class FullPens
{
    /// <summary>The tamed animal whose eating is blocked right now; End clears it.</summary>
    internal static Tameable Suppressed;

    /// <summary>
    /// Returns the Tameable it blocked, or null when it blocked nothing; the caller hands that
    /// value to End.
    /// </summary>
    internal static Tameable Begin(MonsterAI ai)
    {
        if (!PenPostsPlugin.NoFoodWhenFull.Value || ai == null)
        {
            return null;
        }
        Tameable tame = AiTameable(ai);
        if (tame == null)
        {
            return null;
        }
        Character character = ai.GetComponent<Character>();
        if (character == null || !character.IsTamed() || !tame.IsHungry())
        {
            return null;
        }
        if (!Fasting(ai))
        {
            return null;
        }
        // The health has to follow the food: a tamed animal only heals while
        // it is fed, so one that is hurt is never blocked.
        float health = character.GetHealth();
        float max = character.GetMaxHealth();
        // A 0.5 tolerance treats near-full health as full, so 199.6 of 200 is not hurt.
        if (health < max - 0.5f)
        {
            TellHurt(ai, character, health, max);
            return null;
        }
        // Suppressed is set before the target is cleared, so End can match this same animal.
        Suppressed = tame;
        ConsumeTarget(ai) = null;
        return tame;
    }

    /// <summary>Reports a hurt animal that is allowed to eat in a full pen,
    /// once per animal and for a handful of animals at most.</summary>
    private static void TellHurt(MonsterAI ai, Character c, float hp, float max)
    {
        // Count is checked first, so once eight animals are recorded nothing more is added. Add
        // returns false for an animal already told.
        if (s_hurtTold.Count >= 8 || !s_hurtTold.Add(ai.GetInstanceID()))
        {
            return;
        }
        string name = c.m_name;
        // If localizing fails, the raw m_name is logged instead.
        try
        {
            if (Localization.instance != null)
            {
                name = Localization.instance.Localize(name);
            }
        }
        catch
        {
        }
        Vector3 at = c.transform.position;
        PenPostsPlugin.Log?.LogInfo(string.Format(
            "{0} is hurt ({1:0}/{2:0} health), so it may eat although it can't breed now: a tamed animal only heals while it's fed ",
            name, hp, max) + string.Format(
            "(it's at {0:0.0}, {1:0.0}, {2:0.0}).", at.x, at.y, at.z));
    }

    internal static void End(Tameable tame)
    {
        // Only the animal Begin stored is released, so a null or a different Tameable leaves the
        // current suppression in place.
        if (tame != null && Suppressed == tame)
        {
            Suppressed = null;
        }
    }

    /// <summary>
    /// The decision is remembered per animal for three seconds, so the count
    /// is not redone on every Update.
    /// </summary>
    private static bool Fasting(MonsterAI ai)
    {
        int id = ai.GetInstanceID();
        float now = Time.time;
        // The answer is reused until Until. One decided at Time.time 10.0 holds until 13.0.
        if (Cache.TryGetValue(id, out Entry e) && now < e.Until)
        {
            return e.Fasting;
        }
        // A Decide that throws counts as not fasting, and that answer is cached for three seconds
        // too.
        bool fasting = false;
        try
        {
            fasting = Decide(ai);
        }
        catch (Exception ex)
        {
            PenPostsPlugin.Log?.LogDebug("Full pen check failed: " + ex.Message);
        }
        // Past 2000 entries the whole cache is dropped and rebuilt as animals ask again.
        if (Cache.Count > 2000)
        {
            Cache.Clear();
        }
        Cache[id] = new Entry { Until = now + 3f, Fasting = fasting };
        return fasting;
    }

    private struct Entry
    {
        public float Until;
        public bool Fasting;
    }

    private static readonly Dictionary<int, Entry> Cache = new Dictionary<int, Entry>();

    /// <summary>
    /// These private game fields are bound by name once, when the class is first used.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseAI, Tameable> AiTameable =
        AccessTools.FieldRefAccess<BaseAI, Tameable>("m_tamable");

    private static readonly AccessTools.FieldRef<MonsterAI, ItemDrop> ConsumeTarget =
        AccessTools.FieldRefAccess<MonsterAI, ItemDrop>("m_consumeTarget");

    private static readonly AccessTools.FieldRef<Procreation, GameObject> MyPrefab =
        AccessTools.FieldRefAccess<Procreation, GameObject>("m_myPrefab");

    private static readonly AccessTools.FieldRef<Procreation, GameObject> OffspringPrefab =
        AccessTools.FieldRefAccess<Procreation, GameObject>("m_offspringPrefab");

    /// <summary>Tamed animals already told about, by ai id; capped so it can
    /// never grow without bound.</summary>
    private static readonly HashSet<int> s_hurtTold = new HashSet<int>();

    /// <summary>Tameable.HaveSaddle, resolved once; null when it can't be found.</summary>
    private static readonly Func<Tameable, bool> HaveSaddle = MakeHaveSaddle();

    private static Func<Tameable, bool> MakeHaveSaddle()
    {
        try
        {
            // If HaveSaddle is missing, null is kept and Decide skips the saddle test.
            return AccessTools.MethodDelegate<Func<Tameable, bool>>(
                AccessTools.Method(typeof(Tameable), "HaveSaddle"));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Whether this hungry tamed animal should be kept from eating.
    /// A saddled animal never is. Inside pens only, the animal fasts when its
    /// pen is full; with OutsidePens on, when its surroundings are crowded or
    /// it has no Procreation (a young one still growing, or a tame kind that
    /// never breeds), as that setting says. Either way an animal a herd bell
    /// can still collect from keeps eating.</summary>
    private static bool Decide(MonsterAI ai)
    {
        Tameable tame = AiTameable(ai);
        if (tame != null && HaveSaddle != null && HaveSaddle(tame))
        {
            return false;
        }
        Procreation proc = ai.GetComponent<Procreation>();
        // With OutsidePens off, an animal without Procreation never fasts.
        if (!PenPostsPlugin.OutsidePens.Value)
        {
            if (proc == null || !IsFull(proc))
            {
                return false;
            }
            return !HerdBellLink.StillProducing(ai);
        }
        // With OutsidePens on, an animal without Procreation goes straight to the bell check.
        if (proc != null && !Crowded(proc))
        {
            return false;
        }
        return !HerdBellLink.StillProducing(ai);
    }

    /// <summary>
    /// Crowded: inside a pen the mod knows, the pen's exact count decides;
    /// elsewhere the animal's own kind and its offspring are counted within
    /// the procreation check range around it.
    /// </summary>
    internal static bool Crowded(Procreation proc)
    {
        // A known pen replaces the range count with the pen's own count.
        if (Context.PenOf(proc) != null)
        {
            return IsFull(proc);
        }
        GameObject myPrefab = MyPrefab(proc);
        // When the field is empty, the prefab is looked up by this object's prefab name.
        if (myPrefab == null && ZNetScene.instance != null)
        {
            myPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(proc.gameObject));
        }
        GameObject offspringPrefab = OffspringPrefab(proc);
        if (offspringPrefab == null && proc.m_offspring != null && ZNetScene.instance != null)
        {
            offspringPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(proc.m_offspring));
        }
        // Without its own prefab nothing can be counted, so the area reads as not crowded.
        if (myPrefab == null)
        {
            return false;
        }
        Vector3 position = proc.transform.position;
        int count = SpawnSystem.GetNrOfInstances(myPrefab, position, proc.m_totalCheckRange, false, false);
        if (offspringPrefab != null)
        {
            count += SpawnSystem.GetNrOfInstances(offspringPrefab, position, proc.m_totalCheckRange, false, false);
        }
        // Adults and offspring count together. With m_maxCreatures 4, three adults and one young
        // make 4, which is crowded.
        return count >= proc.m_maxCreatures;
    }

    /// <summary>
    /// Is this animal's pen full: the same count as Crowded, taken inside the
    /// animal's pen context. Without a pen context the answer is no.
    /// </summary>
    internal static bool IsFull(Procreation proc)
    {
        Context.State saved = Context.Enter(proc);
        // Without a pen context this returns before the try, so Exit runs only for a context Enter
        // actually set.
        if (!saved.Set)
        {
            return false;
        }
        try
        {
            GameObject myPrefab = MyPrefab(proc);
            if (myPrefab == null && ZNetScene.instance != null)
            {
                myPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(proc.gameObject));
            }
            GameObject offspringPrefab = OffspringPrefab(proc);
            if (offspringPrefab == null && proc.m_offspring != null && ZNetScene.instance != null)
            {
                offspringPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(proc.m_offspring));
            }
            if (myPrefab == null)
            {
                return false;
            }
            Vector3 position = proc.transform.position;
            int count = SpawnSystem.GetNrOfInstances(myPrefab, position, proc.m_totalCheckRange, false, false);
            if (offspringPrefab != null)
            {
                count += SpawnSystem.GetNrOfInstances(offspringPrefab, position, proc.m_totalCheckRange, false, false);
            }
            return count >= proc.m_maxCreatures;
        }
        finally
        {
            // The previous context comes back even when counting throws.
            Context.Exit(saved);
        }
    }
}
