using System;
using System.Collections.Generic;
using UnityEngine;

namespace PenPosts
{
    /// <summary>
    /// The ground a measured pen keeps to: the closed region of the fill's grid, with its floor per cell,
    /// and the borders between its cells and the rest, as runs and as loops.
    /// </summary>
    internal sealed class PenShape
    {
        // One closed border, points along it a little in from the fence.
        internal sealed class EdgeLoop
        {
            public readonly List<Vector3> Points = new List<Vector3>();
            public float Length;      // Metres along the traced border.
            public bool Hole;         // The border of cells not in, inside the pen.
        }

        private const float Cell = 0.5f;
        // Corner steps by direction, counter-clockwise: +x, +z, -x, -z.
        private static readonly int[] s_dx = { 1, 0, -1, 0 };
        private static readonly int[] s_dz = { 0, 1, 0, -1 };
        // The cell on the left of a step from a corner, as an offset from that corner.
        private static readonly int[] s_lx = { 0, -1, -1, 0 };
        private static readonly int[] s_lz = { 0, 0, -1, -1 };
        // Which way a traced border goes on from a corner, first that fits: left, straight on, right.
        private static readonly int[] s_turns = { 1, 0, 3 };

        public readonly int Size;
        public readonly float OriginX, OriginZ;   // World x and z of cell 0,0.
        public readonly bool[] In;                // Index j * Size + i.
        public readonly float[] Floor;            // Ground per cell in, NaN elsewhere.
        public readonly int Count;
        public readonly float Area;               // m².
        public readonly float MinY, MaxY;
        public readonly Vector3 Centroid;         // Middle of the cells in, at the mean floor.
        public readonly float Reach;              // From the centroid to the farthest cell in, plus a cell.
        public readonly Vector3 SignPos;          // Where the sign stood when measured.
        private List<KeyValuePair<Vector3, Vector3>> _outline;

        private PenShape(PenFill fill, PenFill.Region region, Vector3 signPos, Vector3 origin)
        {
            Size = fill.Size;
            OriginX = origin.x;
            OriginZ = origin.z;
            SignPos = signPos;
            In = new bool[Size * Size];
            Floor = new float[Size * Size];
            for (int c = 0; c < Floor.Length; c++)
            {
                Floor[c] = float.NaN;
            }
            float sumX = 0f, sumZ = 0f, sumY = 0f;
            int grounded = 0;
            MinY = float.MaxValue;
            MaxY = float.MinValue;
            foreach (int c in region.Cells)
            {
                if (c < 0 || c >= In.Length || In[c]) continue;
                fill.Cell(c, out int x, out int z);
                In[c] = true;
                Count++;
                sumX += x;
                sumZ += z;
                float y = fill.Ground(x, z);
                Floor[c] = y;
                if (float.IsNaN(y)) continue;
                sumY += y;
                grounded++;
                MinY = Mathf.Min(MinY, y);
                MaxY = Mathf.Max(MaxY, y);
            }
            if (grounded == 0)
            {
                MinY = MaxY = signPos.y;
            }
            Area = Count * Cell * Cell;
            int count = Math.Max(1, Count);
            float cx = sumX / count, cz = sumZ / count;
            Centroid = new Vector3(OriginX + cx * Cell, grounded > 0 ? sumY / grounded : signPos.y, OriginZ + cz * Cell);
            float far = 0f;
            for (int c = 0; c < In.Length; c++)
            {
                if (!In[c]) continue;
                float dx = c % Size - cx, dz = c / Size - cz;
                far = Mathf.Max(far, dx * dx + dz * dz);
            }
            Reach = Mathf.Sqrt(far) * Cell + Cell;
        }

        // The closed region of a finished fill; world maps a cell to its world x and z.
        internal static PenShape From(PenFill fill, PenFill.Region region, Vector3 signPos, Func<int, int, Vector3> world)
        {
            return new PenShape(fill, region, signPos, world(0, 0));
        }

        // A world x or z to its cell, which may be out of the grid.
        public int CellX(float x)
        {
            return Mathf.RoundToInt((x - OriginX) / Cell);
        }

        public int CellZ(float z)
        {
            return Mathf.RoundToInt((z - OriginZ) / Cell);
        }

        // The floor under pos, where its cell is in.
        public bool FloorAt(Vector3 pos, out float y)
        {
            int i = CellX(pos.x), j = CellZ(pos.z);
            y = At(i, j) ? Floor[j * Size + i] : float.NaN;
            return !float.IsNaN(y);
        }

        // In a cell in, neither sunk under its floor nor far over it.
        public bool Contains(Vector3 pos)
        {
            return FloorAt(pos, out float y) && pos.y >= y - 1f && pos.y <= y + 6f;
        }

