/*
 * Pure helpers for deciding whether an animal is under a roof or has got above it. They pick
 * ceilings from rock, built and land heights, scan 3 by 3 blocks of height grids, apply ratio
 * thresholds for dug-in and dug-down tests, classify passages, rate-limit attempts and compare
 * cached areas. NaN and infinite values are screened with Finite, and +inf doubles as NoRoof.
 */
using System;
using System.Collections.Generic;

namespace PenPosts
{
    internal static class RoofRules
    {
        internal const float NoRoof = float.PositiveInfinity;

        private static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        internal static int Step(int cells, int most)
        {
            int step = 1;
            // Finds the smallest step with cells <= most * step * step, treating most as at least
            // 1 and using long math against overflow. For cells 1000 and most 100, the products
            // are 100, 400, 900 and 1600, so the step is 4.
            while (cells > (long)(most < 1 ? 1 : most) * step * step)
            {
                step++;
            }
            return step;
        }

        internal static float Ceiling(float floorY, float rockY, float builtY)
        {
            float ceiling = NoRoof;
            if (Finite(rockY) && rockY > floorY) ceiling = rockY;
            // The lowest finite height above the floor wins: floor 0, rock 5 and built 3 give 3.
            // Heights at or below the floor are ignored.
            if (Finite(builtY) && builtY > floorY && builtY < ceiling) ceiling = builtY;
            return ceiling;
        }

        internal static float LandRoof(float floorY, float landY, float minRoom)
        {
            // Land counts as a roof only when it leaves more than minRoom of space above the
            // floor.
            return Finite(landY) && landY > floorY + minRoom ? landY : NoRoof;
        }

        internal static float CeilingNear(float[] grid, int width, int height, int sx, int sz)
        {
            if (grid == null || width <= 0 || height <= 0) return float.NaN;
            float best = float.NaN;
            for (int j = -1; j <= 1; j++)
            {
                for (int i = -1; i <= 1; i++)
                {
                    int x = sx + i;
                    int z = sz + j;
                    if (x < 0 || z < 0 || x >= width || z >= height) continue;
                    float v = grid[z * width + x];
                    if (float.IsNaN(v)) continue;
                    // One open-sky cell in the 3 by 3 block makes the whole spot open. Otherwise
                    // the highest known ceiling is kept, and NaN is returned when every in-grid
                    // cell is NaN.
                    if (float.IsPositiveInfinity(v)) return float.PositiveInfinity;
                    if (float.IsNaN(best) || v > best) best = v;
                }
            }
            return best;
        }

        internal static float LandNear(float[] grid, int width, int height, int sx, int sz)
        {
            float best = NoRoof;
            if (grid == null || width <= 0 || height <= 0) return best;
            for (int j = -1; j <= 1; j++)
            {
                for (int i = -1; i <= 1; i++)
                {
                    int x = sx + i;
                    int z = sz + j;
                    if (x < 0 || z < 0 || x >= width || z >= height) continue;
                    float v = grid[z * width + x];
                    // Keeps the lowest finite land in the 3 by 3 block, or NoRoof when there is
                    // none.
                    if (Finite(v) && v < best) best = v;
                }
            }
            return best;
        }

        internal static bool Suspect(float animalY, float ceilingY, float landY, float margin, float landMargin)
        {
            // True when the animal is more than margin above the ceiling, or higher than
            // landMargin below the land.
            return (Finite(ceilingY) && animalY > ceilingY + margin) || (Finite(landY) && animalY > landY - landMargin);
        }

        internal static bool Confirmed(float animalY, float floorY, float hitY, float landY, float minRoom, float landMargin)
        {
            // A hit counts when it lies above the floor and no higher than the animal.
            if (Finite(hitY) && hitY > floorY && hitY <= animalY) return true;
            return Finite(landY) && landY > floorY + minRoom && animalY > landY - landMargin;
        }

        internal static bool Over(float animalY, float floorY, float ceilingNear, float landNear, float hitY, float landY, float margin, float landMargin, float minRoom)
        {
            // Both the neighborhood test and the direct check must agree.
            return Suspect(animalY, ceilingNear, landNear, margin, landMargin)
                && Confirmed(animalY, floorY, hitY, landY, minRoom, landMargin);
        }

        internal static bool DugIn(int high, int directions)
        {
            // Integer form of high / directions >= 7/8: 7 of 8 passes, 6 of 8 fails, and zero
            // directions is false.
            return directions > 0 && high * 8 >= directions * 7;
        }

        internal static bool DugDown(int atFloor, int spots)
        {
            // The same test at 3/4: 3 of 4 spots at the floor pass, 5 of 8 fail.
            return spots > 0 && atFloor * 4 >= spots * 3;
        }

        internal static bool AtFloor(float floorY, float landY, float tolerance)
        {
            return Finite(landY) && Math.Abs(landY - floorY) <= tolerance;
        }

        internal static bool BuiltOver(float animalY, float landAround, float margin)
        {
            return Finite(landAround) && animalY >= landAround - margin;
        }

        internal static bool Gallery(bool dug, bool solid, float probeY, float landY, float margin)
        {
            return dug && !solid && Finite(landY) && probeY < landY - margin;
        }

