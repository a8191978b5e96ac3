using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PenPosts
{
    // Where a cave pen's rock is, and whether the Hearth Below would lift a creature out of that rock.
    // Used to describe the spot an animal walked out of a cave pen from.
    internal static class CaveSpots
    {
        private const float Step = 0.25f;

        private static int s_mask;
        private static int s_told;
        private static readonly Dictionary<int, int> s_toldOf = new Dictionary<int, int>();

        internal static bool Rock(Vector3 p, float up)
        {
            // True only where Sample reports the Hearth Below's dug space there and that it is
            // solid; a spot it does not cover never counts as rock.
            return Caves.Sample(new Vector3(p.x, p.y + up, p.z), out bool solid) & solid;
        }

        // Where a creature hearth-lifted at p would end up: going up its own column in steps until the
        // first spot with room left to stand; NaN when there is no rock at the spot or it never gets clear.
        internal static float HearthLift(Vector3 p)
        {
            // Every rock test here looks one metre above the given height, the same offset the
            // climb below uses.
            if (!Rock(p, 1f))
            {
                return float.NaN;
            }
            float y = p.y;
            float top = p.y + 4f;
            // At most 4 m is searched, in 0.25 m steps, so at most 16 spots are tried before
            // giving up with NaN.
            while (y < top)
            {
                y += Step;
                if (!Rock(new Vector3(p.x, y, p.z), 1f))
                {
                    float up = 0f;
                    // A clear spot needs its headroom clear too: offsets 1 to 2.25 m above y are
                    // tested, and only when all six are open does up reach 1.5.
                    while (up < 1.5f && !Rock(new Vector3(p.x, y, p.z), 1f + up))
                    {
                        up += Step;
                    }
                    // Too little headroom here, so the climb goes on from the next step.
                    if (up >= 1.5f)
                    {
                        // Example: p.y = 10 and the first clear spot with headroom is at 11.5, so
                        // 11.55 is returned.
                        return y + 0.05f;
                    }
                }
            }
            return float.NaN;
        }

        // The first solid thing straight up from this spot, or NaN when there is none within 30 m.
        private static float Up(Vector3 from)
        {
            // 0 means the mask has not been looked up yet; it is looked up once and then kept.
            if (s_mask == 0)
            {
                s_mask = LayerMask.GetMask("terrain", "static_solid", "piece");
            }
            // Triggers are ignored so only solid colliders count as a roof.
            return Physics.Raycast(from, Vector3.up, out RaycastHit hit, 30f, s_mask, QueryTriggerInteraction.Ignore)
                ? hit.point.y
                : float.NaN;
        }

        // Walking up from the bottom: where the rock is, where it is open, where it is not dug at all.
        internal static string Runs(Vector3 p, float fromY, float toY)
        {
            var bits = new List<string>();
            int state = -1;
            float at = fromY;
            bool saw = false;
            // The 0.001 lets toY itself be sampled even when adding 0.25 over and over drifts a
            // little past it.
            for (float y = fromY; y <= toY + 0.001f; y += Step)
            {
                bool dug = Caves.Sample(new Vector3(p.x, y, p.z), out bool solid);
                saw |= dug;
                // 0 open, 1 rock, 2 not dug, the same numbers Name turns into words.
                int now = !dug ? 2 : solid ? 1 : 0;
                if (now != state)
                {
                    if (state >= 0)
                    {
                        // A run ends at the height where the next one starts, so neighbouring runs
                        // share that bound.
                        bits.Add(string.Format("{0} {1:0.0}-{2:0.0}", Name(state), at, y));
                    }
                    state = now;
                    at = y;
                }
            }
            if (state >= 0)
            {
                bits.Add(string.Format("{0} {1:0.0}-{2:0.0}", Name(state), at, toY));
            }
            // Null when nothing along the column is dug, which Describe reports as not dug ground.
            return saw ? string.Join(", ", bits) : null;
        }

        private static string Name(int state)
        {
            switch (state)
            {
                case 1:
                    return "rock";
                case 0:
                    return "open";
                default:
                    return "not dug";
            }
        }

        internal static string Describe(Vector3 p, float floorY)
        {
            // Cast from 0.3 m over the floor so the ray does not start inside the floor itself.
            Vector3 over = new Vector3(p.x, floorY + 0.3f, p.z);
            float roofUp = Up(over);
            float land = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float g)
                ? g : float.NaN;
            var bits = new StringBuilder();
            bits.Append(string.Format("at {0:0.0}, {1:0.0}, {2:0.0}, {3:0.0} m over the pen's floor ({4:0.0}): ",
                p.x, p.y, p.z, p.y - floorY, floorY));
            bits.Append(float.IsNaN(roofUp)
                ? "nothing solid straight over the floor there"
                : string.Format("the roof straight up at {0:0.0} ({1:+0.0;-0.0} m from it)", roofUp, roofUp - p.y));
            bits.Append(float.IsNaN(land)
                ? ", no land on top found"
                : string.Format(", the land on top at {0:0.0}", land)
                    + (!float.IsNaN(roofUp) && land > roofUp ? string.Format(" ({0:0.0} m of rock and earth over the roof)", land - roofUp) : ""));
            // From half a metre below the lower of p and the roof to a metre over the land (or 6 m
            // over p without land); e.g. p.y 10, roof 13, land 20 gives 9.5 to 21.
            string runs = Runs(p, Mathf.Min(p.y, float.IsNaN(roofUp) ? p.y : roofUp) - 0.5f,
                (float.IsNaN(land) ? p.y + 6f : Mathf.Max(land, p.y)) + 1f);
            bits.Append(runs != null ? "; Hearth Below over it: " + runs : "; not dug ground (or no Hearth Below)");
            bits.Append("; the roof 1 m away (N, E, S, W):");
            foreach (Vector3 around in new[] {Vector3.forward, Vector3.right, Vector3.back, Vector3.left})
            {
                float up = Up(over + around);
                bits.Append(float.IsNaN(up) ? " none" : string.Format(" {0:0.0}", up));
            }
            float lifted = HearthLift(p);
            bits.Append(float.IsNaN(lifted)
                ? "; Hearth Below wouldn't lift a creature from there"
                : string.Format("; Hearth Below would lift a creature from there to {0:0.0} ({1:0.0} m up)",
                    lifted, lifted - p.y));
            return bits.ToString();
        }

        // When a creature walks out of a pen's cave, logs the place it went out of (where it was a moment
        // ago if it was seen there, else where it is now) read against the pen. Limited to a few reports
        // per animal and overall.
        internal static void TellEscape(Character c, Pen pen, Vector3 before, float beforeAt, Vector3 now, string why)
        {
            // Any failure is written at debug level and swallowed, so a report never breaks the
            // caller.
            try
            {
                // At most 12 reports in all, and at most 2 for each animal.
                if (c == null || pen == null || s_told >= 12)
                {
                    return;
                }
                int id = c.GetInstanceID();
                s_toldOf.TryGetValue(id, out int told);
                if (told >= 2)
                {
                    return;
                }
                s_toldOf[id] = told + 1;
                s_told++;
                // The earlier spot is used only if it was seen in the last 2 s; a negative
                // beforeAt means it never was.
                bool seen = beforeAt >= 0f && Time.time - beforeAt <= 2f;
                Vector3 spot = seen ? before : now;
                // The floor under the spot from the pen's measured shape where there is one, else
                // the pen's own floor.
                float floor = pen.Shape != null && pen.Shape.FloorAt(spot, out float f) ? f : pen.Floor;
                PenPostsPlugin.Log?.LogInfo($"Where {PenGuard.NameOf(c)} got out of cave pen {PenRegistry.NameOf(pen)} ({why}, now at {now.x:0.0}, {now.y:0.0}, {now.z:0.0}): "
                    + (seen ? $"{Time.time - beforeAt:0.0} s before it was " : "(not seen just before; its spot now) ")
                    + Describe(spot, floor) + ".");
            }
            catch (System.Exception exc)
            {
                PenPostsPlugin.Log?.LogDebug("Telling where an animal got out failed: " + exc.Message);
            }
        }
    }
}