        // Each straight stretch of cell sides between cells in and out, the cells in on its left, at one floor height.
        public List<KeyValuePair<Vector3, Vector3>> Outline
        {
            get
            {
                if (_outline != null) return _outline;
                var runs = new List<KeyValuePair<Vector3, Vector3>>();
                for (int cj = 0; cj <= Size; cj++)
                {
                    for (int ci = 0; ci <= Size; ci++)
                    {
                        for (int d = 0; d < 4; d++)
                        {
                            if (!Side(ci, cj, d)) continue;
                            float y = FloorY(ci + s_lx[d], cj + s_lz[d]);
                            if (Straight(ci - s_dx[d], cj - s_dz[d], d, y)) continue;
                            int k = 1;
                            while (Straight(ci + k * s_dx[d], cj + k * s_dz[d], d, y)) k++;
                            runs.Add(new KeyValuePair<Vector3, Vector3>(Corner(ci, cj, y), Corner(ci + k * s_dx[d], cj + k * s_dz[d], y)));
                        }
                    }
                }
                return _outline = runs;
            }
        }

        // Every closed border as a loop of points spacing apart, moved inset in toward the cells in.
        // The sides run with the cells in on their left, so the outer border turns counter-clockwise
        // and a hole's clockwise; where two loops touch at a corner, the left turn keeps each simple.
        public List<EdgeLoop> EdgeLoops(float inset, float spacing)
        {
            int m = Size + 1;
            var used = new bool[m * m * 4];
            var loops = new List<EdgeLoop>();
            var sides = new List<int>();
            for (int start = 0; start < used.Length; start++)
            {
                if (used[start] || !Side(start / 4 % m, start / 4 / m, start % 4)) continue;
                sides.Clear();
                int e = start;
                while (!used[e])
                {
                    used[e] = true;
                    sides.Add(e);
                    int d = e % 4, ci = e / 4 % m + s_dx[d], cj = e / 4 / m + s_dz[d];
                    int turn = 0;
                    while (turn < 3 && !Side(ci, cj, (d + s_turns[turn]) % 4)) turn++;
                    if (turn == 3) break;
                    e = (cj * m + ci) * 4 + (d + s_turns[turn]) % 4;
                }
                loops.Add(Loop(sides, inset, Mathf.Max(0.05f, spacing)));
            }
            return loops;
        }

        // A traced border's sides, moved in and resampled.
        private EdgeLoop Loop(List<int> sides, float inset, float spacing)
        {
            int m = Size + 1, n = sides.Count;
            var at = new Vector3[n];      // Each side's start, moved in.
            var len = new float[n];
            float twiceArea = 0f, total = 0f;
            for (int k = 0; k < n; k++)
            {
                int d = sides[k] % 4, back = sides[(k + n - 1) % n] % 4, ci = sides[k] / 4 % m, cj = sides[k] / 4 / m;
                twiceArea += ci * s_dz[d] - cj * s_dx[d];
                // In along this side's left, and the last side's too at a turn.
                float nx = -s_dz[d] - (back != d ? s_dz[back] : 0), nz = s_dx[d] + (back != d ? s_dx[back] : 0);
                at[k] = Corner(ci, cj, FloorY(ci + s_lx[d], cj + s_lz[d])) + new Vector3(nx, 0f, nz) * inset;
            }
            for (int k = 0; k < n; k++)
            {
                Vector3 step = at[(k + 1) % n] - at[k];
                len[k] = Mathf.Sqrt(step.x * step.x + step.z * step.z);
                total += len[k];
            }
            var loop = new EdgeLoop { Length = n * Cell, Hole = twiceArea < 0f };
            int count = Mathf.Max(3, Mathf.RoundToInt(total / spacing));
            int side = 0;
            float passed = 0f;
            for (int p = 0; p < count; p++)
            {
                float s = total * p / count;
                while (side < n - 1 && passed + len[side] < s)
                {
                    passed += len[side];
                    side++;
                }
                float t = len[side] > 0f ? Mathf.Clamp((s - passed) / len[side], 0f, 1f) : 0f;
                Vector3 q = at[side] + (at[(side + 1) % n] - at[side]) * t;
                q.y = at[side].y;
                loop.Points.Add(q);
            }
            return loop;
        }

        // The side from corner ci, cj in direction d has a cell in on its left and one out on its right.
        private bool Side(int ci, int cj, int d)
        {
            int r = (d + 3) % 4;
            return At(ci + s_lx[d], cj + s_lz[d]) && !At(ci + s_lx[r], cj + s_lz[r]);
        }

        private bool Straight(int ci, int cj, int d, float y)
        {
            return Side(ci, cj, d) && FloorY(ci + s_lx[d], cj + s_lz[d]) == y;
        }

        private bool At(int i, int j)
        {
            return i >= 0 && j >= 0 && i < Size && j < Size && In[j * Size + i];
        }

        private float FloorY(int i, int j)
        {
            float y = Floor[j * Size + i];
            return float.IsNaN(y) ? Centroid.y : y;
        }

        // Corner ci, cj is the lower left of cell ci, cj.
        private Vector3 Corner(int ci, int cj, float y)
        {
            return new Vector3(OriginX + (ci - 0.5f) * Cell, y, OriginZ + (cj - 0.5f) * Cell);
        }
    }

    // A gap in a pen's fence, plugged or left open, for its mark and the log.
    internal sealed class GapMark
    {
        public Vector3 Pos;
        public float Width;       // Metres.
        public bool Plugged;
        public string Where;
    }
}
