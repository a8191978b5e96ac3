/*
 * Flood-fills regions of a square grid outward from seed cells around a middle cell. It asks two
 * callbacks lazily for each cell's ground height and for whether a wall stands on an edge, and
 * caches both answers. A region becomes open when it touches the grid border, passes the radius,
 * grows past the cell limit or walks into an open region; otherwise it ends closed when its queue
 * empties. Step spends a query budget per call and resumes where it stopped. Restart clears
 * regions but keeps the caches, plugs and trial edges, so a new look after Plug or Try is cheap.
 * PathOut and GapsOnWayOut then trace an escaped region's route and measure the narrow lines of
 * edges across it.
 */
using System;
using System.Collections.Generic;

namespace PenPosts
{
    /// <summary>
    /// Flood fill on a grid of cells, with edges that can be plugged for good or tried shut for one look.
    /// </summary>
    internal sealed class PenFill
    {
        /// <summary>
        /// Open marks any region that got out. Reached is set only when it crossed the grid border
        /// or the radius itself, so a region that grew too big or joined an open region is Open
        /// with Reached false and has no path out.
        /// </summary>
        internal sealed class Region
        {
            public int Id;
            public bool Open;
            public bool Done;
            public bool Reached;       // Out of the grid or too far.
            public bool TooBig;
            public readonly List<int> Cells = new List<int>();
            /// <summary>
            /// Cell indices. PathOut follows parent links from EscapeCell back to Start, and
            /// EscapeCell stays -1 unless the region reached out itself.
            /// </summary>
            public int Start = -1;
            public int EscapeCell = -1;   // Last cell before it got out.
        }

        // A line of edges across the way out.
        internal sealed class Gap
        {
            /// <summary>
            /// Width counts the open parallel edges in the line, including the one the path
            /// crosses. X and Z give the line's middle in cell coordinates.
            /// </summary>
            public int Width;
            public float X, Z;
            public int PathIndex;        // Earliest spot on the way out.
            public bool Plugged;
            public readonly List<int> Edges = new List<int>();
        }

        public readonly int Half;       // Grid half-size in cells, target middle is (Half, Half).
        /// <summary>
        /// Size = 2 * Half + 1 is odd, so the middle cell is exact; Half 10 gives a 21 by 21 grid.
        /// </summary>
        public readonly int Size;
        public readonly float MaxStep;
        private readonly float _radiusCells;
        private readonly int _maxCells;
        private readonly Func<int, int, float> _groundAt;          // NaN when the ground cannot be had.
        /// <summary>
        /// Asked with both cells and their heights only after the height-step test passes;
        /// returning true closes the edge.
        /// </summary>
        private readonly Func<int, int, float, int, int, float, bool> _wall;

        private readonly float[] _ground;    // +inf until read, NaN when unknown.
        private readonly byte[] _edge;       // 0 unknown, 1 open, 2 closed.
        private readonly byte[] _owner;      // 0 none, else region id.
        private readonly int[] _parent;      // Cell that led here, -1 at the start.
        public float NearGround { get; private set; } = float.NaN;   // Non-NaN only while Passable() reads the second cell of an edge.
        private readonly Queue<int> _queue = new Queue<int>();
        /// <summary>
        /// Seeds are used in the order added; a seed already taken by an earlier region or with
        /// unknown ground starts no region.
        /// </summary>
        private readonly List<int> _starts = new List<int>();
        private readonly HashSet<int> _plugs = new HashSet<int>();   // Marked off, cannot be opened.
        private readonly HashSet<int> _trial = new HashSet<int>();   // Being tried this look.
        /// <summary>
        /// Counts ground reads and wall checks only, never cache hits; Step measures its budget in
        /// this unit.
        /// </summary>
        public int Queries;

        public readonly List<Region> Regions = new List<Region>();
        private int _startIndex;
        /// <summary>
        /// The region being grown, or null between regions. Together with _queue and _startIndex it
        /// lets a fill pause when the budget runs out and resume on the next Step.
        /// </summary>
        private Region _current;

