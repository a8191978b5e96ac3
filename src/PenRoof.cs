using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace PenPosts
{
    /// <summary>
    ///  what the ground above a pen holds: the ceiling over each measured place of its floor
    ///  and the land on top, plus the ring of ground round it for a dug-in pen.
    ///  Mode 0: nothing about roofs is known. Mode 1: a cave (rock over its sign).
    ///  Mode 2: a basement, dug into the ground round it.
    /// </summary>
    internal sealed class PenRoof
    {
        public PenShape Shape;
        public int Mode;     // 0 = Underground off, 1 = Cave, 2 = Basement
        public bool CaveSign;
        public bool RingHigh7;      // Basement: the ground is high enough in enough of 8 places in a ring just out from the pen
        public bool DugIn;          // Basement: and the ground at the floor is about at the floor's own height at enough places
        public bool Underground;
        // what the ground over the pen is: the ceiling and the land on top (NaN: not read)
        public float[] Ceiling, Land;
        // the measurement (see PenRoofs)
        public bool Ready;
        public int X0, Z0, Width, Height;   // bounding box of the floor, and the width of the map (in step-cell units)
        public int RingHigh;  // of the 8, how many read high enough over the floor
        public int Spots, Roofed, Open;
        public int CeilSpots, LandSpots, AtFloor, Galleries;
        public float CeilLow = float.MaxValue, CeilHigh = -float.MaxValue;
        public float LandLow = float.MaxValue, LandHigh = -float.MaxValue;
        public float FloorMid = float.NaN, LandAround = float.NaN;
        public float BuiltFrom = float.PositiveInfinity;   // Basement: built ceilings count from this height up
        public int Step = 1;          // cells of the shape's grid per reading
        public int[] Todo;            // the shape's cells still to read
        public int Next;
        public float Took;
        public int Slices;            // frames it took to finish
    }

    internal static class PenRoofs
    {
        const float RoofReach = 30f;     // how far up over a place of the floor a roof is looked for
        const float RoofMargin = 0.1f;
        const float LandMargin = 0.5f;   // same, for a place read on the land on top
        const float MinRoom = 2.0f;      // a roof counts only if there's a body-deep gap between it and the floor
        const float DugDepth = 2.0f;     // a pen counts as dug into the ground only if the ground round it is this much higher than its floor
        const float EdgePast = 2.0f;     // the ring of ground round a pen is read this far past its floor's own edge
        const float AtFloorBy = 1.0f;    // Basement: the ground at the pen's floor is at the floor's height when it's about that high
        const float BuiltBelow = 0.3f;   // built ceilings count from the ground round the pen, nudged that far under it
        const float BuiltFeet = 0.5f;
        const int SpotsMost = 300;       // never more floor places than this, whatever the pen's size
        const float SliceMs = 2.0f;      // the biggest slice of a frame one pen gets to measure in
        const float LookFrom = 0.3f;     // up that much over a place's floor before looking for a roof
        const float PassAge = 2.0f;      // a step unseen longer than this is a fresh way out
        const float LiftRise = 1.5f;     // an animal that rose by at least this since last seen took a way out

        static int s_rockMask, s_builtMask, s_solidMask;

        /// <summary>
        /// Before the settings are bound, both switches read as off.
        /// </summary>
        internal static bool CaveOn => PenPostsPlugin.CaveRoof != null && PenPostsPlugin.CaveRoof.Value;
        internal static bool BasementsOn => PenPostsPlugin.BasementRoof != null && PenPostsPlugin.BasementRoof.Value;

        static void Masks()
        {
            if (s_rockMask != 0) return;
            // what's rock: the ground and the game's own stone — built pieces not
            s_rockMask = LayerMask.GetMask("terrain", "static_solid");
            s_builtMask = LayerMask.GetMask("piece");
            s_solidMask = s_rockMask | s_builtMask;
        }

        static int ModeOf(Pen pen)
        {
            // A pen without rock over its sign can only be a basement.
            if (!pen.Cave) return BasementsOn ? 2 : 0;
            return CaveOn ? 1 : 0;
        }

        /// <summary>the pen's roof state, measured the first time it's asked for after the pen (or its mode) changes — measured over a few frames when the pen is big</summary>
        internal static PenRoof Of(Pen pen)
        {
            // A forced pen gets no roof at all, so Holds is false for it.
            if (pen == null || pen.Forced || !PenShapes.Enabled) return null;
            var s = pen.Shape;
            if (s == null || s.Floor == null || s.In == null) return null;
            int mode = ModeOf(pen);
            var r = pen.Roof;
            // A stored measurement is reused only while both the mode and the cave sign match.
            // Switching either setting, or the sign gaining or losing rock over it, starts a fresh
            // measurement.
            if (r != null && r.Mode == mode && r.CaveSign == pen.Cave)
            {
                // A shape rebuilt as a new object over the same floor is adopted in place. Without
                // this, every rebuild of an unchanged pen would throw away a finished or half-done
                // measurement and start again.
                if (!ReferenceEquals(r.Shape, s) && r.Shape != null && RoofRules.SameArea(r.Shape.Size, r.Shape.OriginX, r.Shape.OriginZ, r.Shape.In, r.Shape.Floor,
                    s.Size, s.OriginX, s.OriginZ, s.In, s.Floor)) r.Shape = s;    // same floor, re-measured
                if (ReferenceEquals(r.Shape, s))
                {
                    if (!r.Ready) Work(pen, r);
                    return r;
                }
            }
            // A throw while starting leaves a roof that is Ready but not Underground. The pen then
            // counts as unroofed until its shape or mode changes, because a Ready roof is never
            // measured again.
            try { r = Start(pen, s, mode); }
            catch (Exception e) { r = new PenRoof { Shape = s, Mode = mode, CaveSign = pen.Cave, Ready = true }; PenPostsPlugin.Log?.LogDebug($"Measuring a pen's roof failed: {e.Message}"); }
            pen.Roof = r;
            if (r.Ready) TellMeasured(pen, r); else Work(pen, r);
            return r;
        }

        /// <summary>whether the roof holds — measured, and found underground</summary>
        static bool Holds(PenRoof r)
        {
            return r != null && r.Ready && r.Underground;
        }

        /// <summary>starts measuring a pen's roof: picks the floor cells to read (one per block of cells on big pens) and, for a basement, reads the ring of ground round it</summary>
        static PenRoof Start(Pen pen, PenShape s, int mode)
        {
            Masks();
            var sw = Stopwatch.StartNew();
            var r = new PenRoof { Shape = s, Mode = mode, CaveSign = pen.Cave };
            if (mode == 0) { r.Ready = true; return r; }   // off: nothing to find

            int n = s.Size;
            int step = RoofRules.Step(s.Count, SpotsMost);
            int minX = n, minZ = n, maxX = -1, maxZ = -1;
            for (int i = 0; i < s.In.Length; i++)
            {
                if (!s.In[i] || float.IsNaN(s.Floor[i])) continue;
                int x = i % n, z = i / n;
                if (x < minX) minX = x; if (x > maxX) maxX = x;
                if (z < minZ) minZ = z; if (z > maxZ) maxZ = z;
            }
            // maxX stays -1 only when no cell in the pen has a floor height.
            if (maxX < 0) { r.Ready = true; return r; }   // nothing to map
            // One slot per block of step×step cells. For example, minX 3, maxX 20 and step 4 give
            // (17 / 4) + 1 = 5 columns.
            int width = (maxX - minX) / step + 1, height = (maxZ - minZ) / step + 1;
            var cell = new int[width * height];
            var fromMiddle = new float[width * height];
            for (int i = 0; i < cell.Length; i++) { cell[i] = -1; fromMiddle[i] = float.MaxValue; }
            // For step 4, half is 1.5: the block's cells 0–3 have their middle at 1.5.
            float half = (step - 1) * 0.5f;            // from a reading's corner to the middle of the block of cells it stands for
            var todo = new List<int>();
            var floorSpread = new List<float>();
            for (int i = 0; i < s.In.Length; i++)      // each block is read at its floor cell nearest the block's middle; with step 1, every cell reads itself
            {
                if (!s.In[i] || float.IsNaN(s.Floor[i])) continue;
                int gx = i % n - minX, gz = i / n - minZ, cx = gx / step, cz = gz / step, bin = cz * width + cx;
                // This is the cell-count (Manhattan) distance to the block's middle. The strict <
                // keeps the first cell found in row order on a tie, so the same floor always picks
                // the same cells.
                float d = Mathf.Abs(gx - (cx * step + half)) + Mathf.Abs(gz - (cz * step + half));
                if (d < fromMiddle[bin]) { fromMiddle[bin] = d; cell[bin] = i; }
            }
            foreach (int i in cell)
            {
                if (i < 0) continue;                   // no floor in this block
                todo.Add(i);
                floorSpread.Add(s.Floor[i]);
            }
            r.FloorMid = RoofRules.Middle(floorSpread.ToArray());
            if (float.IsNaN(r.FloorMid)) { r.Ready = true; return r; }   // no floor level at all

            if (mode == 2)
            {
                // basement: the ground at eight places in a ring a little past the floor's edge
                float cellSize = 0.5f;
                // The centroid is put in cell units, 0.5 m per cell, measured from the shape's
                // origin.
                float midX = (s.Centroid.x - s.OriginX) / cellSize, midZ = (s.Centroid.z - s.OriginZ) / cellSize;
                var around = new float[8];
                for (int k = 0; k < 8; k++)
                {
                    float angle = k * (Mathf.PI / 4f);
                    float dx = Mathf.Cos(angle), dz = Mathf.Sin(angle);
                    float edge = RoofRules.EdgeAlong(s.In, n, midX, midZ, dx, dz, n);
                    around[k] = float.NaN;
                    if (edge < 0f || ZoneSystem.instance == null) continue;   // nothing there, or no ground to ask
                    // along is in cells. EdgePast of 2 m is 4 cells, so each probe sits edge + 4.5
                    // cells out from the middle.
                    float along = edge + 0.5f + EdgePast / cellSize;            // half a cell past the floor's edge, plus EdgePast
                    // The probe starts at the floor's middle height; only its x and z choose where
                    // the ground is read.
                    var probe = new Vector3(s.OriginX + (midX + dx * along) * cellSize, r.FloorMid, s.OriginZ + (midZ + dz * along) * cellSize);
                    if (ZoneSystem.instance.GetGroundHeight(probe, out float g)) around[k] = g;
                }
                // RingHigh counts how many of the 8 ring readings are at least DugDepth over
                // FloorMid. Readings left NaN don't reach that height.
                r.RingHigh = RoofRules.CountAbove(around, r.FloorMid, DugDepth, out _);
                r.LandAround = RoofRules.Middle(around);
                r.RingHigh7 = RoofRules.DugIn(r.RingHigh, around.Length);
                // When the ring isn't high enough, the roof is finished here with no readings and
                // Underground false. Work is then never called for it.
                if (!r.RingHigh7) { r.Ready = true; r.Took = (float)sw.Elapsed.TotalMilliseconds; return r; }   // not even a basement
                // Example: ground round the pen at 40.0 gives BuiltFrom 39.7.
                r.BuiltFrom = r.LandAround - BuiltBelow;
            }

            r.Step = step;
            r.X0 = minX; r.Z0 = minZ;
            r.Width = width; r.Height = height;
            r.Ceiling = new float[width * height];
            r.Land = new float[width * height];
            for (int i = 0; i < r.Ceiling.Length; i++) r.Ceiling[i] = r.Land[i] = float.NaN;
            r.Todo = todo.ToArray();
            r.Took = (float)sw.Elapsed.TotalMilliseconds;
            return r;
        }

        /// <summary>works through a pen's cells within this frame's budget — one pen per frame</summary>
        static void Work(Pen pen, PenRoof r)
        {
            // s_sliceFrame is shared by all pens, so only one pen gets work per frame. A second
            // pen asked for in the same frame waits, and its Of call returns an unready roof that
            // Holds rejects.
            if (r.Ready || r.Todo == null || Time.frameCount == s_sliceFrame) return;
            s_sliceFrame = Time.frameCount;
            var sw = Stopwatch.StartNew();
            r.Slices++;
            try
            {
                // The clock is checked after each reading, so every slice makes at least one
                // reading even when a single reading overruns SliceMs.
                while (r.Next < r.Todo.Length)
                {
                    LookUp(r, r.Todo[r.Next++]);
                    if (sw.Elapsed.TotalMilliseconds >= SliceMs) break;
                }
            }
            catch (Exception e)
            {
                PenPostsPlugin.Log?.LogDebug($"Measuring a pen's roof failed: {e.Message}");
                r.Next = r.Todo.Length; r.Spots = r.Roofed = 0;   // judged by the numbers, so no roof
            }
            r.Took += (float)sw.Elapsed.TotalMilliseconds;
            if (r.Next < r.Todo.Length) return;
            r.Todo = null;
            // DugIn needs both the high ring and enough floor readings with the ground at floor
            // height. Per the report, that is 3 in 4.
            r.DugIn = r.Mode == 2 && r.RingHigh7 && RoofRules.DugDown(r.AtFloor, r.Spots);
            r.Underground = RoofRules.Underground(r.Mode == 1, r.DugIn, r.Spots, r.Roofed);
            r.Ready = true;
            TellMeasured(pen, r);
        }

        /// <summary>the roof over one place of a pen's floor: rock, else (in a basement) building, and the land on top</summary>
        static void LookUp(PenRoof r, int i)
        {
            var s = r.Shape;
            int n = s.Size;
            int tx = i % n, tz = i / n;
            // Uses the same block arithmetic as Start, so each reading lands in the slot that was
            // binned for it.
            int slot = (tz - r.Z0) / r.Step * r.Width + (tx - r.X0) / r.Step;
            float floor = s.Floor[i];
            // Cells are 0.5 m, and the ray starts LookFrom above the floor so the floor itself
            // isn't hit.
            var from = new Vector3(s.OriginX + tx * 0.5f, floor + LookFrom, s.OriginZ + tz * 0.5f);
            float ground = float.NaN;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(from, out float g)) ground = g;
            float rock = RockUp(from, from.y + RoofReach, from.y + RoofReach, ground, ref r.Galleries);
            float built = float.NaN;
            if (r.Mode == 2)
            {
                // Built pieces are only looked for from BuiltFrom up. Pieces lower than the ground
                // round the pen, less BuiltBelow, don't count as a ceiling.
                if (Physics.Raycast(new Vector3(from.x, Mathf.Max(from.y, r.BuiltFrom), from.z), Vector3.up, out var hit, RoofReach, s_builtMask, QueryTriggerInteraction.Ignore))
                    built = hit.point.y;
                if (RoofRules.AtFloor(floor, ground, AtFloorBy)) r.AtFloor++;
            }
            // Rock and building are combined into one ceiling for this place.
            float roof = RoofRules.Ceiling(floor, rock, built);
            float land = RoofRules.LandRoof(floor, ground, MinRoom);
            r.Ceiling[slot] = roof;
            r.Land[slot] = land;
            r.Spots++;
            // A ceiling or land value that is infinite means nothing was found over that place.
            bool hasCeiling = !float.IsInfinity(roof), hasLand = !float.IsInfinity(land);
            if (hasCeiling || hasLand) r.Roofed++; else r.Open++;
            if (hasCeiling)
            {
                r.CeilSpots++;
                // Heights are kept relative to this place's floor, so the report gives the room
                // over the floor and not world heights.
                r.CeilLow = Mathf.Min(r.CeilLow, roof - floor);
                r.CeilHigh = Mathf.Max(r.CeilHigh, roof - floor);
            }
            if (hasLand)
            {
                r.LandSpots++;
                r.LandLow = Mathf.Min(r.LandLow, land - floor);
                r.LandHigh = Mathf.Max(r.LandHigh, land - floor);
            }
        }

        /// <summary>the first rock above a point, looking up and passing over rock that has dug, open space over it (up to four times), or NaN if there's none below toY</summary>
        static float RockUp(Vector3 from, float toY, float probeToY, float land, ref int galleries)
        {
            Masks();
            float at = from.y;
            // At most four pieces of rock are passed over. A place with galleries stacked more
            // than four deep counts as having no rock overhead.
            for (int tried = 0; tried < 4; tried++)
            {
                float reach = toY - at;
                if (reach <= 0.05f) return float.NaN;
                if (!Physics.Raycast(new Vector3(from.x, at, from.z), Vector3.up, out var hit, reach, s_rockMask, QueryTriggerInteraction.Ignore))
                    return float.NaN;                       // nothing more this way
                // is there open space over this piece of rock (a gallery)?
                float up = float.NaN;
                foreach (float step in GalleryProbes)
                {
                    float y = hit.point.y + step;
                    // Gallery probes stop at probeToY, so open space is only looked for up to that
                    // height. Look passes the animal's height plus LiftRise here; LookUp passes
                    // the full reach.
                    if (y >= probeToY) break;
                    if (RoofRules.Gallery(Caves.Sample(new Vector3(from.x, y, from.z), out bool solid), solid, y, land, LandMargin))
                    { up = y; break; }
                }
                if (float.IsNaN(up)) return hit.point.y;    // a ceiling the pen counts
                galleries++;
                // The next cast starts from the open point found, not from the rock's underside,
                // so the same rock isn't hit again.
                at = up;
            }
            return float.NaN;
        }

        /// <summary>the guards' cheap first test: is a place above the roof measured over it?</summary>
        internal static bool Suspect(Pen pen, Vector3 pos)
        {
            var r = Of(pen);
            return Holds(r) && Suspect(r, pen.Shape, pos);
        }

        static bool Suspect(PenRoof r, PenShape s, Vector3 pos) => r.Ceiling != null && r.Land != null && s != null && RoofRules.Suspect(
            pos.y, RoofRules.CeilingNear(r.Ceiling, r.Width, r.Height, RoofRules.Square(s.CellX(pos.x) - r.X0, r.Step), RoofRules.Square(s.CellZ(pos.z) - r.Z0, r.Step)),
            RoofRules.LandNear(r.Land, r.Width, r.Height, RoofRules.Square(s.CellX(pos.x) - r.X0, r.Step), RoofRules.Square(s.CellZ(pos.z) - r.Z0, r.Step)), RoofMargin, LandMargin);

        /// <summary>is an animal over a confirmed pen's roof? gives its floor's height, and the height of what's over its floor (the rock, a built ceiling, or the land on top)</summary>
        internal static bool Over(Pen pen, Vector3 pos, out float floorY, out float roofY)
        {
            floorY = roofY = float.NaN;
            var r = Of(pen);
            if (!Holds(r) || !Suspect(r, pen.Shape, pos)) return false;
            if (!pen.Shape.FloorAt(pos, out float floor)) return false;
            floorY = floor;
            float ground = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float g) ? g : float.NaN;
            string what = "rock";
            float hit = Look(r, pos, floor, ground, ref what);
            if (!RoofRules.Confirmed(pos.y, floor, hit, ground, MinRoom, LandMargin)) return false;
            // TellBack reads s_lastWhat, so its message names what the most recent Over call
            // found.
            if (float.IsNaN(hit)) { roofY = ground; s_lastWhat = "the land on top"; }   // nothing found over the floor: the land on top
            else { roofY = hit; s_lastWhat = what; }
            return true;
        }

        /// <summary>the solid thing between an animal and its floor: the rock over its place, else building on a dug-in floor</summary>
        static float Look(PenRoof r, Vector3 pos, float floorY, float land, ref string what)
        {
            Masks();
            var from = new Vector3(pos.x, floorY + LookFrom, pos.z);
            int galleries = 0;
            float rock = RockUp(from, pos.y, pos.y + LiftRise, land, ref galleries);
            if (!float.IsNaN(rock)) { what = "rock"; return rock; }
            // Built ceilings count only on a dug-in floor, and only while the animal is high
            // enough against the ground round the pen.
            if (r.DugIn && RoofRules.BuiltOver(pos.y, r.LandAround, BuiltFeet))   // a basement counts its built ceilings too
            {
                from.y = Mathf.Max(from.y, r.BuiltFrom);
                float reach = pos.y - from.y;
                if (reach > 0.05f && Physics.Raycast(from, Vector3.up, out var hit, reach, s_builtMask, QueryTriggerInteraction.Ignore))
                { what = "a built ceiling"; return hit.point.y; }
            }
            return float.NaN;
        }

        /// <summary>how an animal got from where it was last seen to where it is: inside the rock, through something solid, or lifted out of the ground by the game — or null</summary>
        internal static string Passage(Vector3 prev, float prevAt, Vector3 pos)
        {
            Masks();
            // A negative prevAt means the animal wasn't seen before. age is then NaN, it is never
            // recent, and no line is cast.
            float age = prevAt < 0 ? float.NaN : Time.time - prevAt;
            bool recent = !float.IsNaN(age) && age <= PassAge;
            // The rock is sampled half a metre up, so the point isn't on the ground surface at the
            // animal's feet.
            bool throughRock = Caves.Sample(pos + Vector3.up * 0.5f, out bool solid) && solid;
            bool throughBuilt = false;
            RaycastHit blocked = default(RaycastHit);
            if (recent && !throughRock
                && Physics.Linecast(prev + Vector3.up * 0.5f, pos + Vector3.up * 0.5f, out blocked, s_solidMask, QueryTriggerInteraction.Ignore))
            {
                // Tests whether the hit collider's layer is in the built mask.
                bool lowBuilt = blocked.collider != null && (1 << blocked.collider.gameObject.layer & s_builtMask) != 0;
                bool highHit = lowBuilt && Physics.Linecast(prev + Vector3.up * 1.0f, pos + Vector3.up * 1.0f, s_solidMask, QueryTriggerInteraction.Ignore);
                throughBuilt = RoofRules.LineThrough(true, lowBuilt, highHit);
            }
            float prevLand = float.NaN, land = float.NaN;
            // The ground is read only for a rise of at least LiftRise since the last sighting.
            // Otherwise prevLand and land stay NaN.
            if (!throughRock && recent && !throughBuilt && pos.y - prev.y >= LiftRise && ZoneSystem.instance != null)
            {
                if (ZoneSystem.instance.GetGroundHeight(prev, out float p)) prevLand = p;
                if (ZoneSystem.instance.GetGroundHeight(pos, out float g)) land = g;
            }
            int how = RoofRules.Passage(throughRock, age, PassAge, throughBuilt, prev.y, prevLand, pos.y, land, LandMargin, LiftRise);
            if (how == 1) return "it's inside the rock";
            // blocked is only filled when the low line hit. Any other path leaves it default.
            if (how == 2) return $"it went through something solid at {blocked.point.x:0.0}, {blocked.point.y:0.0}, {blocked.point.z:0.0} since it was at {prev.x:0.0}, {prev.y:0.0}, {prev.z:0.0} {age:0.0} s before";
            if (how == 3) return $"the game lifted it out of the ground onto the land on top: {age:0.0} s before it was at {prev.x:0.0}, {prev.y:0.0}, {prev.z:0.0}, {prevLand - prev.y:0.0} m under the ground";
            return null;
        }

        /// <summary>one line a pen's measure writes up once: whether its roof holds its animals in, and why</summary>
        static void TellMeasured(Pen pen, PenRoof r)
        {
            try
            {
                if (pen.Sign == null) return;
                // The key holds the roof's state, so a pen whose state changes is told again. Each
                // key is told once, and only the first 40 keys are told.
                string key = $"{pen.Sign.GetInstanceID()}|{r.Mode}|{r.Underground}|{r.DugIn}|{r.RingHigh7}";
                if (s_measuredTold.Count >= 40 || !s_measuredTold.Add(key)) return;
                string name = PenRegistry.NameOf(pen);
                string frames = r.Slices > 1 ? $" over {r.Slices} frames" : "";
                string took = $"Measured in {r.Took:0.0} ms{frames}.";
                if (r.Mode == 0)
                {
                    PenPostsPlugin.Log?.LogInfo(r.CaveSign
                        ? "Pen " + name + " is in a cave, but Roof over underground pens is off, so its roof doesn't hold its animals in."
                        : "Pen " + name + " isn't in a cave (no rock over its sign) and Roof over dug-in pens (basements) is off, so its roof doesn't hold its animals in.");
                    return;
                }
                string ring = $"looking {EdgePast:0} m past its edge in 8 directions, the ground is {DugDepth:0} m or more over its floor in {r.RingHigh}";
                if (r.Mode == 2 && !r.RingHigh7)
                {
                    PenPostsPlugin.Log?.LogInfo("Pen " + name + " isn't dug into the ground (" + ring + "; 7 are needed), so its roof doesn't hold its animals in. " + took);
                    return;
                }
                string found = (r.CeilSpots > 0 ? $"the roof is {r.CeilLow:0.0}-{r.CeilHigh:0.0} m over the floor at {r.CeilSpots}" : "no roof was found straight up from any")
                    + (r.LandSpots > 0 ? $", the land on top {r.LandLow:0.0}-{r.LandHigh:0.0} m over it at {r.LandSpots}" : "")
                    + $", and {r.Open} have no roof over them (a way up, a shaft or open sky)"
                    + (r.Galleries > 0 ? $"; {r.Galleries} times rock with dug, open space over it (an upper gallery or an arch) was passed over" : "");
                if (r.Underground)
                {
                    string why = r.Mode == 1 ? "in a cave: rock over its sign" : $"dug in: {ring}, and the ground at its floor is about at the floor at {r.AtFloor} of {r.Spots} spots";
                    string builtFrom = r.Mode == 2 ? $"; built ceilings count from {r.BuiltFrom:0.0} m up (the ground around it is at {r.LandAround:0.0} m)" : "";
                    PenPostsPlugin.Log?.LogInfo("Pen " + name + " is underground (" + why + "), "
                        + $"so its roof holds its animals in. Of {r.Spots} spots of its floor (one every {r.Step * 0.5f:0.#} m), {found}"
                        + builtFrom + ". " + took);
                }
                else if (r.Mode == 2 && !r.DugIn)
                {
                    PenPostsPlugin.Log?.LogInfo($"Pen {name} has the ground high all round ({ring}), but the ground at its floor is about at the floor at only {r.AtFloor} of {r.Spots} spots "
                        + "(3 in 4 are needed: it isn't dug down to its floor), so its roof doesn't hold its animals in. " + took);
                }
                else
                {
                    string where = r.Mode == 1 ? "in a cave" : "dug into the ground";
                    string some = r.CeilSpots > 0 || r.LandSpots > 0 ? ": " + found : "";
                    PenPostsPlugin.Log?.LogInfo("Pen " + name + " is " + where + " but has too little roof to hold its animals in "
                        + $"(of {r.Spots} spots of its floor, {r.Roofed} have a roof{some}), so nothing changes there. {took}");
                }
            }
            catch (Exception e)
            {
                PenPostsPlugin.Log?.LogDebug($"Telling a pen's roof failed: {e.Message}");
            }
        }

        /// <summary>tells that an animal over its pen's roof was put back on the floor: at most 3 times an animal, 40 in all</summary>
        internal static void TellBack(Character c, Pen pen, Vector3 from, float floorY, float roofY, string how)
        {
            // These counts are never reset. Once 40 put-backs are told in all, or 3 for one
            // animal, further ones are silent.
            if (c == null || s_backTold >= 40) return;
            int id = c.GetInstanceID();
            s_backOf.TryGetValue(id, out int told);
            if (told >= 3) return;
            s_backOf[id] = told + 1;
            s_backTold++;
            PenPostsPlugin.Log?.LogInfo(PenGuard.NameOf(c) + " got up over the roof of its pen " + PenRegistry.NameOf(pen) + " (" + how + ") and was put back on the pen's floor "
                + $"(it was at {from.x:0.0}, {from.y:0.0}, {from.z:0.0}, {from.y - floorY:0.0} m over the floor, where the roof ({s_lastWhat}) is {roofY - floorY:0.0} m over the floor).");
        }

        /// <summary>tells that an animal over a pen's roof but not seen inside it is left alone: once each, 10 in all</summary>
        internal static void TellSkipped(Character c, Pen pen, Vector3 pos, float floorY)
        {
            // Count is checked before Add, so once 10 animals have been told, new ones are neither
            // told nor recorded.
            if (c == null || s_skippedTold.Count >= 10 || !s_skippedTold.Add(c.GetInstanceID())) return;
            PenPostsPlugin.Log?.LogInfo($"{PenGuard.NameOf(c)} is over the roof of the underground pen {PenRegistry.NameOf(pen)} (at {pos.x:0.0}, {pos.y:0.0}, {pos.z:0.0}, "
                + $"{pos.y - floorY:0.0} m over its floor) but wasn't seen inside that pen, so it's left where it is (lead it in if it belongs there).");
        }

        static string s_lastWhat = "";

        static readonly float[] GalleryProbes = { 0.5f, 1f, 1.5f, 2f, 2.5f, 3f };

        static int s_sliceFrame = -1;                 // the frame a pen's roof was last worked on in
        static readonly HashSet<string> s_measuredTold = new HashSet<string>();
        // how many times each animal's being put back has been told (see TellBack)
        static readonly Dictionary<int, int> s_backOf = new Dictionary<int, int>();
        static readonly HashSet<int> s_skippedTold = new HashSet<int>();   // animals over a pen's roof but not seen inside it: told once each (see TellSkipped)
        static int s_backTold;                                // how many put-backs have been told in all
    }

    /// <summary>
    ///  whether a point is solid in a dug cave, through Hearth Below's map of the rock. its API
    ///  is looked up by name the first time it's needed.
    /// </summary>
    internal static class Caves
    {
        static bool s_tried;
        static SampleFn s_sample;
        static PendingFn s_pending;

        static void Resolve()
        {
            // s_tried is set before the lookup, so a missing or failed lookup isn't retried.
            if (s_tried) return;
            s_tried = true;
            try
            {
                var t = ModTypes.Find("HearthBelow.VoxelMagic.VoxelWorld", "Hearth Below");
                if (t == null) return;
                var sample = AccessTools.Method(t, "TrySampleSolid", new[] { typeof(Vector3), typeof(bool).MakeByRefType() });
                var pending = AccessTools.Method(t, "IsGroundPendingAt", new[] { typeof(Vector3) });
                // CreateDelegate throws if the method isn't static or its signature differs. The
                // throw is caught below and leaves both delegates null.
                if (sample != null) s_sample = (SampleFn)Delegate.CreateDelegate(typeof(SampleFn), sample);
                if (pending != null) s_pending = (PendingFn)Delegate.CreateDelegate(typeof(PendingFn), pending);
                if (s_sample != null) FileLog.Info(PenPostsPlugin.Log, "Hearth Below found: tame animals in dug caves are left where they are.");
            }
            catch (Exception e)
            {
                PenPostsPlugin.Log?.LogWarning($"Hearth Below was found but its caves couldn't be read: {e.Message}");
                s_sample = null;
                s_pending = null;
            }
        }

        /// <summary>whether Hearth Below answers for the point, with whether it's solid; false (and not solid) if it isn't there or doesn't answer</summary>
        internal static bool Sample(Vector3 pos, out bool solid)
        {
            solid = false;
            Resolve();
            if (s_sample == null) return false;
            // An exception from Hearth Below counts as no answer.
            try { return s_sample(pos, out solid); }
            catch { solid = false; return false; }
        }

        /// <summary>is the ground at the point still pending in Hearth Below, or false if it isn't there or doesn't answer</summary>
        internal static bool Pending(Vector3 pos)
        {
            Resolve();
            if (s_pending == null) return false;
            try { return s_pending(pos); }
            catch { return false; }
        }

        /// <summary>
        /// This must match TrySampleSolid's parameters exactly, with the out bool, for the delegate
        /// to bind.
        /// </summary>
        delegate bool SampleFn(Vector3 pos, out bool solid);

        delegate bool PendingFn(Vector3 pos);
    }
}
