/*
 * Measures, one sign at a time, the fenced region that counts as a pen, and counts animals inside
 * a shape. Tick picks the pen: a pending Request first, otherwise the nearest pen that is due.
 * Start then builds a Job: a 0.5 m grid centred on the sign, a PenFill whose ground and wall
 * callbacks query physics, and a PenSolver that Continue steps a budget at a time. When the solver
 * finishes, Done turns its plugged gaps, opening and closed region into the pen's Gaps, Shape and
 * ShapeNote. Only one job exists at a time, in s_job, and the door boxes FindDoors gathers feed
 * that job's wall and seed tests.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PenPosts
{
    // Measures the fence's actual shape around a pen sign: a bounded flood fill over a ground grid,
    // walls and doors as blockers, gaps reported by width and direction, and the closed region holding
    // the most tamed animals taken as the pen. The work is spread over frames, one budgeted step per tick.
    internal static class PenShapes
    {
        // Solver steps per tick.
        private const int Budget = 150;
        // How often an unchanged pen near the player is looked at again.
        private const float Refresh = 240f;
        // A changed pen settles this long before it is measured again.
        private const float Settle = 2f;
        // Pens nearer than this to the local player are re-measured on a timer; pens farther off only
        // when they are new, moved or changed.
        private const float NearPlayer = 64f;
        // Closed regions smaller than this (m²) are not taken as the pen.
        private const float MinArea = 2f;
        // Radius of the capsule standing in for an animal's body.
        internal const float Body = 0.2f;
        /// <summary>
        /// These four limits are copied onto every PenSolver in Start.
        /// </summary>
        private const int PlugWidth = 1;
        private const int MaxPlugs = 4;
        private const int MaxTries = 6;
        private const int GapSide = 8;

        /// <summary>
        /// The measurement in progress; while set, Tick only advances it and starts nothing else.
        /// </summary>
        private static Job s_job;
        /// <summary>
        /// Earliest time of the next search for a due pen, which Tick spaces one second apart;
        /// urgent requests do not wait for it.
        /// </summary>
        private static float s_nextScan;
        /// <summary>
        /// Pen set by Request; Tick takes it once and clears it, whether or not it then starts it.
        /// </summary>
        private static Pen s_urgent;
        /// <summary>
        /// Counts info lines logged for far pens; Done stops at six, and Clear does not reset it.
        /// </summary>
        private static int s_farTold;

        internal static bool Enabled
        {
            // A missing setting counts as off, so callers need no null check of their own.
            get { return PenPostsPlugin.SmartArea != null && PenPostsPlugin.SmartArea.Value; }
        }

        /// <summary>
        /// All three stay -1 until Masks first runs; ground rays also hit Default and pieces, walls
        /// are static solids and pieces, and terrain is kept apart for cave tests.
        /// </summary>
        private static int s_groundMask = -1, s_wallMask = -1, s_terrainMask = -1;
        private static void Masks()
        {
            // The three are set together, so one sentinel check covers all of them.
            if (s_groundMask != -1) return;
            s_groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            s_wallMask = LayerMask.GetMask("static_solid", "piece");
            s_terrainMask = LayerMask.GetMask("terrain");
        }

        /// <summary>
        /// World-space door boxes near the pen being measured, rebuilt by FindDoors on every Start
        /// and read by DoorBetween and InsideDoor.
        /// </summary>
        private static readonly List<Blocker> s_doors = new List<Blocker>();
        /// <summary>
        /// Door boxes in prefab space keyed by prefab name, filled lazily by DoorShape and kept
        /// until Clear.
        /// </summary>
        private static readonly Dictionary<string, List<Blocker>> s_doorShapes = new Dictionary<string, List<Blocker>>();
        // Heights above the ground at which door colliders are checked: leg and shoulder.
        private static readonly float[] s_heights = { 0.4f, 1.1f };
        // How far above the cave floor a ground ray starts, and how much farther below it may reach.
        private const float CaveClimb = 1.5f;
        private const float CaveDrop = 4.5f;

        // True when there is terrain above p (a cave); floor is the ground beneath p.
        internal static bool Under(Vector3 p, out float floor)
        {
            Masks();
            // Any terrain hit up to 400 m straight up from just above p marks a cave.
            bool cave = Physics.Raycast(p + Vector3.up * Body, Vector3.up, 400f, s_terrainMask, QueryTriggerInteraction.Ignore);
            // Fallback floor 1.2 m under p, kept when no ray or height lookup succeeds.
            floor = p.y - 1.2f;
            if (cave)
            {
                RaycastHit hit;
                // In a cave the floor is the first terrain hit within 10 m down from 0.1 m above
                // p; a hit on any ground layer is the second choice.
                if (Physics.Raycast(p + Vector3.up * 0.1f, Vector3.down, out hit, 10f, s_terrainMask, QueryTriggerInteraction.Ignore))
                {
                    floor = hit.point.y;
                    return cave;
                }
                if (Physics.Raycast(p + Vector3.up * 0.1f, Vector3.down, out hit, 10f, s_groundMask, QueryTriggerInteraction.Ignore))
                {
                    floor = hit.point.y;
                    return cave;
                }
            }
            else
            {
                float height;
                // Outside caves the zone height lookup gives the floor, with no ray.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out height))
                {
                    floor = height;
                }
            }
            return cave;
        }

        internal static void Changed(Vector3 pos)
        {
            if (!Enabled) return;
            // Horizontal reach around each pen centre; e.g. MaxRadius 20 gives 24 m, so a change
            // 23 m away still counts.
            float reach = PenPostsPlugin.MaxRadius.Value + 4f;
            foreach (Pen pen in PenRegistry.Pens())
            {
                // Forced pens are never re-measured.
                if (pen.Forced) continue;
                float dx = pos.x - pen.Center.x;
                float dz = pos.z - pen.Center.z;
                if (dx * dx + dz * dz <= reach * reach)
                {
                    // Tick re-measures the pen only once no further change has arrived for Settle
                    // seconds.
                    pen.ChangedAt = Time.time;
                }
            }
        }

        internal static void Request(Pen pen)
        {
            if (pen == null || pen.Forced || !Enabled) return;
            // A pen checked in the last five seconds is ignored; a newer request replaces one
            // still waiting.
            if (Time.time - pen.ShapeCheckedAt > 5f)
            {
                s_urgent = pen;
            }
        }

        internal static bool Unmeasured(Pen pen)
        {
            // True for an unforced pen with neither a shape nor a finished measurement, while a
            // network instance exists and is not dedicated.
            return pen != null && Enabled && !pen.Forced && pen.Shape == null && !pen.Measured
                && ZNet.instance != null && !ZNet.instance.IsDedicated();
        }

        internal static float PlayerDistance(Pen pen)
        {
            Player player = Player.m_localPlayer;
            if (player == null || pen == null || pen.Sign == null) return -1f;
            // Straight 3D distance; -1 when player, pen or sign is missing, which Tick takes as
            // "do not start" for urgent pens.
            return Vector3.Distance(pen.Sign.transform.position, player.transform.position);
        }

        private static bool InPlayersArea(Vector3 signPos)
        {
            ZoneSystem zones = ZoneSystem.instance;
            ZNet net = ZNet.instance;
            if (zones == null || net == null) return false;
            // Half side of a square around the sign, at least 6 m; e.g. MaxRadius 20 gives 21.
            float reach = Mathf.Max(5f, PenPostsPlugin.MaxRadius.Value) + 1f;
            Vector3 reference = net.GetReferencePosition();
            // Clamping the reference position into the square gives the square's point nearest to
            // it; e.g. reference at sign + (50, 0, 10) with reach 21 gives sign + (21, 0, 10).
            Vector3 nearest = new Vector3(
                Mathf.Clamp(reference.x, signPos.x - reach, signPos.x + reach),
                signPos.y,
                Mathf.Clamp(reference.z, signPos.z - reach, signPos.z + reach));
            if (!ZNetScene.InActiveArea(nearest, reference)) return false;
            if (!zones.IsZoneLoaded(signPos)) return false;
            // Bit 0 of corner picks the x side and bit 1 the z side, so 0..3 visit all four
            // corners; every one must be in a loaded zone.
            for (int corner = 0; corner < 4; corner++)
            {
                Vector3 point = new Vector3(
                    signPos.x + ((corner & 1) == 0 ? -reach : reach),
                    signPos.y,
                    signPos.z + ((corner & 2) == 0 ? -reach : reach));
                if (!zones.IsZoneLoaded(point)) return false;
            }
            return true;
        }

        internal static void Tick()
        {
            // Turning the feature off drops the running job; its pen keeps what it had.
            if (!Enabled)
            {
                s_job = null;
                return;
            }
            // A running job blocks both urgent and scheduled starts until it ends or fails.
            if (s_job != null)
            {
                Continue();
                return;
            }
            if (s_urgent != null && s_urgent.Sign != null)
            {
                Pen urgent = s_urgent;
                s_urgent = null;
                float distance = PlayerDistance(urgent);
                // The urgent pen starts only if still unchecked for five seconds, with a player
                // present, and either within NearPlayer or with its area loaded.
                if (Time.time - urgent.ShapeCheckedAt > 5f && distance >= 0f
                    && (distance <= NearPlayer || InPlayersArea(urgent.Sign.transform.position)))
                {
                    Start(urgent);
                    return;
                }
            }
            // The search below runs at most once a second.
            if (Time.time < s_nextScan) return;
            s_nextScan = Time.time + 1f;
            Player player = Player.m_localPlayer;
            if (player == null) return;

            Pen best = null;
            float bestDistance = float.MaxValue;
            foreach (Pen pen in PenRegistry.Pens())
            {
                Sign sign = pen.Sign;
                if (sign == null || pen.Forced) continue;
                float distance = Vector3.Distance(sign.transform.position, player.transform.position);
                bool near = distance <= NearPlayer;
                // Moved means the sign is more than 0.5 m (0.25 squared) from where the shape was
                // taken.
                bool moved = pen.Shape != null && (pen.Shape.SignPos - sign.transform.position).sqrMagnitude > 0.25f;
                bool settled = pen.ChangedAt > pen.ShapeCheckedAt && Time.time - pen.ChangedAt > Settle;
                // Near pens are due after Refresh seconds, or at once when there is no shape and
                // ShapeCheckedAt is still negative; far pens only while ShapeCheckedAt is
                // negative.
                bool due = near
                    ? Time.time - pen.ShapeCheckedAt > (pen.Shape == null && pen.ShapeCheckedAt < 0f ? 0f : Refresh)
                    : pen.ShapeCheckedAt < 0f;
                if (!(moved || settled || due)) continue;
                // Only a pen nearer than the best so far is tested, so the nearest due pen that is
                // near or loaded wins, and InPlayersArea is never called for pens that could not
                // win.
                if (distance >= bestDistance) continue;
                if (near || InPlayersArea(sign.transform.position))
                {
                    best = pen;
                    bestDistance = distance;
                }
            }
            if (best != null)
            {
                Start(best);
            }
        }

        private static Func<int, int, Vector3> WorldOf(Vector3 signPos, int half)
        {
            float cell = 0.5f;
            // Cell (half, half) is the sign, each cell step is 0.5 m and y stays at sign height;
            // e.g. half 21 and cell (25, 19) give sign + (2, 0, -1).
            return (x, z) => new Vector3(signPos.x + (x - half) * cell, signPos.y, signPos.z + (z - half) * cell);
        }

        private static void Start(Pen pen)
        {
            Masks();
            // Stamped at once so requests and due checks see the pen as just checked while it is
            // measured; Done stamps it again.
            pen.ShapeCheckedAt = Time.time;
            Vector3 signPos = pen.Sign.transform.position;
            float cell = 0.5f;
            float radius = Mathf.Max(5f, PenPostsPlugin.MaxRadius.Value);
            // Half width in cells, one past the radius; e.g. MaxRadius 20 gives 40 + 1 = 41.
            int half = Mathf.CeilToInt(radius / cell) + 1;
            // Cell limit from MaxArea at 0.25 m² per cell, at least 16; e.g. 400 m² gives 1600
            // cells.
            int maxCells = Mathf.Max(16, Mathf.RoundToInt(PenPostsPlugin.MaxArea.Value / (cell * cell)));
            // Doors within 4 m past the radius are collected before any callback runs, since
            // WallBetween and InsideDoor read s_doors.
            FindDoors(signPos, radius + 4f);

            Job job = new Job
            {
                Pen = pen,
                SignPos = signPos,
                TopY = signPos.y + 1f,
                StartedAt = Time.time,
                Distance = PlayerDistance(pen)
            };
            // This one cave test decides, for the whole job, how ground is sampled and whether
            // terrain counts as wall.
            job.Cave = Under(signPos, out job.Floor);
            pen.Cave = job.Cave;

            // The ground callback captures fill before it is assigned, hence the null check; in a
            // cave each ray is anchored on fill.NearGround when that is a number, otherwise on the
            // sign's floor, and inside a cave terrain also blocks the wall sweep.
            Func<int, int, Vector3> world = WorldOf(signPos, half);
            PenFill fill = null;
            fill = new PenFill(half, radius / cell, maxCells, 0.6f,
                (x, z) =>
                {
                    if (!job.Cave) return GroundAt(world(x, z), job.TopY);
                    return CaveGround(world(x, z), fill != null && !float.IsNaN(fill.NearGround) ? fill.NearGround : job.Floor);
                },
                (ax, az, ga, bx, bz, gb) => WallBetween(world(ax, az), ga, world(bx, bz), gb,
                    job.Cave ? s_wallMask | s_terrainMask : s_wallMask));
            // ChooseClosed is the rule the solver gets for picking the pen among the fill's
            // regions.
            job.Solver = new PenSolver(fill, f => ChooseClosed(f, signPos))
            {
                PlugWidth = PlugWidth,
                MaxPlugs = MaxPlugs,
                MaxTries = MaxTries,
                GapSide = GapSide
            };

            // Seeds lie in front of and behind the sign along its horizontal facing; a sign facing
            // straight up or down falls back to world forward.
            Vector3 forward = pen.Sign.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();
            foreach (float offset in new[] { -1f, 1f, -1.6f, 1.6f })
            {
                Vector3 point = signPos + forward * offset;
                // Each offset snaps to the nearest cell; e.g. offset 1 facing east gives x = half
                // + 2, and 1.6 gives half + 3.
                int x = half + Mathf.RoundToInt((point.x - signPos.x) / cell);
                int z = half + Mathf.RoundToInt((point.z - signPos.z) / cell);
                if (!fill.InGrid(x, z)) continue;
                float ground = fill.Ground(x, z);
                if (float.IsNaN(ground)) continue;
                Vector3 at = world(x, z);
                // A seed is dropped if off grid, without ground, overlapping a wall with the same
                // capsule WallBetween sweeps, or inside a door box.
                bool blocked = Physics.CheckCapsule(
                    new Vector3(at.x, ground + 0.35f + Body, at.z),
                    new Vector3(at.x, ground + 1.2f, at.z),
                    Body, s_wallMask, QueryTriggerInteraction.Ignore);
                if (!blocked && !InsideDoor(new Vector3(at.x, ground + 0.8f, at.z)))
                {
                    fill.AddStart(x, z);
                }
            }
            // The first budgeted step runs at once, in the same frame as the setup.
            s_job = job;
            Continue();
        }

        private static void Continue()
        {
            Job job = s_job;
            try
            {
                // A sign destroyed mid-job ends the job without touching the pen.
                if (job.Pen.Sign == null)
                {
                    s_job = null;
                    return;
                }
                // Until Step returns true the job stays in s_job for the next tick; true ends it
                // and hands it to Done.
                if (!job.Solver.Step(Budget)) return;
                s_job = null;
                Done(job);
            }
            catch (Exception e)
            {
                // Any exception ends the job and marks the pen measured with a note, so Unmeasured
                // stops reporting it; an earlier shape is left in place.
                s_job = null;
                job.Pen.ShapeNote = "the fence couldn't be measured";
                job.Pen.Measured = true;
                PenPostsPlugin.Log?.LogDebug("Measuring a pen failed: " + e.Message);
            }
        }

        private static void Done(Job job)
        {
            Pen pen = job.Pen;
            PenSolver solver = job.Solver;
            PenFill fill = solver.Fill;
            pen.ShapeCheckedAt = Time.time;
            pen.Measured = true;

            // Plugged gaps come first, then the opening, if there is one.
            List<GapMark> gaps = new List<GapMark>();
            foreach (PenFill.Gap gap in solver.Plugged)
            {
                gaps.Add(Mark(job, gap));
            }
            if (solver.Opening != null)
            {
                gaps.Add(Mark(job, solver.Opening));
            }
            pen.Gaps = gaps;

            // A closed region gives the shape and an empty note; otherwise the note names the
            // first unplugged gap, else the size limit, else missing ground, in that order.
            if (solver.Closed != null)
            {
                pen.Shape = PenShape.From(fill, solver.Closed, job.SignPos, WorldOf(job.SignPos, fill.Half));
                pen.ShapeNote = "";
            }
            else
            {
                pen.Shape = null;
                GapMark open = gaps.Find(g => !g.Plugged);
                if (open != null)
                {
                    pen.ShapeNote = string.Format("open fence: {0:0.0} m gap {1}, marked orange{2}",
                        open.Width, open.Where, solver.MaybeMore ? ", maybe more" : "");
                }
                else if (solver.TooBig)
                {
                    pen.ShapeNote = "the fence encloses more than the max area";
                }
                else if (fill.Regions.Count == 0)
                {
                    pen.ShapeNote = "no ground to measure";
                }
                else
                {
                    pen.ShapeNote = "no closed fence found";
                }
            }

            // Distance is the player's distance at Start, so only measurements begun more than
            // NearPlayer away are logged, six at most.
            if (job.Distance > NearPlayer && s_farTold < 6)
            {
                s_farTold++;
                PenPostsPlugin.Log?.LogInfo(
                    string.Format("Pen {0} measured {1:0} m from you (beyond {2:0} m, its animals are still run by your game): ",
                        PenRegistry.NameOf(pen), job.Distance, NearPlayer)
                    + (pen.Shape != null ? string.Format("fenced area {0:0} m²", pen.Shape.Area) : pen.ShapeNote)
                    + string.Format(", took {0:0.0} s.", Time.time - job.StartedAt));
            }
        }

        private static GapMark Mark(Job job, PenFill.Gap gap)
        {
            PenFill fill = job.Solver.Fill;
            float cell = 0.5f;
            int half = fill.Half;
            // Position uses gap.X and gap.Z unrounded, by the same mapping as WorldOf; height
            // comes from the nearest cell, clamped into the grid, and stays at sign height when
            // that cell has no ground.
            Vector3 pos = new Vector3(job.SignPos.x + (gap.X - half) * cell, job.SignPos.y, job.SignPos.z + (gap.Z - half) * cell);
            int x = Mathf.Clamp(Mathf.RoundToInt(gap.X), 0, fill.Size - 1);
            int z = Mathf.Clamp(Mathf.RoundToInt(gap.Z), 0, fill.Size - 1);
            float ground = fill.Ground(x, z);
            if (!float.IsNaN(ground))
            {
                pos.y = ground;
            }
            return new GapMark
            {
                Pos = pos,
                Width = GapMeters(gap.Width),
                Plugged = gap.Plugged,
                Where = Where(job.SignPos, pos)
            };
        }

        internal static float GapMeters(int cells)
        {
            // 0.5 m per cell, plus 0.4, less 0.25; e.g. 4 cells give 2.15 m.
            return cells * 0.5f + 0.4f - 0.25f;
        }

        internal static string Where(Vector3 sign, Vector3 p)
        {
            float dx = p.x - sign.x;
            float dz = p.z - sign.z;
            float distance = Mathf.Sqrt(dx * dx + dz * dz);
            if (distance < 1.5f) return "next to the sign";
            string[] directions = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            // Atan2(dx, dz) is the bearing from +z toward +x, so +z reads as north and +x as east;
            // the double modulo folds negative steps into 0..7. E.g. dx -3, dz 3 gives -45°, step
            // -1, index 7: "4 m north-west of the sign".
            int index = (Mathf.RoundToInt(Mathf.Atan2(dx, dz) * Mathf.Rad2Deg / 45f) % 8 + 8) % 8;
            return string.Format("{0:0} m {1} of the sign", distance, directions[index]);
        }

        private static PenFill.Region ChooseClosed(PenFill fill, Vector3 signPos)
        {
            float cell = 0.5f;
            Func<int, int, Vector3> world = WorldOf(signPos, fill.Half);
            PenFill.Region best = null;
            int bestAnimals = -1;
            foreach (PenFill.Region region in fill.Regions)
            {
                // Open regions and those under MinArea, that is fewer than 8 cells of 0.25 m², are
                // skipped; null comes back when none is left.
                if (region.Open || region.Cells.Count * cell * cell < MinArea) continue;
                int animals = AnimalsIn(fill, region, world);
                // Most tamed animals wins, and a tie goes to the smaller region, so with no
                // animals anywhere the smallest closed region is chosen; equal size keeps the
                // earlier one.
                if (best == null || animals > bestAnimals || animals == bestAnimals && region.Cells.Count < best.Cells.Count)
                {
                    best = region;
                    bestAnimals = animals;
                }
            }
            return best;
        }

        private static int AnimalsIn(PenFill fill, PenFill.Region region, Func<int, int, Vector3> world)
        {
            HashSet<int> cells = new HashSet<int>(region.Cells);
            int count = 0;
            float cell = 0.5f;
            // Origin is cell (0, 0) in world space, so rounding the offset over 0.5 m inverts
            // WorldOf.
            Vector3 origin = world(0, 0);
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsPlayer() || !character.IsTamed()) continue;
                Vector3 pos = character.transform.position;
                // Every character is scanned once per region; players and untamed ones are left
                // out.
                int x = Mathf.RoundToInt((pos.x - origin.x) / cell);
                int z = Mathf.RoundToInt((pos.z - origin.z) / cell);
                if (fill.InGrid(x, z) && cells.Contains(fill.Index(x, z)))
                {
                    count++;
                }
            }
            return count;
        }

        private static float GroundAt(Vector3 p, float topY)
        {
            float ground = p.y - 5f;
            float height;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out height))
            {
                ground = height;
            }
            // The ray starts at sign height + 1 m, or 1.5 m above the zone height if higher, and
            // ends 1 m below that height; e.g. ground 30 and sign 31 give a 3 m ray from 32 down
            // to 29.
            float top = Mathf.Max(topY, ground + CaveClimb);
            RaycastHit hit;
            // The first ground-layer hit wins, so a piece or roof below the start counts as
            // ground; NaN means nothing was hit.
            if (Physics.Raycast(new Vector3(p.x, top, p.z), Vector3.down, out hit, top - ground + 1f, s_groundMask, QueryTriggerInteraction.Ignore))
            {
                return hit.point.y;
            }
            return float.NaN;
        }

        private static float CaveGround(Vector3 p, float near)
        {
            RaycastHit hit;
            // Searches from 1.5 m above the anchor height to 4.5 m below it, 6 m in all; NaN when
            // nothing on the ground layers lies in that span.
            if (Physics.Raycast(new Vector3(p.x, near + CaveClimb, p.z), Vector3.down, out hit, CaveClimb + CaveDrop, s_groundMask, QueryTriggerInteraction.Ignore))
            {
                return hit.point.y;
            }
            return float.NaN;
        }

        private static bool WallBetween(Vector3 a, float ga, Vector3 b, float gb, int mask)
        {
            // The higher of the two grounds is used, so the sweep spans ground + 0.35 m to ground
            // + 1.4 m: lower obstacles are stepped over and higher ones ignored.
            float ground = Mathf.Max(ga, gb);
            Vector3 dir = b - a;
            dir.y = 0f;
            float length = dir.magnitude;
            // Two points under 0.1 mm apart never have a wall between them.
            if (length < 0.0001f) return false;
            dir /= length;
            Vector3 bottom = new Vector3(a.x, ground + 0.35f + Body, a.z);
            Vector3 top = new Vector3(a.x, ground + 1.2f, a.z);
            if (Physics.CapsuleCast(bottom, top, Body, dir, length, mask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            // If the sweep hits nothing, door boxes are tested along the same line.
            return DoorBetween(a, b, ground);
        }

        private static void FindDoors(Vector3 center, float range)
        {
            s_doors.Clear();
            try
            {
                // Each door within range (3D distance) adds one world box per collider of its
                // prefab shape.
                foreach (Door door in UnityEngine.Object.FindObjectsByType<Door>(FindObjectsSortMode.None))
                {
                    if (door == null) continue;
                    Transform t = door.transform;
                    if ((t.position - center).sqrMagnitude > range * range) continue;
                    foreach (Blocker part in DoorShape(door))
                    {
                        // toWorld maps box space, centred on the collider centre, to world; its
                        // inverse is kept so points are tested against a box at the origin. Reach,
                        // the summed scaled half extents, bounds the box's extent from its centre,
                        // plus 1 m.
                        Matrix4x4 toWorld = t.localToWorldMatrix * part.Local;
                        Vector3 mid = toWorld.MultiplyPoint3x4(Vector3.zero);
                        float reach = toWorld.MultiplyVector(new Vector3(part.Half.x, 0f, 0f)).magnitude
                            + toWorld.MultiplyVector(new Vector3(0f, part.Half.y, 0f)).magnitude
                            + toWorld.MultiplyVector(new Vector3(0f, 0f, part.Half.z)).magnitude;
                        s_doors.Add(new Blocker
                        {
                            Local = toWorld.inverse,
                            Half = part.Half,
                            Center = mid,
                            Reach = reach + 1f
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // A failure keeps whatever doors were added before it.
                PenPostsPlugin.Log?.LogDebug("Looking for doors failed: " + e.Message);
            }
        }

        private static List<Blocker> DoorShape(Door door)
        {
            // Instances are keyed by their name without "(Clone)", which is then looked up as a
            // prefab.
            string name = door.gameObject.name;
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0)
            {
                name = name.Substring(0, clone);
            }
            name = name.Trim();
            List<Blocker> cached;
            if (s_doorShapes.TryGetValue(name, out cached)) return cached;

            List<Blocker> parts = new List<Blocker>();
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab != null)
            {
                // Colliders come from the prefab, inactive ones included, so the boxes follow the
                // prefab and not the door's current state in the world.
                Matrix4x4 toPrefab = prefab.transform.worldToLocalMatrix;
                foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                {
                    // Meshes use their mesh bounds, capsules a box of their diameter stretched to
                    // their height along their axis, spheres a cube of their diameter; other
                    // colliders add nothing.
                    if (collider == null || collider.isTrigger) continue;
                    Vector3 center, size;
                    BoxCollider box = collider as BoxCollider;
                    MeshCollider mesh = collider as MeshCollider;
                    CapsuleCollider capsule = collider as CapsuleCollider;
                    SphereCollider sphere = collider as SphereCollider;
                    if (box != null)
                    {
                        center = box.center;
                        size = box.size;
                    }
                    else if (mesh != null && mesh.sharedMesh != null)
                    {
                        center = mesh.sharedMesh.bounds.center;
                        size = mesh.sharedMesh.bounds.size;
                    }
                    else if (capsule != null)
                    {
                        center = capsule.center;
                        // E.g. radius 0.3, height 2, direction 1 give size (0.6, 2, 0.6).
                        float diameter = capsule.radius * 2f;
                        size = new Vector3(diameter, diameter, diameter);
                        size[capsule.direction] = Mathf.Max(diameter, capsule.height);
                    }
                    else if (sphere != null)
                    {
                        center = sphere.center;
                        size = Vector3.one * sphere.radius * 2f;
                    }
                    else
                    {
                        continue;
                    }
                    // Collider-local to world to prefab space, shifted to the collider centre;
                    // FindDoors then applies each instance's own transform.
                    Matrix4x4 local = toPrefab * collider.transform.localToWorldMatrix * Matrix4x4.Translate(center);
                    parts.Add(new Blocker { Local = local, Half = size * 0.5f });
                }
            }
            // An unknown name caches an empty list too, so later lookups give no boxes without
            // searching again.
            s_doorShapes[name] = parts;
            return parts;
        }

        private static bool DoorBetween(Vector3 a, Vector3 b, float y)
        {
            if (s_doors.Count == 0) return false;
            for (int i = 0; i < s_doors.Count; i++)
            {
                Blocker door = s_doors[i];
                float dx = door.Center.x - a.x;
                float dz = door.Center.z - a.z;
                // Doors whose centre lies farther than Reach from a, measured horizontally, are
                // skipped before the box test.
                if (dx * dx + dz * dz > door.Reach * door.Reach) continue;
                // The box is enlarged by Body on each axis in box space, and the segment is tested
                // at leg and shoulder height above y.
                Vector3 half = door.Half + Vector3.one * Body;
                foreach (float height in s_heights)
                {
                    Vector3 from = door.Local.MultiplyPoint3x4(new Vector3(a.x, y + height, a.z));
                    Vector3 to = door.Local.MultiplyPoint3x4(new Vector3(b.x, y + height, b.z));
                    if (SegmentHitsBox(from, to, half)) return true;
                }
            }
            return false;
        }

        private static bool InsideDoor(Vector3 p)
        {
            foreach (Blocker door in s_doors)
            {
                Vector3 local = door.Local.MultiplyPoint3x4(p);
                // Point test against boxes that are not enlarged, for every door, whatever its
                // distance.
                if (Mathf.Abs(local.x) <= door.Half.x && Mathf.Abs(local.y) <= door.Half.y && Mathf.Abs(local.z) <= door.Half.z)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Slab test: each axis narrows the segment's parameter range [0, 1] to where it is within
        /// ±extent, and an empty range means no hit; touching counts. E.g. half (1,1,1), p
        /// (-2,0,0), q (2,0,0): x gives 0.25..0.75, y and z stay inside, so it is a hit.
        /// </summary>
        internal static bool SegmentHitsBox(Vector3 p, Vector3 q, Vector3 half)
        {
            float enter = 0f;
            float exit = 1f;
            for (int axis = 0; axis < 3; axis++)
            {
                float start = p[axis];
                float delta = q[axis] - p[axis];
                float extent = half[axis];
                // A segment that does not move along this axis misses only when it starts outside
                // the slab.
                if (Mathf.Abs(delta) < 1e-06f)
                {
                    if (start < -extent || start > extent) return false;
                }
                else
                {
                    float t0 = (-extent - start) / delta;
                    float t1 = (extent - start) / delta;
                    if (t0 > t1)
                    {
                        float swap = t0;
                        t0 = t1;
                        t1 = swap;
                    }
                    if (t0 > enter) enter = t0;
                    if (t1 < exit) exit = t1;
                    if (enter > exit) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// shape must not be null, since its Contains becomes the test.
        /// </summary>
        internal static int Count(GameObject prefab, PenShape shape)
        {
            return Count(prefab, shape.Contains);
        }

        internal static int Count(GameObject prefab, Func<Vector3, bool> inside)
        {
            // Instances are matched by prefab name plus "(Clone)", so renamed ones are not
            // counted.
            string cloneName = prefab.name + "(Clone)";
            int count = 0;
            foreach (BaseAI ai in BaseAI.BaseAIInstances)
            {
                if (ai == null || ai.gameObject.name != cloneName) continue;
                if (inside(ai.transform.position))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Drops the job, the pending request and both door lists; s_nextScan and s_farTold keep
        /// their values.
        /// </summary>
        internal static void Clear()
        {
            s_job = null;
            s_urgent = null;
            s_doors.Clear();
            s_doorShapes.Clear();
        }

        /// <summary>
        /// State of one measurement from Start to Done.
        /// </summary>
        private sealed class Job
        {
            public Pen Pen;
            public Vector3 SignPos;
            public PenSolver Solver;
            /// <summary>
            /// Top of the open-air ground rays, 1 m above the sign.
            /// </summary>
            public float TopY;
            public bool Cave;
            /// <summary>
            /// Ground under the sign from Under; the cave rays' anchor while the fill has no
            /// NearGround.
            /// </summary>
            public float Floor;
            /// <summary>
            /// Read only for the duration in the far-pen log.
            /// </summary>
            public float StartedAt;
            /// <summary>
            /// Player distance at Start, -1 without a player; read only for the far-pen log.
            /// </summary>
            public float Distance;
        }

        /// <summary>
        /// A door box: cached shapes keep prefab-to-box placement in Local, while entries in
        /// s_doors keep world-to-box; Center and Reach are set only for the latter.
        /// </summary>
        private sealed class Blocker
        {
            public Matrix4x4 Local;
            public Vector3 Half;
            public Vector3 Center;
            public float Reach;
        }
    }
}
