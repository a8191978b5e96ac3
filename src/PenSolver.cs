/*
 * Drives a PenFill look by look. Each Step spends budget on the fill, and when a look ends, the
 * caller's chooser says whether a suitable closed region exists. If none does, it gathers the gaps
 * on the ways out of the first two regions that reached out, then reruns the fill with each gap
 * shut in turn, narrowest first. A gap whose shutting closes a region is plugged if it is within
 * PlugWidth, otherwise it is reported as Opening. If no gap works, the narrowest is plugged when
 * it is narrow enough and the search repeats, up to MaxPlugs rounds.
 */
using System;
using System.Collections.Generic;

namespace PenPosts
{
    /// <summary>
    /// Tries shutting the gaps on the way out one at a time until a region closes, plugging narrow ones.
    /// </summary>
    internal sealed class PenSolver
    {
        public readonly PenFill Fill;
        private readonly Func<PenFill, PenFill.Region> _choose;
        public PenFill.Region Closed;
        public PenFill.Gap Opening;
        public bool MaybeMore;
        public bool TooBig;
        public bool Finished;
        public int PlugWidth = 1;
        public int MaxPlugs = 4;
        public int MaxTries = 6;
        public int GapSide = 8;
        public readonly List<PenFill.Gap> Plugged = new List<PenFill.Gap>();
        /// <summary>
        /// False during a plain look and true while _tries is walked; _tryIndex names the gap shut
        /// in the current look.
        /// </summary>
        private bool _trying;
        private List<PenFill.Gap> _tries;
        private int _tryIndex;
        private int _rounds;
        /// <summary>
        /// Starts at 1 for the first look; Again adds one for each rerun.
        /// </summary>
        public int Looks = 1;

        public PenSolver(PenFill fill, Func<PenFill, PenFill.Region> choose)
        {
            Fill = fill;
            _choose = choose;
        }

        public bool Step(int budget)
        {
            if (Finished)
            {
                return true;
            }
            // False until the current look ends. Next may start another look, which leaves
            // Finished false so the caller keeps stepping.
            if (!Fill.Step(budget))
            {
                return false;
            }
            Next();
            return Finished;
        }

        private void Again(IEnumerable<int> trial)
        {
            Fill.Try(trial);
            Fill.Restart();
            Looks++;
        }

        private void Next()
        {
            PenFill.Region closedHere = _choose(Fill);
            if (!_trying)
            {
                if (closedHere != null)
                {
                    Closed = closedHere;
                    Finished = true;
                    return;
                }
                // Leaks: to judge each way out on its own, look again with only that way shut.
                Fill.Try(null);
                List<PenFill.Gap> found = new List<PenFill.Gap>();
                HashSet<int> seenEdge = new HashSet<int>();
                int used = 0;
                foreach (PenFill.Region region in Fill.Regions)
                {
                    // TooBig is taken from every region, not only from the two whose gaps are
                    // used.
                    if (region.TooBig)
                    {
                        TooBig = true;
                    }
                    // Only the first two regions that reached out add gaps.
                    if (!region.Reached || used >= 2)
                    {
                        continue;
                    }
                    used++;
                    foreach (PenFill.Gap g in Fill.GapsOnWayOut(region, GapSide))
                    {
                        // A gap found on both ways out is kept once, keyed by its first edge.
                        if (seenEdge.Add(g.Edges[0]))
                        {
                            found.Add(g);
                        }
                    }
                }
                found.Sort((a, b) => a.Width != b.Width ? a.Width.CompareTo(b.Width) : a.PathIndex.CompareTo(b.PathIndex));
                if (found.Count > MaxTries)
                {
                    found.RemoveRange(MaxTries, found.Count - MaxTries);
                }
                if (found.Count == 0)
                {
                    Finished = true;
                    return;
                }
                _tries = found;
                _tryIndex = 0;
                _trying = true;
                Again(found[0].Edges);
                return;
            }

            PenFill.Gap tried = _tries[_tryIndex];
            if (closedHere != null)
            {
                // Shutting this gap closed it: plug it if narrow enough, else leave it as the opening.
                Fill.Try(null);
                if (tried.Width <= PlugWidth)
                {
                    // The plug edges are the trial edges of this look, so the fill just run
                    // already reflects the plug and Closed needs no new look.
                    tried.Plugged = true;
                    Fill.Plug(tried.Edges);
                    Plugged.Add(tried);
                    Closed = closedHere;
                }
                else
                {
                    // Too wide to plug: Closed stays null and the gap is reported as the opening.
                    Opening = tried;
                }
                Finished = true;
                return;
            }

            // This gap did not close it.
            _tryIndex++;
            if (_tryIndex < _tries.Count)
            {
                Again(_tries[_tryIndex].Edges);
                return;
            }

            // No single gap closed it: plug the narrowest if it is narrow enough and look again.
            PenFill.Gap first = _tries[0];
            // With PlugWidth 1, if tries of widths 1 and 3 both failed, the width-1 gap is plugged
            // and a fresh full look starts; after MaxPlugs such rounds the narrowest gap is left
            // as the opening.
            if (first.Width <= PlugWidth && _rounds < MaxPlugs)
            {
                _rounds++;
                first.Plugged = true;
                Fill.Plug(first.Edges);
                Plugged.Add(first);
                _trying = false;
                Again(null);
                return;
            }

            // Leave the narrowest gap as the opening.
            Fill.Try(null);
            // MaybeMore is set only here, when no single tried gap closed a region.
            Opening = first;
            MaybeMore = true;
            Finished = true;
        }
    }
}