        /// <summary>
        /// Half is raised to at least 2 and maxCells to at least 4; every height starts unread and
        /// every edge unknown.
        /// </summary>
        public PenFill(int halfCells, float radiusCells, int maxCells, float maxStep, Func<int, int, float> groundAt, Func<int, int, float, int, int, float, bool> wall)
        {
            Half = Math.Max(2, halfCells);
            Size = Half * 2 + 1;
            _radiusCells = radiusCells;
            _maxCells = Math.Max(4, maxCells);
            MaxStep = maxStep;
            _groundAt = groundAt;
            _wall = wall;

            _ground = new float[Size * Size];
            for (int i = 0; i < _ground.Length; i++)
            {
                _ground[i] = float.PositiveInfinity;
            }
            // Two slots per cell: one for the edge to its +x neighbor and one for its +z neighbor,
            // as EdgeKey numbers them.
            _edge = new byte[Size * Size * 2];
            _owner = new byte[Size * Size];
            _parent = new int[Size * Size];
        }

        public int Index(int x, int z)
        {
            return z * Size + x;
        }

        public void Cell(int index, out int x, out int z)
        {
            x = index % Size;
            z = index / Size;
        }

        public bool InGrid(int x, int z)
        {
            return x >= 0 && z >= 0 && x < Size && z < Size;
        }

        public IEnumerable<int> Plugs
        {
            get { return _plugs; }
        }

        public void AddStart(int x, int z)
        {
            if (InGrid(x, z))
            {
                _starts.Add(Index(x, z));
            }
        }

        // NaN means the ground cannot be had just now.
        public float Ground(int x, int z)
        {
            // Only the +inf marker triggers a read, so a NaN answer is stored and never asked
            // again; each real read adds one to Queries.
            int i = Index(x, z);
            if (float.IsPositiveInfinity(_ground[i]))
            {
                Queries++;
                _ground[i] = _groundAt(x, z);
            }
            return _ground[i];
        }

        public byte OwnerOf(int x, int z)
        {
            if (!InGrid(x, z))
            {
                return 0;
            }
            return _owner[Index(x, z)];
        }

        // One key per edge, the same from either side, so a plug blocks both ways.
        public int EdgeKey(int ax, int az, int bx, int bz)
        {
            // Meant for cells one step apart. The lower cell is swapped into a so that each edge
            // belongs to exactly one cell.
            if (bx < ax || bz < az)
            {
                (ax, bx) = (bx, ax);
                (az, bz) = (bz, az);
            }
            // The low bit tells an x step (0) from a z step (1). With Size 5, EdgeKey(3,2,2,2)
            // swaps to (2,2)-(3,2) and gives 12 * 2 + 0 = 24.
            return Index(ax, az) * 2 + (bz == az ? 0 : 1);
        }

        public void EdgeCells(int key, out int ax, out int az, out int bx, out int bz)
        {
            // Undoes EdgeKey: with Size 5, key 24 gives cell 12 at (2,2), and since the bit is 0
            // the other cell is (3,2).
            int i = key / 2;
            Cell(i, out ax, out az);
            bx = ax + (key % 2 == 0 ? 1 : 0);
            bz = az + (key % 2 == 1 ? 1 : 0);
        }

        // Walkable now. Plugs and edges being tried count as walls; other answers are kept once known.
        public bool Passable(int ax, int az, int bx, int bz)
        {
            int e = EdgeKey(ax, az, bx, bz);
            // Plugs and trial edges are checked before the cache and are never written into it, so
            // clearing the trial set brings back the cached answer.
            if (_plugs.Contains(e) || _trial.Contains(e))
            {
                return false;
            }
            byte known = _edge[e];
            if (known != 0)
            {
                return known == 1;
            }

            float ya;
            float yb;
            // When only b has been read, b is read first, so NearGround holds a known height while
            // a's ground is fetched; in every other case a comes first.
            if (float.IsPositiveInfinity(_ground[Index(ax, az)]) && !float.IsPositiveInfinity(_ground[Index(bx, bz)]))
            {
                // Read the already-known cell first.
                yb = Ground(bx, bz);
                NearGround = yb;
                ya = Ground(ax, az);
            }
            else
            {
                ya = Ground(ax, az);
                NearGround = ya;
                yb = Ground(bx, bz);
            }
            NearGround = float.NaN;
            bool open;
            // Unknown ground on either side, or a jump larger than MaxStep, closes the edge
            // without spending a wall query. With MaxStep 1, heights 2.0 and 3.5 close it.
            if (float.IsNaN(ya) || float.IsNaN(yb) || Math.Abs(ya - yb) > MaxStep)
            {
                open = false;
            }
            else
            {
                Queries++;
                open = !_wall(ax, az, ya, bx, bz, yb);
            }
            // Stored once for both directions and reused across every later Restart.
            _edge[e] = open ? (byte)1 : (byte)2;
            return open;
        }

