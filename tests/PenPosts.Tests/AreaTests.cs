/*
 * Tests what PenPosts draws while the player hovers a pen's sign: band, through-band and floor for
 * a measured fence, marks along it, ring and ball for round pens, a band for square ones, gap
 * rings, a grey-blue fallback for an open fence, the fade, and a redraw when the sign changes.
 * Each test builds a World, measures its signs, sets the hover through Look and runs game time,
 * then finds the drawn parts by name across the scene.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PenPosts.Tests
{
    public class AreaTests
    {
        static Transform[] All(string name) =>
            Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == name).ToArray();
        /// <summary>
        /// Null when nothing has the name and throws when two do, so Assert.Null(One(...)) means
        /// the part is gone.
        /// </summary>
        static Transform One(string name) => All(name).SingleOrDefault();
        static Transform[] Kids(string name) { var t = One(name); return Enumerable.Range(0, t.childCount).Select(t.GetChild).ToArray(); }
        static Color Colour(Transform t) => t.GetComponent<MeshRenderer>().sharedMaterial.color;
        static (float, float, float) Rgb(string name) { Color c = Colour(One(name)); return (c.r, c.g, c.b); }
        /// <summary>
        /// RGB of a pen shown as fenced or sized, and of the fallback drawn for an open fence;
        /// alpha is checked apart.
        /// </summary>
        static readonly (float, float, float) Green = (0.45f, 0.85f, 0.35f), GreyBlue = (0.56f, 0.66f, 0.79f);
        static CircleProjector Ring(string name) => One(name).GetComponent<CircleProjector>();
        /// <summary>
        /// Distance out from (x, 0) on a square, height ignored: the larger of the x and z offsets,
        /// so (3.6, 1, -1) gives 3.6.
        /// </summary>
        static float Side(Vector3 v, float x = 0f) => Mathf.Max(Mathf.Abs(v.x - x), Mathf.Abs(v.z));

        // Fences are looked for only this near, so the measuring is quick.
        const string Near = "[1 - Pens]\nMax radius = 10\n";

        // A player that looks at nothing yet, and the fenced pens' signs measured.
        static Player Ready(World w, params Sign[] signs)
        {
            var p = w.Player(new Vector3(0f, 0f, -1f));
            foreach (Sign s in signs) w.Measured(s);
            return p;
        }

        static void Look(World w, Player p, Sign sign, float seconds = 0.5f)
        {
            // Null means looking at nothing; the run then lets the hover act for that many
            // seconds.
            p.m_hovering = sign != null ? sign.gameObject : null;
            w.Run(seconds);
        }

        [Fact]
        public void AFencedPenLookedAtShowsItsGreenBand()
        {
            var w = World.Start(Near);
            w.Fence(Vector3.zero, 8f);
            var sign = w.Sign(Vector3.zero, "Pen");
            var p = Ready(w, sign);
            // Neither a look with the console open nor a 0.3 s look followed by looking away
            // leaves an edge; the unbroken 0.5 s look further down does.
            global::Console.m_open = true;
            Look(w, p, sign, 1f);
            Assert.Null(One("sylero_pen_edge"));
            global::Console.m_open = false;
            Look(w, p, sign, 0.3f);
            Look(w, p, null, 0.5f);
            Assert.Null(One("sylero_pen_edge"));

            Look(w, p, sign);
            var parts = Kids("sylero_pen_edge").Select(c => c.name);
            Assert.Equal(new[] { "sylero_pen_band", "sylero_pen_band_through", "sylero_pen_floor" }, parts);
            var band = One("sylero_pen_band");
            // Along the fence (inner faces 4 m out), a little inside it.
            Assert.All(band.GetComponent<MeshFilter>().sharedMesh.vertices, v => Assert.InRange(Side(v), 3.4f, 3.9f));
            Assert.Equal(Green, Rgb("sylero_pen_band"));
            Assert.True(Colour(band).a > 0f);
            Assert.True(w.Logged("shown: fenced area 56 m²"));
        }

        [Fact]
        public void MarksLookLaysTheWardsTintedMarksAlongTheFence()
        {
            var w = World.Start(Near);
            w.Fence(Vector3.zero, 8f);
            var sign = w.Sign(Vector3.zero, "Pen");
            var p = Ready(w, sign);
            // With marks chosen, no edge object is made and the marks are children of the outline.
            PenPostsPlugin.EdgeLook.Value = EdgeStyle.Marks;
            Look(w, p, sign);
            Assert.Null(One("sylero_pen_edge"));
            var marks = Kids("sylero_pen_outline").Select(t => t.position).ToList();
            // A loop about 3.6 m out runs roughly 4 × 7.2 = 28.8 m, so marks near 1 m apart number
            // about 29.
            Assert.InRange(marks.Count, 26, 34);
            foreach (Vector3 m in marks)
            {
                Assert.InRange(Side(m), 3.4f, 4f);
                // Marks at m's own point are left out, so this is the gap to the nearest other
                // mark.
                Assert.InRange(marks.Where(o => o != m).Min(o => Vector3.Distance(o, m)), 0.6f, 1.3f);
            }
            // The ward's orange segment, tinted green.
            Color c = One("sylero_pen_outline").GetChild(0).GetComponent<MeshRenderer>().sharedMaterial.color;
            Assert.True(c.g > c.r && c.g > c.b);
            Assert.True(w.Logged("shown: fenced area 56 m²") && w.Logged("; marks."));
        }

        [Fact]
        public void RoundPenShowsTheRingAndBallAndSquarePenItsBand()
        {
            // No fences and no Max radius: round and square pens take their size from the sign
            // alone.
            var w = World.Start();
            var round = w.Sign(Vector3.zero, "Pen 6 round");
            var square = w.Sign(new Vector3(40f, 0f, 0f), "Pen 5 square");
            var p = Ready(w);
            Look(w, p, round);
            CircleProjector ring = Ring("sylero_pen_ring");
            Assert.Equal(6f, ring.m_radius);
            Assert.Equal("sylero_pen_ring_segment_green", ring.m_prefab.name);
            Assert.Equal(Vector3.one * 6f, One("sylero_pen_ball").localScale);
            Assert.Null(One("sylero_pen_edge"));
            Assert.True(w.Logged("shown: 6 m round"));

            // A square's number is half its side: 'Pen 5 square' at x 40 puts the band 5 m out and
            // logs 10 m.
            Look(w, p, square);
            var band = One("sylero_pen_band");
            Assert.All(band.GetComponent<MeshFilter>().sharedMesh.vertices, v => Assert.InRange(Side(v, 40f), 4.9f, 5.1f));
            // No floor for a sized square, and still only one ring in the scene after switching
            // pens.
            Assert.Null(One("sylero_pen_floor"));
            Assert.Single(All("sylero_pen_ring"));
            Assert.True(w.Logged("shown: 10 m square"));
        }

        [Fact]
        public void GapsGetRingsAndAnOpenFenceFallsBackGreyBlue()
        {
            var w = World.Start(Near);
            w.Fence(Vector3.zero, 8f, 0.5f);
            w.Fence(new Vector3(30f, 0f, 0f), 8f, 2f);
            var small = w.Sign(Vector3.zero, "Pen");
            var open = w.Sign(new Vector3(30f, 0f, 0f), "Pen");
            var p = Ready(w, small, open);
            Look(w, p, small);
            // The narrower gap keeps the pen green, with a yellow 'ignored' ring at the south
            // fence near z −4.
            Assert.Equal(Green, Rgb("sylero_pen_band"));
            CircleProjector gap = Ring("sylero_pen_gap_ignored");
            Assert.Equal("sylero_pen_ring_segment_yellow", gap.m_prefab.name);
            Assert.InRange(gap.transform.position.z, -4.5f, -3.5f);

            // The wider gap opens the fence: a grey-blue 10 m round, equal to Near's Max radius,
            // with a ring of AreaMarker segments at the opening near x 30.
            Look(w, p, open);
            Assert.Equal("sylero_pen_ring_segment_greyblue", Ring("sylero_pen_ring").m_prefab.name);
            Assert.Equal(GreyBlue, Rgb("sylero_pen_ball"));
            CircleProjector opening = Ring("sylero_pen_gap");
            Assert.Equal("AreaMarker_segment", opening.m_prefab.name);
            Assert.InRange(opening.transform.position.x, 29f, 31f);
            Assert.True(w.Logged("shown: 10 m round (fallback: open fence"));
        }

        [Fact]
        public void TheAreaFadesAndGoes()
        {
            var w = World.Start();
            PenPostsPlugin.ShowAreaSeconds.Value = 3f;
            var sign = w.Sign(Vector3.zero, "Pen 6 round");
            var p = Ready(w);
            Look(w, p, sign);
            Material ball = One("sylero_pen_ball").GetComponent<MeshRenderer>().sharedMaterial;
            // Half a second in, the ball is still fading in.
            Assert.InRange(ball.color.a, 0.001f, 0.08f);
            Look(w, p, sign);
            // After a full second of looking, its alpha has reached 0.09.
            Assert.Equal(0.09f, ball.color.a, 4);
            // Two seconds after looking away it is fading but still there; at 3.2 s, past the 3 s
            // set, ring and ball are both gone.
            Look(w, p, null, 2f);
            Assert.InRange(ball.color.a, 0.01f, 0.08f);
            Assert.NotNull(One("sylero_pen_ring"));
            w.Run(1.2f);
            Assert.Null(One("sylero_pen_ring"));
            Assert.Null(One("sylero_pen_ball"));

            Look(w, p, sign);
            Assert.NotNull(One("sylero_pen_ball"));
            // Destroying the sign clears its drawing within 0.02 s, without waiting out the fade.
            Object.Destroy(sign.gameObject);
            w.Run(0.02f);
            Assert.Null(One("sylero_pen_ball"));
            Assert.Null(One("sylero_pen_ring"));
        }

        [Fact]
        public void APenThatChangesWhileShownIsDrawnAgain()
        {
            var w = World.Start();
            var sign = w.Sign(Vector3.zero, "Pen 6 round");
            var p = Ready(w);
            Look(w, p, sign);
            // Looking away for 0.1 s keeps the drawing up, so the text change arrives while it is
            // shown.
            Look(w, p, null, 0.1f);
            sign.SetText("Pen 8 round");
            w.Run(0.1f);
            Assert.Equal(8f, Ring("sylero_pen_ring").m_radius);
            Assert.Equal(Vector3.one * 8f, One("sylero_pen_ball").localScale);
            Assert.True(w.Logged("shown: 8 m round"));
        }
    }
}
