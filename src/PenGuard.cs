using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PenPosts
{
    /// <summary>
    /// Keeps tame animals where their pens hold them. Twice a second every tame animal is looked at:
    /// where it stands, the fenced pen it was last seen inside and where, and where it last stood on
    /// something. One that got out through its fence, sank into its pen's floor, came up through its
    /// pen's roof or fell through the ground is put back; a flyer is on a leash over the pen it's over;
    /// and in a cave pen its animals wander on the pen's floor, not on the land on top.
    /// </summary>
    /// <remarks>
    /// The animals are only moved, never messaged, and the game's wandering is steered through its own
    /// wander state (the target it walks to, and the clock that picks the next one), so nothing here
    /// outlives the game's own idea of where an animal goes next.
    /// </remarks>
    internal static class PenGuard
    {
        private const float Every = 0.5f;          // how often the animals are looked at
        private const float Room = 1.5f;           // how far past its pen's edge an animal may stand
        private const float CaveRoom = 3f;         // the same by a dug cave's rough walls (Room by cave walls)
        private const float YoungReach = 3f;       // a young one first seen this close outside a fence was born on the wrong side...
        private const float MotherReach = 4f;      // ...when its mother stands inside that pen this close to it
        private const float Alone = 600f;          // how long an animal that keeps getting out is left alone
        private const float BounceWithin = 10f;    // out again this soon after a put-back...
        private const float BounceNear = 1.5f;     // ...this close to where it was taken from...
        private const float BounceFar = 1f;        // ...and this far from where it was put: straight back
        private const int Bounces = 3;
        private const int RoofMost = 3;            // put back from over the roof this often in RoofWithin; the next time, left alone
        private const float RoofWithin = 120f;
        private const float FarPast = 40f;         // a flyer this far past its leash is brought back
        private const float CaveHigh = 6f;         // a held flyer higher than this over its pen's floor got out
        private const float CavePast = 4f;         // and so did one this far past the pen's edge
        private const float RoofDrop = 2.5f;       // the most a flyer is moved down out of the rock
        private const float Window = 8f;           // how far round an animal a pen's edge is looked for, cell by cell
        private const float Cell = 0.5f;

        // What is known of one tame animal, by its instance id.
        private sealed class Seen
        {
            public Character C;
            public BaseAI Ai;
            public Vector3 Prev;                // where it was at the last look, and when
            public float PrevAt = -1f;
            public Pen Pen;                     // the fenced pen it was last seen inside, and where
            public Vector3 Inside;
            public bool In;                     // inside it at the last look
            public Vector3 Stood;               // where it last stood on something
            public bool HasStood;
            public Vector3 Taken, Put;          // the last put-back: where it was taken from and put
            public float PutAt = -1f;
            public int Bounces;
            public float AloneUntil = -1f;      // left alone until then
            public int RoofTries;
            public float RoofFirst, RoofOffUntil = -1f;
            public Pen Leash;                   // a flyer's pen
            public Pen Held;                    // the cave pen a flyer is held in, at the last look
            public bool Patrol;                 // its patrol point is the leash's, set here
        }

        private static readonly Dictionary<int, Seen> s_seen = new Dictionary<int, Seen>();
        private static readonly List<Pen> s_fenced = new List<Pen>();
        private static readonly System.Random s_random = new System.Random();
        private static float s_next, s_swept;
        private static int s_solidMask, s_rockMask;

        // Why animals out of their pens were left alone, by animal and reason; put-backs written to the log file.
        private static readonly HashSet<string> s_freeTold = new HashSet<string>();
        private static int s_movedTold;

        // The game's wander state: the clock that picks the next spot, the spot, and whether it was reached.
        private static readonly AccessTools.FieldRef<BaseAI, float> WanderTimer =
            AccessTools.FieldRefAccess<BaseAI, float>("m_randomMoveUpdateTimer");

        private static readonly AccessTools.FieldRef<BaseAI, Vector3> WanderTarget =
            AccessTools.FieldRefAccess<BaseAI, Vector3>("m_randomMoveTarget");

        private static readonly AccessTools.FieldRef<BaseAI, bool> WanderReached =
            AccessTools.FieldRefAccess<BaseAI, bool>("m_reachedRandomMoveTarget");

        // The game's patrol point (protected and private in BaseAI): the spot it wanders round.
        private delegate bool PatrolGetter(BaseAI ai, out Vector3 point);

        private static readonly PatrolGetter GetPatrolPoint =
            AccessTools.MethodDelegate<PatrolGetter>(AccessTools.Method(typeof(BaseAI), "GetPatrolPoint"));

        private static readonly Action<BaseAI, Vector3> SetPatrolPoint =
            AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) }));

        private static bool Holding => PenPostsPlugin.KeepIn.Value && PenPostsPlugin.FlyingLeash.Value > 0f && PenPostsPlugin.CaveFlyers.Value;

        private static void Masks()
        {
            if (s_solidMask != 0) return;
            s_solidMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
            s_rockMask = LayerMask.GetMask("terrain", "static_solid");
        }

        /// <summary>Every frame: a slice of a big pen's roof, and twice a second a look at every tame animal.</summary>
        internal static void Tick()
        {
            // A big pen's roof is measured a little at a time, once something asked for it.
            foreach (Pen p in PenRegistry.Pens())
            {
                // The loop stops at the first pen with an unready roof that PenRoofs.Of answers
                // for, so at most that pen gets this frame's slice and pens after it wait.
                if (p.Roof != null && !p.Roof.Ready && PenRoofs.Of(p) != null) break;
            }
            float now = Time.time;
            if (now < s_next) return;
            s_next = now + Every;
            bool keep = PenPostsPlugin.KeepIn.Value, falls = PenPostsPlugin.CatchFalling.Value;
            // With both settings off nothing is looked at, and the sweep below is skipped too.
            if (!keep && !falls) return;
            Masks();
            // The list is rebuilt on every look, so pens that lost their sign or shape drop out.
            // With keep off it stays empty.
            s_fenced.Clear();
            if (keep)
            {
                foreach (Pen p in PenRegistry.Pens())
                {
                    if (Fenced(p)) s_fenced.Add(p);
                }
            }
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || !c.IsTamed()) continue;
                try
                {
                    Look(c, now, keep, falls);
                }
                catch (Exception e)
                {
                    // One animal's failure goes to the debug log and the rest are still looked at.
                    PenPostsPlugin.Log?.LogDebug($"Guarding {NameOf(c)} failed: {e.Message}");
                }
            }
            // Every 30 s, entries whose Character was destroyed (Unity's == null) are dropped.
            if (now - s_swept < 30f) return;
            s_swept = now;
            var gone = new List<int>();
            foreach (KeyValuePair<int, Seen> entry in s_seen)
            {
                if (entry.Value.C == null) gone.Add(entry.Key);
            }
            foreach (int id in gone) s_seen.Remove(id);
        }

        private static void Look(Character c, float now, bool keep, bool falls)
        {
            int id = c.GetInstanceID();
            bool fresh = !s_seen.TryGetValue(id, out Seen s);
            if (fresh)
            {
                s = new Seen { C = c, Ai = c.GetComponent<BaseAI>(), Prev = c.transform.position };
                s_seen[id] = s;
            }
            Vector3 pos = c.transform.position;
            MonsterAI monster = s.Ai as MonsterAI;
            Tameable tame = c.GetComponent<Tameable>();
            // led or tied up, the game's follow target is who or what holds it
            bool led = monster != null && monster.GetFollowTarget() != null;
            bool ridden = tame != null && tame.HaveRider();
            try
            {
                if (keep)
                {
                    // Its own pen is tried first, so an animal standing where two pens overlap
                    // stays with the pen it had.
                    Pen inside = InsideOf(s.Pen, pos);
                    // in another pen (through a gate left open): that pen's only if it's free, or its own is gone
                    if (inside != s.Pen && Fenced(s.Pen) && !led && !ridden) inside = null;
                    // In() leaves out spots over a pen's roof. When the animal is outside, Pen and
                    // Inside keep their last values, and these are what a put-back goes to.
                    s.In = inside != null;
                    if (s.In)
                    {
                        s.Pen = inside;
                        s.Inside = pos;
                    }
                    if (c.IsFlying()) Fly(c, s, pos, led || ridden, now);
                    else Walk(c, s, pos, fresh, led, ridden, now);
                }
                // The position is read again because Walk or Fly may just have moved the animal.
                if (falls) Fall(c, s, c.transform.position, led || ridden);
            }
            finally
            {
                // This runs in finally so Prev and PrevAt move on even when a step throws. They
                // hold the spot after any put-back, so the next Passage check measures from where
                // the animal was put.
                s.Prev = c.transform.position;
                s.PrevAt = now;
            }
        }

        // --- walking animals -------------------------------------------------------

        private static void Walk(Character c, Seen s, Vector3 pos, bool fresh, bool led, bool ridden, float now)
        {
            // This applies only on the first look at a growing animal, so an adult, or a young one
            // already tracked, is never taken for a newborn.
            if (fresh && !s.In && c.GetComponent<Growup>() != null && BornOutside(c, s, pos)) return;
            if (now < s.AloneUntil) return;
            Pen pen = Fenced(s.Pen) ? s.Pen : null;
            // Roof returns true both when it put the animal down and when it gave up on it, so
            // either way the rest of the look is skipped.
            if (pen != null && !led && !ridden && Roof(c, s, pen, pos, now, false)) return;
            if (s.In) return;
            // Over the roof of a pen it wasn't seen inside: it may well belong up there.
            foreach (Pen p in s_fenced)
            {
                // This only writes a line and never moves the animal. The break keeps it to one
                // pen per look.
                if (p != pen && p.Shape.FloorAt(pos, out _) && PenRoofs.Suspect(p, pos) && PenRoofs.Over(p, pos, out float floorY, out _))
                {
                    PenRoofs.TellSkipped(c, p, pos, floorY);
                    break;
                }
            }
            if (pen == null) return;
            // It has sunk when it is more than 1 m under the floor at its spot. With a floor at 10
            // and the animal at 8.7, it has sunk 1.3 m.
            bool sunk = pen.Shape.FloorAt(pos, out float floor) && pos.y < floor - 1f;
            float past = Edge(pen.Shape, pos, out _);
            // The room is 1.5 m, or 3 m in a cave pen when CaveRoom is on. A cave pen animal 2 m
            // past the edge therefore stays where it is.
            if (!sunk && past <= (pen.Cave && PenPostsPlugin.CaveRoom.Value ? CaveRoom : Room)) return;
            if (led || ridden)
            {
                // free to go, and no longer of this pen
                TellFree(c, $"is out of pen {PenRegistry.NameOf(pen)} but free to go: " + (led ? "it follows someone (or is led or tied up)" : "it carries a rider"));
                // Once let go, it is guarded by no pen until it is seen inside a fenced one again.
                s.Pen = null;
                return;
            }
            // A value of -1 means there has been no put-back yet. The distances are from the last
            // spots it was taken from and put at.
            int look = BounceRules.Look(s.PutAt < 0f ? -1f : now - s.PutAt, Vector3.Distance(pos, s.Taken), Vector3.Distance(pos, s.Put),
                ref s.Bounces, BounceWithin, BounceNear, BounceFar, Bounces);
            if (look == BounceRules.Open) s.Bounces = 0;   // no bounce: "in a row" starts again
            if (look == BounceRules.GiveUp)
            {
                // Alone is 600 s, the 10 minutes the message names.
                s.AloneUntil = now + Alone;
                TellFree(c, $"is out of pen {PenRegistry.NameOf(pen)} and left alone for 10 minutes: it was straight back where it was taken from {Bounces} times in a row (something holds it there)");
                return;
            }
            if (pen.Cave && !sunk) CaveSpots.TellEscape(c, pen, s.Prev, s.PrevAt, pos, $"{past:0.0} m past the pen's edge");
            // These are recorded before the move so that the next look can tell a bounce straight
            // back.
            s.Taken = pos;
            s.Put = s.Inside;
            s.PutAt = now;
            Move(c, s.Inside, sunk
                ? $"sank {floor - pos.y:0.0} m into the floor of pen {PenRegistry.NameOf(pen)} and was put back at its last spot inside"
                : $"got out of pen {PenRegistry.NameOf(pen)} ({past:0.0} m past its edge) and was put back at its last spot inside");
        }

        // A young one first seen just outside the fence of its mother's pen was born on the wrong side of it: it's put inside.
        private static bool BornOutside(Character c, Seen s, Vector3 pos)
        {
            foreach (Pen p in s_fenced)
            {
                // The pen needs to be within 3 m of the young across the fence, with a cell that
                // has a floor within 2 m of its height, and its mother inside within 4 m. The
                // first pen in s_fenced that fits wins.
                if (Edge(p.Shape, pos, out int k) > YoungReach || k < 0 || Mathf.Abs(p.Shape.Floor[k] - pos.y) > 2f || !MotherIn(p, c, pos)) continue;
                // The young goes onto the nearest cell's floor, and that spot is also kept as
                // Inside for any later put-back.
                Vector3 spot = CellAt(p.Shape, k);
                Move(c, spot, $"was born just outside pen {PenRegistry.NameOf(p)} and was put inside");
                s.Pen = p;
                s.Inside = spot;
                s.In = true;
                return true;
            }
            return false;
        }

        // A tame grown animal whose young it is (its Procreation's offspring), inside the pen and near it.
        private static bool MotherIn(Pen p, Character young, Vector3 pos)
        {
            string kind = Utils.GetPrefabName(young.gameObject);
            foreach (Character m in Character.GetAllCharacters())
            {
                // Only grown animals, those without Growup, count as mothers. Every character is
                // scanned, but this runs only for a growing animal's first look.
                Procreation proc = m != null && m != young && m.IsTamed() && m.GetComponent<Growup>() == null ? m.GetComponent<Procreation>() : null;
                if (proc != null && proc.m_offspring != null && proc.m_offspring.name == kind
                    && Vector3.Distance(m.transform.position, pos) <= MotherReach && In(p, m.transform.position)) return true;
            }
            return false;
        }

        /// <summary>An animal seen inside its pen that is now over the pen's roof, and got there through
        /// something solid, is put back on the pen's floor. One that keeps doing it is let be.</summary>
        private static bool Roof(Character c, Seen s, Pen pen, Vector3 pos, float now, bool flies)
        {
            if (!PenRoofs.Suspect(pen, pos) || !PenRoofs.Over(pen, pos, out float floorY, out float roofY)) return false;
            string how = PenRoofs.Passage(s.Prev, s.PrevAt, pos);
            if (how == null) return false;      // it walked up there: a ramp, stairs, a gallery
            // It is put down at most RoofMost (3) times within RoofWithin (120 s); the next time
            // within that span it is let be.
            if (RoofRules.Capped(ref s.RoofTries, ref s.RoofFirst, now, RoofMost, RoofWithin))
            {
                // For a flyer only the roof take-down is paused, and Hold checks RoofOffUntil. For
                // a walker the whole guard is paused.
                if (flies) s.RoofOffUntil = now + Alone;
                else s.AloneUntil = now + Alone;
                TellFree(c, $"got up over the roof of pen {PenRegistry.NameOf(pen)} {RoofMost + 1} times in {RoofWithin / 60f:0} minutes, so "
                    + (flies ? "it isn't taken down from over the roof for 10 minutes" : "it's left alone for 10 minutes"));
                return true;
            }
            // The position is set directly, so this doesn't count against Move's log limit;
            // TellBack writes the line. A walker is put on the floor and a flyer 1.5 m over it,
            // with x and z kept.
            c.transform.position = new Vector3(pos.x, floorY + (flies ? 1.5f : 0f), pos.z);
            PenRoofs.TellBack(c, pen, pos, floorY, roofY, how);
            return true;
        }

        // --- flying animals --------------------------------------------------------

        private static void Fly(Character c, Seen s, Vector3 pos, bool free, float now)
        {
            // Held is cleared on every look and set only while the flyer is held this look, so
            // CaveWander and KeepOffRoof act only on one held now.
            s.Held = null;
            if (s.Ai == null) return;
            float leash = PenPostsPlugin.FlyingLeash.Value;
            if (leash <= 0f || free)
            {
                Unleash(s);
                return;
            }
            // Over a pen (when it stops following, too): leashed there. Over none, it keeps its pen.
            Pen over = Over(pos);
            // The leash stays on the last pen it flew over, so it holds while the flyer is over no
            // pen.
            if (over != null) s.Leash = over;
            Pen pen = s.Leash;
            if (pen == null || pen.Sign == null)
            {
                Unleash(s);
                return;
            }
            // A fighting flyer isn't moved or held. Past its leash, though, its wander target
            // still turns it back.
            bool fighting = s.Ai.IsAlerted() || s.Ai is MonsterAI m && m.GetTargetCreature() != null;
            if (pen.Cave && PenPostsPlugin.CaveFlyers.Value)
            {
                // held in the cave: CaveWander gives its way, not a patrol point
                Unpatrol(s);
                s.Held = pen;
                if (!fighting) Hold(c, s, pen, pos, now);
                return;
            }
            Vector3 mid = Middle(pen);
            // The patrol point is set again when it wasn't set here, when the game has none, or
            // when it is more than 0.1 m from the middle (squared, 0.01), as after the leash moved
            // to another pen.
            if (!s.Patrol || !GetPatrolPoint(s.Ai, out Vector3 at) || (at - mid).sqrMagnitude > 0.01f)
            {
                SetPatrolPoint(s.Ai, mid);   // the game wanders round its patrol point
                s.Patrol = true;
            }
            float past = Past(pen, pos);
            // With a 20 m leash, one more than 60 m past the edge is moved 3 m over the middle.
            // Between 20 and 60 m past, only its next wander spot is turned toward the middle.
            if (past > leash + FarPast && !fighting)
                Move(c, mid + Vector3.up * 3f, $"was {past:0} m past the edge of pen {PenRegistry.NameOf(pen)} (its leash is {leash:0} m) and was brought back over it");
            else if (past > leash)
                Wander(s.Ai, new Vector3(mid.x, pos.y, mid.z));   // turns back, at its own height
        }

        // A flyer held in a cave pen that got out anyway is put back in the pen; one over the pen's roof is
        // taken down as a walking animal is.
        private static void Hold(Character c, Seen s, Pen pen, Vector3 pos, float now)
        {
            float floor = FloorUnder(pen, pos);
            // The reasons are tried in order: more than 6 m over the floor, no terrain or static
            // rock within 1000 m overhead, then more than 4 m past the edge. The first that holds
            // is the one told.
            string why = pos.y > floor + CaveHigh ? $"more than {CaveHigh:0} m over the pen's floor"
                : !Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.up, 1000f, s_rockMask, QueryTriggerInteraction.Ignore) ? "up under the open sky"
                : Past(pen, pos) > CavePast ? $"more than {CavePast:0} m past the pen's edge" : null;
            if (why != null)
            {
                CaveSpots.TellEscape(c, pen, s.Prev, s.PrevAt, pos, why);
                // It goes back to its last spot inside when this is its pen, and otherwise to 1.5
                // m over the pen's middle.
                c.transform.position = s.Pen == pen ? s.Inside : Middle(pen) + Vector3.up * 1.5f;
                return;
            }
            if (s.Pen == pen && now >= s.RoofOffUntil) Roof(c, s, pen, pos, now, true);
        }

        private static void Unleash(Seen s)
        {
            s.Leash = null;
            Unpatrol(s);
        }

        private static void Unpatrol(Seen s)
        {
            // Only a patrol point set here is reset, so one the game set stays.
            if (!s.Patrol) return;
            s.Patrol = false;
            if (s.Ai != null) s.Ai.ResetPatrolPoint();
        }

        // The pen a flyer is over: one that holds the spot it's at, else a pen in the open under it, else
        // a cave pen under it (a flyer out in the open over a cave pen is that cave's).
        private static Pen Over(Vector3 pos)
        {
            Pen found = PenRegistry.FindPen(pos), cave = null;
            if (found != null) return found;
            foreach (Pen p in PenRegistry.Pens())
            {
                // Pens without a sign are skipped. A fenced pen needs a floor cell under the spot;
                // any other pen needs the spot inside its circle or square, with height left out.
                if (p.Sign == null || (Fenced(p) ? !p.Shape.FloorAt(pos, out _) : Past(p, pos) > 0f)) continue;
                // Level refreshes Cave and Floor before Cave is read.
                PenRegistry.Level(p);
                // The first pen in the open wins, and a cave pen counts only when no open one is
                // under the flyer.
                if (!p.Cave) return p;
                if (cave == null) cave = p;
            }
            return cave;
        }

        // --- falling animals -------------------------------------------------------

        // Fallen through the ground with nothing under it: put back where it last stood. Hearth Below's
        // caves and the ground it hasn't built yet are its own.
        private static void Fall(Character c, Seen s, Vector3 pos, bool free)
        {
            // The ray starts 0.5 m up and reaches 1.5 m down, so anything solid within 1 m under
            // its feet counts as standing.
            if (Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, 1.5f, s_solidMask, QueryTriggerInteraction.Ignore))
            {
                s.Stood = pos;
                s.HasStood = true;
                return;
            }
            // It is put back only if it has stood somewhere before and is now more than 1 m under
            // the zone's ground height. A led or ridden one is never put back.
            if (free || !s.HasStood || ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(pos, out float ground) || pos.y >= ground - 1f) return;
            if (Caves.Sample(pos + Vector3.up * 0.5f, out _) || Caves.Pending(pos)) return;
            Move(c, s.Stood, $"fell {ground - pos.y:0.0} m under the ground and was put back where it last stood");
        }

        // --- the game's patches ----------------------------------------------------

        /// <summary>Before the game's random movement picks where an animal wanders: an animal in a cave pen
        /// (a walking one inside it, or a flyer held in it) is given a spot on the pen's floor, a flyer a
        /// metre or two over it. The game's own spot would be on the land on top of the cave.</summary>
        internal static void CaveWander(BaseAI ai, bool snapToGround)
        {
            // This only goes on when the game is about to pick this frame (its timer, less this
            // frame's time, is at zero or under). At any other time the spot it walks to is left
            // as it is.
            if (ai == null || WanderTimer(ai) - Time.deltaTime > 0f || !PenPostsPlugin.KeepIn.Value) return;   // not picking yet
            Character c = ai.GetComponent<Character>();
            if (c == null || !s_seen.TryGetValue(c.GetInstanceID(), out Seen s)) return;
            bool flies = c.IsFlying();
            // A flyer counts only while held this look with holding on. A walker counts only when
            // it was inside a cave pen at the last look.
            Pen pen = flies ? (Holding ? s.Held : null) : s.In && s.Pen.Cave ? s.Pen : null;
            if (pen == null) return;
            Masks();
            Vector3 spot = FloorSpot(pen);
            if (flies)
            {
                // The flyer goes 1 to 2 m up. Under a roof found within that height plus 1.5 m, it
                // is kept 1.2 m under the roof but never under 0.3 m, so a roof 2 m over the floor
                // gives at most 0.8 m.
                float up = 1f + (float)s_random.NextDouble();
                // lower under a low roof, so that its head stays out of the rock
                if (Physics.Raycast(spot + Vector3.up * 0.3f, Vector3.up, out RaycastHit roof, up + 1.5f, s_solidMask, QueryTriggerInteraction.Ignore))
                    up = Mathf.Max(0.3f, Mathf.Min(up, roof.point.y - spot.y - 1.2f));
                spot.y += up;
            }
            Wander(ai, spot);
        }

        /// <summary>Before the game's under-world check (and Hearth Below's): a flyer held in a cave pen whose
        /// head is in the rock is moved down just out of it, so Hearth Below doesn't lift it out of the cave.</summary>
        internal static void KeepOffRoof(Character c)
        {
            if (c == null || !c.IsFlying() || !PenPostsPlugin.CaveFlyersOffRoof.Value || !Holding) return;
            if (!s_seen.TryGetValue(c.GetInstanceID(), out Seen s) || s.Held == null) return;
            Vector3 p = c.transform.position;
            if (!CaveSpots.Rock(p, 1f)) return;
            float lowest = FloorUnder(s.Held, p) + 0.3f;
            // The steps go 0.25 m at a time down to RoofDrop (2.5 m), ten steps, and the 0.01 lets
            // the last one run despite float sums. If no step is clear, it isn't moved.
            for (float down = 0.25f; down <= RoofDrop + 0.01f; down += 0.25f)
            {
                if (CaveSpots.Rock(p, 1f - down)) continue;
                // It never goes lower than 0.3 m over the pen's floor under it.
                Move(c, new Vector3(p.x, Mathf.Max(p.y - down, lowest), p.z), $"had its head in the rock over cave pen {PenRegistry.NameOf(s.Held)} and was moved down out of it");
                return;
            }
        }

        /// <summary>The animal's name as the game shows it.</summary>
        internal static string NameOf(Character c) => c == null ? "?" : CreatureNames.Localize(c.m_name);

        // --- pens --------------------------------------------------------------------

        private static bool Fenced(Pen pen) => pen != null && pen.Sign != null && pen.Shape != null && PenShapes.Enabled && !pen.Forced;

        // Inside a fenced pen (its own first), and not up over the pen's roof.
        private static Pen InsideOf(Pen mine, Vector3 pos)
        {
            if (In(mine, pos)) return mine;
            foreach (Pen p in s_fenced)
            {
                if (p != mine && In(p, pos)) return p;
            }
            return null;
        }

        private static bool In(Pen p, Vector3 pos) => Fenced(p) && p.Shape.Contains(pos) && !PenRoofs.Suspect(p, pos);

        // The middle of a pen, on its floor: for a measured one, the cell nearest its centroid.
        private static Vector3 Middle(Pen pen)
        {
            if (Fenced(pen))
            {
                // The whole grid is searched from the centroid. With no cell that has a floor, the
                // centroid itself is used.
                int k = Nearest(pen.Shape, pen.Shape.Centroid, pen.Shape.Size);
                return k >= 0 ? CellAt(pen.Shape, k) : pen.Shape.Centroid;
            }
            PenRegistry.Level(pen);
            return new Vector3(pen.Center.x, pen.Floor, pen.Center.z);
        }

        private static float FloorUnder(Pen pen, Vector3 pos)
        {
            if (Fenced(pen) && pen.Shape.FloorAt(pos, out float y)) return y;
            PenRegistry.Level(pen);
            return pen.Floor;
        }

        // How far a spot is past a pen's edge, its height aside (0 or less inside).
        private static float Past(Pen pen, Vector3 pos)
        {
            if (Fenced(pen)) return Edge(pen.Shape, pos, out _);
            Vector3 d = pos - pen.Center;
            if (!pen.Square) return Mathf.Sqrt(d.x * d.x + d.z * d.z) - pen.Radius;
            Quaternion f = pen.Facing;
            // A unit quaternion's conjugate is its inverse, which turns the offset into the
            // square's own axes. Local (7, 0, 3) with radius 5 is 2 m past.
            d = new Quaternion(-f.x, -f.y, -f.z, f.w) * d;
            return Mathf.Max(Mathf.Abs(d.x), Mathf.Abs(d.z)) - pen.Radius;
        }

        // How far a spot is past a measured floor's edge: from the nearest cell in, less half a cell, with
        // that cell. With no cell in within Window, from the nearest stretch of its outline (and Window at least).
        private static float Edge(PenShape s, Vector3 pos, out int near)
        {
            // Window 8 / Cell 0.5 gives 16 cells each way.
            near = Nearest(s, pos, Mathf.RoundToInt(Window / Cell));
            if (near >= 0)
            {
                Vector3 d = CellAt(s, near) - pos;
                // Half a cell is taken off so a spot within its nearest cell reads 0. A spot 1.25
                // m from a cell's centre reads 1.0.
                return Mathf.Max(0f, Mathf.Sqrt(d.x * d.x + d.z * d.z) - Cell * 0.5f);
            }
            float best = float.MaxValue;
            foreach (KeyValuePair<Vector3, Vector3> run in s.Outline)
            {
                Vector3 a = run.Key, ab = run.Value - a;
                // This projects onto the stretch, clamped to its ends, with height left out.
                float t = Mathf.Clamp01(((pos.x - a.x) * ab.x + (pos.z - a.z) * ab.z) / (ab.x * ab.x + ab.z * ab.z));
                float dx = a.x + ab.x * t - pos.x, dz = a.z + ab.z * t - pos.z;
                best = Mathf.Min(best, dx * dx + dz * dz);
            }
            // A spot with no cell within reach reads at least Window (8 m) past, beyond every
            // room. With no outline either, it reads the root of float.MaxValue.
            return Mathf.Max(Window, Mathf.Sqrt(best));
        }

        // The cell in with a floor nearest a spot (its height aside), among those up to w cells from it; -1 if none.
        private static int Nearest(PenShape s, Vector3 pos, int w)
        {
            // The window is clamped to the grid. A cell counts only if it is in and its floor
            // isn't NaN.
            int near = -1, cx = s.CellX(pos.x), cz = s.CellZ(pos.z);
            float best = float.MaxValue;
            for (int j = Mathf.Max(0, cz - w); j <= Mathf.Min(s.Size - 1, cz + w); j++)
            {
                for (int i = Mathf.Max(0, cx - w); i <= Mathf.Min(s.Size - 1, cx + w); i++)
                {
                    // Cells are row by row (k = j * Size + i), and CellAt reads them back the same
                    // way.
                    int k = j * s.Size + i;
                    if (!s.In[k] || float.IsNaN(s.Floor[k])) continue;
                    float dx = s.OriginX + i * Cell - pos.x, dz = s.OriginZ + j * Cell - pos.z;
                    if (dx * dx + dz * dz < best)
                    {
                        best = dx * dx + dz * dz;
                        near = k;
                    }
                }
            }
            return near;
        }

        private static Vector3 CellAt(PenShape s, int k) =>
            new Vector3(s.OriginX + k % s.Size * Cell, s.Floor[k], s.OriginZ + k / s.Size * Cell);

        // A spot on a pen's floor, at random: a cell of its measured floor, or a place in its circle.
        private static Vector3 FloorSpot(Pen pen)
        {
            Vector3 mid = Middle(pen);
            if (!Fenced(pen))
            {
                // Taking the square root of the uniform radius spreads the spots evenly over the
                // circle's area rather than bunching them at the middle.
                double a = s_random.NextDouble() * Math.PI * 2.0, r = pen.Radius * Math.Sqrt(s_random.NextDouble());
                return mid + new Vector3((float)(Math.Cos(a) * r), 0f, (float)(Math.Sin(a) * r));
            }
            PenShape s = pen.Shape;
            // Up to 30 random cells within Reach of the middle are tried. If none is in with a
            // floor, the middle is used.
            int reach = Mathf.CeilToInt(s.Reach / Cell), cx = s.CellX(mid.x), cz = s.CellZ(mid.z);
            for (int tries = 0; tries < 30; tries++)
            {
                // Next's upper bound is excluded, hence reach + 1.
                int i = cx + s_random.Next(-reach, reach + 1), j = cz + s_random.Next(-reach, reach + 1);
                if (i < 0 || j < 0 || i >= s.Size || j >= s.Size) continue;
                int k = j * s.Size + i;
                if (s.In[k] && !float.IsNaN(s.Floor[k])) return CellAt(s, k);
            }
            return mid;
        }

        // --- moving and telling ------------------------------------------------------

        // The game's next wander spot is this one, kept for its usual while.
        private static void Wander(BaseAI ai, Vector3 spot)
        {
            WanderTarget(ai) = spot;
            WanderReached(ai) = false;
            // The game counts this timer down by the frame's time before it picks again. Setting
            // it to the interval plus this frame's time leaves a full interval after that count,
            // so the game keeps this spot and doesn't pick another in the same frame.
            WanderTimer(ai) = ai.m_randomMoveInterval + Time.deltaTime;
        }

        // Moves an animal, and writes the first few moves to the log file.
        private static void Move(Character c, Vector3 to, string what)
        {
            Vector3 from = c.transform.position;
            c.transform.position = to;
            // Only the first 20 moves are logged; moves after that still happen.
            if (s_movedTold >= 20) return;
            s_movedTold++;
            FileLog.Info(PenPostsPlugin.Log, string.Format("{0} at {1:0.0}, {2:0.0}, {3:0.0} {4} (now at {5:0.0}, {6:0.0}, {7:0.0}).",
                CreatureNames.Localize(c.m_name), from.x, from.y, from.z, what, to.x, to.y, to.z));
        }

        // Why an animal out of its pen is left alone: once per animal and reason, a handful in all.
        private static void TellFree(Character c, string why)
        {
            // At most 12 lines are written. The key includes the reason text, and the text names
            // the pen.
            if (s_freeTold.Count >= 12 || !s_freeTold.Add(c.GetInstanceID() + "|" + why)) return;
            Vector3 p = c.transform.position;
            PenPostsPlugin.Log?.LogInfo($"{NameOf(c)} at {p.x:0}, {p.y:0}, {p.z:0} {why}.");
        }
    }
}