        private bool TooFar(int x, int z)
        {
            float dx = x - Half;
            float dz = z - Half;
            // Compares squared distance from the middle to the squared radius. With Half 10 and
            // radius 8, cell (18,10) is at 64 and stays inside, while (19,10) at 81 is too far.
            return dx * dx + dz * dz > _radiusCells * _radiusCells;
        }

        public void Plug(IEnumerable<int> edges)
        {
            foreach (int e in edges)
            {
                // Plugs are only ever added, so they hold for every later look.
                _plugs.Add(e);
            }
        }

        public void Try(IEnumerable<int> edges)
        {
            // Replaces the previous trial set rather than adding to it; null simply clears it.
            _trial.Clear();
            if (edges != null)
            {
                foreach (int e in edges)
                {
                    _trial.Add(e);
                }
            }
        }

        public void Restart()
        {
            // Forgets ownership and regions but keeps the height and edge caches, plugs, trial
            // edges and seeds, so the next look mostly replays cached answers.
            Array.Clear(_owner, 0, _owner.Length);
            Regions.Clear();
            _queue.Clear();
            _startIndex = 0;
            _current = null;
        }

        // Spend the next part of the budget. True when the whole fill ran to the end.
        public bool Step(int budget)
        {
            // The budget counts new queries: starting at Queries 100 with budget 50, the loop
            // stops once Queries reaches 150. The spin cap ends a run that only hits caches, which
            // spends no queries.
            int limit = Queries + Math.Max(1, budget);
            int spins = 0;
            while (Queries < limit && spins++ < 40000)
            {
                if (_current == null)
                {
                    if (_startIndex >= _starts.Count)
                    {
                        return true;
                    }
                    int start = _starts[_startIndex++];
                    Cell(start, out int sx, out int sz);
                    if (_owner[start] != 0 || float.IsNaN(Ground(sx, sz)))
                    {
                        continue;
                    }
                    // Owner ids are stored in bytes, so no region is created past 250 and the fill
                    // reports itself finished.
                    if (Regions.Count >= 250)
                    {
                        return true;
                    }
                    // Ids start at 1 because owner 0 means no region; Regions[id - 1] is the
                    // region with that id.
                    _current = new Region { Id = Regions.Count + 1, Start = start };
                    Regions.Add(_current);
                    _owner[start] = (byte)_current.Id;
                    _parent[start] = -1;
                    _current.Cells.Add(start);
                    _queue.Clear();
                    _queue.Enqueue(start);
                    continue;
                }

                if (_queue.Count == 0)
                {
                    _current.Done = true;
                    _current = null;
                    continue;
                }
                int c = _queue.Dequeue();
                Cell(c, out int x, out int z);
                for (int dir = 0; dir < 4; dir++)
                {
                    int nx = x + (dir == 0 ? 1 : dir == 1 ? -1 : 0);
                    int nz = z + (dir == 2 ? 1 : dir == 3 ? -1 : 0);
                    // Touching the grid border counts as getting out without any edge test, and c
                    // becomes the escape cell.
                    if (!InGrid(nx, nz))
                    {
                        Escape(c, true);
                        break;
                    }
                    int to = Index(nx, nz);
                    if (_owner[to] == _current.Id)
                    {
                        continue;
                    }
                    if (!Passable(x, z, nx, nz))
                    {
                        continue;
                    }
                    // The radius is checked only for neighbors behind a passable edge; the escape
                    // records c, the last cell inside.
                    if (TooFar(nx, nz))
                    {
                        Escape(c, true);
                        break;
                    }
                    if (_owner[to] != 0)
                    {
                        // Walked into another region: if that one got out, so does this one.
                        Region other = Regions[_owner[to] - 1];
                        // A closed neighboring region is treated like a wall.
                        if (!other.Open)
                        {
                            continue;
                        }
                        // Joining an open region makes this one open but not reached, so it gets
                        // no path of its own.
                        Escape(-1, false);
                        break;
                    }
                    _owner[to] = (byte)_current.Id;
                    // Parent links form the tree that PathOut walks back along.
                    _parent[to] = c;
                    _current.Cells.Add(to);
                    // Going past _maxCells ends the region as open and TooBig, with no path out.
                    if (_current.Cells.Count > _maxCells)
                    {
                        _current.TooBig = true;
                        Escape(-1, false);
                        break;
                    }
                    _queue.Enqueue(to);
                }
            }
            // Budget or spin cap spent with work left; the next call continues with the same
            // region and queue.
            return false;
        }

