// Stand-ins for the three mods PenPosts reads by name (LetMeTameYou, Herd Bell, Hearth Below), written for
// PenPosts from how it calls them; each small and working on its own state. Not the mods.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LetMeTameYou
{
    public static class BetterTameHover
    {
        /// <summary>The animal's kind and its offspring within its m_totalCheckRange, for the hover text.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int getInstNum(Procreation _proc)
        {
            GameObject me = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(_proc.gameObject));
            GameObject young = _proc.m_offspring != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(_proc.m_offspring)) : null;
            Vector3 at = _proc.transform.position;
            int n = me != null ? SpawnSystem.GetNrOfInstances(me, at, _proc.m_totalCheckRange, false, false) : 0;
            return young != null ? n + SpawnSystem.GetNrOfInstances(young, at, _proc.m_totalCheckRange, false, false) : n;
        }
    }
}

namespace HerdBellMod
{
    public class HerdBellPlugin
    {
        private static readonly ConfigFile Config = new ConfigFile(Path.Combine(Paths.ConfigPath, "HerdBell.cfg"));
        public static ConfigEntry<bool> RequireFed = Config.Bind("General", "Require fed", true, "Animals make products only while fed.");
        public static ConfigEntry<int> MaxStored = Config.Bind("General", "Max stored", 5, "Products an animal holds before the bell collects them.");
    }

    /// <summary>A herd bell: animals within its range are near it.</summary>
    public class HerdBell : MonoBehaviour
    {
        public float m_range = 10f;
    }

    /// <summary>What an animal makes for the bell: its store, its products, and whether it is grown and near a bell.</summary>
    public class HerdYield : MonoBehaviour
    {
        public int m_stored;
        public List<string> m_products = new List<string> { "Leather" };
        public int Stored => m_stored;
        public List<string> Products => m_products;
        public bool IsGrown => GetComponent<Growup>() == null;

        public bool NearBell
        {
            get
            {
                foreach (HerdBell bell in Object.FindObjectsByType<HerdBell>(FindObjectsSortMode.None))
                    if (Vector3.Distance(bell.transform.position, transform.position) <= bell.m_range) return true;
                return false;
            }
        }
    }
}

namespace HearthBelow.VoxelMagic
{
    /// <summary>Dug spaces the host adds: under the land, inside one is open and beside one is rock; away from
    /// them nothing answers. Like the mod, it lifts a creature whose head is in its rock to the first open space
    /// (up to 4 m), and keeps the game from lifting creatures in its caves onto the land on top.</summary>
    public static class VoxelWorld
    {
        private const float Beside = 8f;
        private static readonly List<Bounds> s_dug = new List<Bounds>();
        private static readonly List<Bounds> s_pending = new List<Bounds>();
        private static Harmony s_harmony;

        public static void Dig(Bounds space)
        {
            s_dug.Add(space);
            if (s_harmony != null) return;
            s_harmony = new Harmony("ModAuthor.HearthBelow");
            s_harmony.Patch(AccessTools.Method(typeof(Character), "UnderWorldCheck"), prefix: new HarmonyMethod(typeof(VoxelWorld), nameof(UnderWorldCheck)));
        }

        public static void SetPending(Bounds area) => s_pending.Add(area);

        public static void Clear()
        {
            s_dug.Clear();
            s_pending.Clear();
        }

        public static bool TrySampleSolid(Vector3 pos, out bool solid)
        {
            solid = false;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(pos, out float land) || pos.y >= land) return false;
            bool near = false;
            foreach (Bounds b in s_dug)
            {
                if (b.Contains(pos)) return true;
                Vector3 d = pos - b.center;
                near |= Mathf.Abs(d.x) <= b.extents.x + Beside && Mathf.Abs(d.z) <= b.extents.z + Beside;
            }
            solid = near;
            return near;
        }

        public static bool IsGroundPendingAt(Vector3 pos)
        {
            foreach (Bounds b in s_pending)
                if (Mathf.Abs(pos.x - b.center.x) <= b.extents.x && Mathf.Abs(pos.z - b.center.z) <= b.extents.z) return true;
            return false;
        }

        private static bool UnderWorldCheck(Character __instance)
        {
            Vector3 p = __instance.transform.position;
            if (!TrySampleSolid(p + Vector3.up, out bool solid)) return true;
            for (float up = 0.25f; solid && up <= 4f; up += 0.25f)
            {
                // Open: a dug space, or over the land's height (where the sampler no longer answers).
                if (!TrySampleSolid(p + Vector3.up * (1f + up), out bool rock) || !rock)
                {
                    __instance.transform.position = p + Vector3.up * up;
                    break;
                }
            }
            return false;
        }
    }
}
