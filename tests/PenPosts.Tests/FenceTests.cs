/*
 * Checks how a sign measures the fence round it. Pen builds a 10 m fence at the origin, with an
 * optional gap on its south side, then the sign and the player. Area pulls the whole number of
 * square metres out of the sign's hover text. The cases cover: area and animal counts, gaps that
 * are shut by doors, ignored or left open, measuring again after a piece is lost, signs that name
 * their own shape, floor levels, and the edge loops drawn round the pen.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace PenPosts.Tests
{
    public class FenceTests
    {
        // A 10 m fence round the origin, its sign in the middle, the player near; the fence's pieces.
        private static World Pen(out Sign sign, out System.Collections.Generic.List<GameObject> pieces, float gap = 0f, string text = "Pen")
        {
            var w = World.Start();
            // The gap width goes to Fence. The returned pieces let a case pick out parts of the
            // fence.
            pieces = w.Fence(Vector3.zero, 10f, gap);
            sign = w.Sign(Vector3.zero, text);
            w.Player(new Vector3(0f, 0f, -8f), sign);
            return w;
        }

        private static float Area(string hover)
        {
            // Only the digits are captured, so "fenced area, 96 m²" gives 96.
            var m = Regex.Match(hover, @"fenced area, (\d+) m²");
            // The hover text is the failure message, so a failed match shows what was said.
            Assert.True(m.Success, hover);
            return float.Parse(m.Groups[1].Value);
        }

        [Fact]
        public void AClosedFenceIsMeasuredAndCountsTheAnimalsInsideIt()
        {
            var w = Pen(out Sign sign, out _);
            w.Animal(w.Boar, new Vector3(2f, 0f, 2f));
            w.Animal(w.Boar, new Vector3(-3f, 0f, -1f));
            // With half the fence at 5 m, z = 6 is outside it, so only two boars are counted.
            w.Animal(w.Boar, new Vector3(0f, 0f, 6f));
            Pen pen = w.Measured(sign, 4f);
            Assert.NotNull(pen.Shape);
            string hover = w.Hover(sign);
            // A 10 m square is 100 m². The range allows for the fence's own thickness and how
            // finely the area is measured.
            Assert.InRange(Area(hover), 85f, 110f);
            Assert.Contains("Inside: Boar 2", hover);
        }

        [Theory]
        [InlineData(2f, true, "fenced area, ")]
        [InlineData(0.5f, false, "small gap 5 m south of the sign ignored")]
        [InlineData(2f, false, "m radius (open fence: ")]
        public void AGapIsShutByADoorIgnoredWhenSmallAndOpensTheFenceWhenWide(float gap, bool door, string said)
        {
            var w = Pen(out Sign sign, out _, gap);
            // The door is put at z = −5.1, where the south gap lies.
            if (door) w.Door(new Vector3(0f, 0f, -5.1f));
            Pen pen = w.Measured(sign, 4f);
            Assert.True(pen.Measured);
            string hover = w.Hover(sign);
            Assert.Contains(said, hover);
            // Only a wide gap with no door leaves the pen without a shape. Every other case must
            // still report an area.
            if (gap > 1f && !door)
            {
                Assert.Null(pen.Shape);
                // The width must be one digit with one decimal, as in "2.0 m gap".
                Assert.Matches(@"open fence: \d\.\d m gap .*, marked orange", hover);
                Assert.Contains(pen.Gaps, g => !g.Plugged);
            }
            else Area(hover);
        }

        [Fact]
        public void AFencePieceLostMakesThePenMeasuredAgain()
        {
            var w = Pen(out Sign sign, out _, 2f);
            // The wall spans x from −1.2 to 1.2 at z = −5.1 and closes the 2 m gap.
            var plug = w.Wall(new Vector3(-1.2f, 0f, -5.1f), new Vector3(1.2f, 0f, -5.1f));
            Pen pen = w.Measured(sign, 4f);
            Area(w.Hover(sign));
            Object.Destroy(plug);
            // Six seconds give the pen time to notice the lost piece and measure again.
            w.Run(6f);
            Assert.Null(pen.Shape);
            string hover = w.Hover(sign);
            Assert.DoesNotContain("fenced area", hover);
            Assert.Contains("open fence: ", hover);
        }

        [Theory]
        [InlineData("Pen round")]
        public void ASignThatNamesItsShapeIsNotMeasured(string text)
        {
            var w = Pen(out Sign sign, out _, 0f, text);
            w.Run(1f);
            // The sign is parsed directly. Because it names its shape ("round"), it is neither
            // measured nor reported as measuring.
            Pen pen = PenRegistry.ParseSign(sign);
            Assert.False(pen.Measured);
            Assert.Null(pen.Shape);
            string hover = w.Hover(sign);
            Assert.DoesNotContain("fenced area", hover);
            Assert.DoesNotContain("measuring", hover);
        }

        [Fact]
        public void ContainsKeepsToTheFloorLevelOfEachCell()
        {
            var w = Pen(out Sign sign, out _);
            // The box is 1 m tall and centred at y = 0, so its top is at 0.5 and the floor of that
            // cell rises.
            w.Terrain(new Vector3(3f, 0f, 3f), new Vector3(2f, 1f, 2f));   // a step up to y = 0.5
            PenShape shape = w.Measured(sign, 4f).Shape;
            Assert.True(shape.Contains(new Vector3(-2f, 0f, 0f)));
            // On floor 0, heights −0.8 and 5.5 are inside and −1.3 and 6.5 are outside. The band
            // is measured from each cell's own floor.
            Assert.True(shape.Contains(new Vector3(-2f, -0.8f, 0f)));
            Assert.True(shape.Contains(new Vector3(-2f, 5.5f, 0f)));
            Assert.False(shape.Contains(new Vector3(-2f, -1.3f, 0f)));
            Assert.False(shape.Contains(new Vector3(-2f, 6.5f, 0f)));
            Assert.False(shape.Contains(new Vector3(6f, 0f, 0f)));
            Assert.True(shape.FloorAt(new Vector3(3f, 0f, 3f), out float top));
            Assert.Equal(0.5f, top, 2);
            // On the step at 0.5, y = 6.3 is 5.8 m up and inside, while −0.7 is 1.2 m down and
            // outside.
            Assert.True(shape.Contains(new Vector3(3f, 6.3f, 3f)));
            Assert.False(shape.Contains(new Vector3(3f, -0.7f, 3f)));
        }

        [Fact]
        public void EdgeLoopsTraceTheFenceAndAHoleInThePen()
        {
            var w = Pen(out Sign sign, out _);
            // A 2 m fence inside the pen cuts a hole in its area round (2, 2).
            w.Fence(new Vector3(2f, 0f, 2f), 2f);
            PenShape shape = w.Measured(sign, 4f).Shape;
            var loops = shape.EdgeLoops(0.3f, 0.5f);
            Assert.Equal(2, loops.Count);
            var outer = loops.Find(l => !l.Hole);
            var hole = loops.Find(l => l.Hole);
            Assert.NotNull(outer);
            Assert.NotNull(hole);
            // The outer fence is 40 m round. The loop is moved in from it, so its length is
            // allowed from 34 m up to 42 m.
            Assert.InRange(outer.Length, 34f, 42f);
            Assert.InRange(hole.Length, 9f, 16f);
            foreach (var loop in loops)
            {
                for (int k = 0; k < loop.Points.Count; k++)
                {
                    // The modulo wraps the last point to the first, so the closing segment is
                    // checked too.
                    Vector3 p = loop.Points[k], q = loop.Points[(k + 1) % loop.Points.Count];
                    Assert.True(shape.Contains(p), $"{p} is not moved in");
                    Assert.Equal(0f, p.y, 2);
                    Assert.InRange(Vector3.Distance(p, q), 0.3f, 0.75f);
                }
            }
            foreach (Vector3 p in hole.Points)
                Assert.InRange(Mathf.Max(Mathf.Abs(p.x - 2f), Mathf.Abs(p.z - 2f)), 1.1f, 2.2f);
        }
    }
}