        private void Escape(int cell, bool reached)
        {
            if (_current == null)
            {
                return;
            }
            _current.Open = true;
            _current.Done = true;
            _current.Reached = reached;
            _current.EscapeCell = cell;
            _queue.Clear();
            _current = null;
        }

        // The region's cells from its start to where it got out. Empty unless it reached out.
        public List<int> PathOut(Region r)
        {
            List<int> path = new List<int>();
            // Regions that joined another, grew too big or stayed closed give an empty path.
            if (r == null || !r.Reached || r.EscapeCell < 0)
            {
                return path;
            }
            int c = r.EscapeCell;
            int safety = 0;
            while (c >= 0 && safety++ < _parent.Length)
            {
                path.Add(c);
                if (c == r.Start)
                {
                    break;
                }
                c = _parent[c];
            }
            // Reversed so the start comes first and the escape cell comes last.
            path.Reverse();
            return path;
        }

        // Each line of open edges across the way out that is closed on both sides within maxSide, narrowest first.
        public List<Gap> GapsOnWayOut(Region r, int maxSide)
        {
            List<Gap> gaps = new List<Gap>();
            List<int> path = PathOut(r);
            HashSet<int> seen = new HashSet<int>();
            int lastWidth = -1;
            int lastHoriz = -1;
            for (int i = 0; i + 1 < path.Count; i++)
            {
                Cell(path[i], out int cx, out int cz);
                Cell(path[i + 1], out int nx, out int nz);
                // The side axis runs across the step: a z step from (5,5) to (5,6) looks sideways
                // along x.
                int hx = nx == cx ? 1 : 0;      // Side across the step.
                int hz = hx == 0 ? 1 : 0;
                int plusSide = SideBlocked(cx, cz, nx, nz, hx, hz, maxSide);
                // Both sides must be blocked, so the minus side is probed only when the plus side
                // found a block.
                int minusSide = plusSide < 0 ? -1 : SideBlocked(cx, cz, nx, nz, -hx, -hz, maxSide);
                if (plusSide < 0 || minusSide < 0)
                {
                    // An unbounded step breaks the run, so the next bounded step starts a new gap
                    // even at the same width.
                    lastWidth = -1;
                    continue;
                }
                // Blocks at 2 on the plus side and 1 on the minus side leave open edges at 0 and
                // +1, so the width is 2 + 1 - 1 = 2.
                int width = plusSide + minusSide - 1;
                // Consecutive steps with the same width and direction form one corridor, and only
                // its first step makes a gap.
                if (width == lastWidth && hx == lastHoriz)
                {
                    continue;
                }
                lastWidth = width;
                lastHoriz = hx;
                Gap g = new Gap { Width = width, PathIndex = i };
                for (int j = -(minusSide - 1); j <= plusSide - 1; j++)
                {
                    g.Edges.Add(EdgeKey(cx + hx * j, cz + hz * j, nx + hx * j, nz + hz * j));
                }
                if (!seen.Add(g.Edges[0]))
                {
                    continue;
                }
                // Shifts the middle toward the wider side: with plus 2 and minus 1 the edges sit
                // at 0 and +1, so the middle lies 0.5 cells along the side axis.
                float slideFrom = (plusSide - minusSide) * 0.5f;
                g.X = (cx + nx) * 0.5f + hx * slideFrom;
                g.Z = (cz + nz) * 0.5f + hz * slideFrom;
                gaps.Add(g);
            }
            gaps.Sort((a, b) => a.Width != b.Width ? a.Width.CompareTo(b.Width) : a.PathIndex.CompareTo(b.PathIndex));
            return gaps;
        }

        // Steps to the first closed edge on that side, or -1 when none within max.
        private int SideBlocked(int cx, int cz, int nx, int nz, int px, int pz, int max)
        {
            // Checks the edge parallel to the path step, d cells to one side; running off the grid
            // counts as no block. Each probe may spend ground and wall queries outside Step's
            // budget.
            for (int d = 1; d <= max; d++)
            {
                int ax = cx + px * d, az = cz + pz * d;
                int bx = nx + px * d, bz = nz + pz * d;
                if (!InGrid(ax, az) || !InGrid(bx, bz))
                {
                    return -1;
                }
                if (!Passable(ax, az, bx, bz))
                {
                    return d;
                }
            }
            return -1;
        }
    }
}
