using UnityEngine;

namespace PenPosts
{
    // Keeps tame animals in their pens (being written).
    internal static class PenGuard
    {
        internal static void Tick() { }
        internal static void KeepOffRoof(Character c) { }
        internal static void CaveWander(BaseAI ai, bool snapToGround) { }
        internal static string NameOf(Character c) => c == null ? "?" : c.m_name;
    }
}