        internal static int Passage(bool insideRock, float ageSeconds, float maxAge, bool lineHit,
            float prevY, float prevLand, float animalY, float land, float landMargin, float rise)
        {
            // Codes are 0 for none, 1 for inside rock, 2 for a line hit and 3 for a climb from
            // well below the land to near it. Inside rock wins even when the age is unknown or
            // stale.
            if (insideRock) return 1;
            if (float.IsNaN(ageSeconds) || ageSeconds < 0f || ageSeconds > maxAge) return 0;
            if (lineHit) return 2;
            // Example: prevLand 10 and prevY 8.5 (below 9), land 10 with landMargin 0.5 and
            // animalY 9.6 (at least 9.5), rise 1. Since 9.6 - 8.5 = 1.1, this gives code 3.
            if (Finite(prevLand) && prevY < prevLand - 1f
                && Finite(land) && animalY >= land - landMargin
                && animalY - prevY >= rise) return 3;
            return 0;
        }

        internal static bool LineThrough(bool lowHit, bool lowBuilt, bool highHit)
        {
            // A low hit on something built counts only if the high line hit as well.
            return lowHit && (!lowBuilt || highHit);
        }

        internal static bool Capped(ref int tries, ref float first, float now, int most, float within)
        {
            // A fresh window starts when the count is zero or the window has passed. With most 2,
            // the first two calls return false and the third returns true and resets the count, so
            // the next call opens a new window.
            if (tries == 0 || now - first > within)
            {
                tries = 0;
                first = now;
            }
            tries++;
            if (tries <= most)
            {
                return false;
            }
            tries = 0;
            return true;
        }

        internal static bool SameArea(int sizeA, float originXA, float originZA, bool[] inA, float[] floorA,
                                      int sizeB, float originXB, float originZB, bool[] inB, float[] floorB)
        {
            // Uses exact float comparison throughout; a NaN floor matches only NaN.
            if (sizeA != sizeB || originXA != originXB || originZA != originZB) return false;
            if (inA == null || inB == null || floorA == null || floorB == null) return false;
            if (inA.Length != inB.Length || floorA.Length != floorB.Length) return false;
            for (int i = 0; i < inA.Length; i++)
            {
                if (inA[i] != inB[i]) return false;
            }
            for (int i = 0; i < floorA.Length; i++)
            {
                float a = floorA[i];
                float b = floorB[i];
                if (float.IsNaN(a) ? !float.IsNaN(b) : a != b) return false;
            }
            return true;
        }

        internal static float EdgeAlong(bool[] inside, int size, float cx, float cz, float dx, float dz, float maxCells)
        {
            float edge = -1f;
            if (inside == null || size <= 0) return edge;
            // Samples every half cell, rounding to the nearest cell, and keeps the last distance
            // that lands inside, so gaps along the way do not stop it. Returns -1 when no sample
            // lands inside.
            for (float d = 0f; d <= maxCells; d += 0.5f)
            {
                int cellX = (int)Math.Round(cx + dx * d, MidpointRounding.AwayFromZero);
                int cellZ = (int)Math.Round(cz + dz * d, MidpointRounding.AwayFromZero);
                if (cellX >= 0 && cellZ >= 0 && cellX < size && cellZ < size && inside[cellZ * size + cellX]) edge = d;
            }
            return edge;
        }

        internal static bool Underground(bool caveSign, bool dugIn, int spots, int roofed)
        {
            // Needs a cave sign, or a dug-in state with at least half the spots roofed: 2 of 4
            // passes, 1 of 4 fails.
            return spots > 0 && roofed > 0 && (caveSign || (dugIn && roofed * 2 >= spots));
        }

        // NaN heights are skipped and not counted as looked at.
        internal static int CountAbove(float[] heights, float floorY, float depth, out int looked)
        {
            int above = 0;
            looked = 0;
            if (heights == null) return 0;
            foreach (float h in heights)
            {
                if (float.IsNaN(h)) continue;
                looked++;
                // With floor 0 and depth 2, heights {3, 1, NaN, 2} give above 2 and looked 3.
                if (h >= floorY + depth) above++;
            }
            return above;
        }

        internal static float Middle(float[] values)
        {
            if (values == null) return float.NaN;
            var real = new List<float>(values.Length);
            foreach (float v in values)
            {
                if (Finite(v)) real.Add(v);
            }
            if (real.Count == 0) return float.NaN;
            real.Sort();
            // Takes the lower middle of the finite values: {4, 1, NaN, 3, 2} sorts to 1, 2, 3, 4,
            // and index (4 - 1) / 2 = 1 gives 2.
            return real[(real.Count - 1) / 2];
        }

        // Index of the block holding the cell, rounded down for negative cells.
        internal static int Square(int cell, int step)
        {
            if (step <= 0) return cell;
            // Floor division: with step 4, cell 3 gives 0, cells -1 and -4 give -1, and -5 gives
            // -2. A step of zero or less returns the cell unchanged.
            return cell < 0 ? -((-cell + step - 1) / step) : cell / step;
        }
    }
}
