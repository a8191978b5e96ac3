using System;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace PenPosts;

/// <summary>Sets the Butcher knife's damage from the settings.</summary>
/// <remarks>
/// A setting of 0 or less restores the game's own damage. The damage is only
/// raised while the knife hurts tamed animals only, so wild animals are never
/// hit harder.
/// </remarks>
internal static class ButcherKnife
{
    private const string Prefab = "KnifeButcher";
    private static float s_gameDamage = -1f;

    private static bool s_told;

    internal static void Apply()
    {
        try
        {
            ObjectDB db = ObjectDB.instance;
            GameObject go = db != null ? db.GetItemPrefab(Prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = drop != null ? drop.m_itemData?.m_shared : null;
            if (shared == null)
            {
                return;
            }
            // s_gameDamage starts below zero so the game's damage is read only once, on the first
            // call that finds the knife. Later calls would otherwise read back a value this method
            // already wrote.
            if (s_gameDamage < 0f)
            {
                s_gameDamage = shared.m_damages.m_damage;
            }
            // A setting of 0 or less puts back the captured game value. For example, setting 0
            // with captured 20 gives wanted 20, even when the knife is not tamed-only.
            float wanted = PenPostsPlugin.ButcherDamage.Value > 0f
                ? PenPostsPlugin.ButcherDamage.Value
                : s_gameDamage;
            // A knife that hurts more than tamed animals (another mod changed
            // it) is left alone: a higher shared damage would hurt wild
            // animals too.
            if (!shared.m_tamedOnly
                && (PenPostsPlugin.ButcherDamage.Value > 0f))
            {
                // The warning is logged once per session, however often Apply runs.
                if (!s_told)
                {
                    PenPostsPlugin.Log?.LogWarning(
                        "The Butcher knife hurts more than tamed animals here (another mod?), so its damage is left alone.");
                }
                s_told = true;
                return;
            }
            // Within 0.01 of wanted, nothing is written or logged, so repeated calls stay quiet.
            if (Mathf.Abs(shared.m_damages.m_damage - wanted) < 0.01f)
            {
                return;
            }
            shared.m_damages.m_damage = wanted;
            FileLog.Info(PenPostsPlugin.Log,
                $"Butcher knife damage {wanted:0} (the game's own: {s_gameDamage:0}); it only hurts tamed animals.");
        }
        catch (Exception ex)
        {
            PenPostsPlugin.Log?.LogWarning("Setting the Butcher knife's damage failed: " + ex.Message);
        }
    }
}
