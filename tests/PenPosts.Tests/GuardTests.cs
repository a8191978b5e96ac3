using HarmonyLib;
using HearthBelow.VoxelMagic;
using UnityEngine;
using Xunit;

namespace PenPosts.Tests
{
    public class GuardTests
    {
        /// <summary>
        /// The AI's private wander target, read to see where it chose to go.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Vector3> Target = AccessTools.FieldRefAccess<BaseAI, Vector3>("m_randomMoveTarget");

        // BaseAI.GetPatrolPoint, protected in the game.
        private delegate bool PatrolOf(BaseAI ai, out Vector3 point);
        /// <summary>
        /// An open delegate: the AI is the first argument and the point comes back through out.
        /// </summary>
        private static readonly PatrolOf Patrol = AccessTools.MethodDelegate<PatrolOf>(AccessTools.Method(typeof(BaseAI), "GetPatrolPoint"));

        // A fence 8 m across round the origin (inner faces at ±4, outer at ±4.2), its sign and the player, measured.
        private static Pen Fenced(World w)
        {
            w.Fence(Vector3.zero, 8f);
            w.Player(new Vector3(2f, 0f, 2f));
            Pen pen = w.Measured(w.Sign(Vector3.up, "Pen"));
            Assert.NotNull(pen.Shape);
            return pen;
        }

        // A cave over the origin: the floor at 0, rock from roof to roof + 2 (the land on top), the space under it dug.
        private static void Cave(World w, float roof)
        {
            w.Terrain(new Vector3(0f, roof + 1f, 0f), new Vector3(40f, 2f, 40f));
            VoxelWorld.Dig(new Bounds(new Vector3(0f, roof / 2f, 0f), new Vector3(24f, roof, 24f)));
        }

        private static Vector3 At(Component c) => c.transform.position;
        private static void Put(Component c, float x, float y, float z) => c.transform.position = new Vector3(x, y, z);

        [Fact]
        public void AnAnimalOutOfItsFenceIsPutBackUnlessItIsFree()
        {
            var w = World.Start();
            Pen pen = Fenced(w);
            var boar = w.Animal(w.Boar, new Vector3(1f, 0f, 1f));
            var near = w.Animal(w.Boar, new Vector3(-1f, 0f, 1f));
            var led = w.Animal(w.Boar, new Vector3(2f, 0f, 2f));
            var ridden = w.Animal(w.Boar, new Vector3(-2f, 0f, 2f));
            // Run first so each animal is seen inside its pen before it is moved out.
            w.Run(1f);
            led.GetComponent<MonsterAI>().SetFollowTarget(Player.m_localPlayer.gameObject);
            ridden.GetComponent<Tameable>().m_ridden = true;
            Put(boar, 1f, 0f, -6.2f);    // 2 m outside the fence
            Put(near, -1f, 0f, -5.2f);   // 1 m outside
            Put(led, 2f, 0f, 6.2f);
            Put(ridden, -2f, 0f, 6.2f);
            w.Run(1f);
            // 2 m out is put back, 1 m out is left, and a follower or ridden animal is free.
            Assert.True(pen.Shape.Contains(At(boar)));
            Assert.Equal(-5.2f, At(near).z, 3);
            Assert.Equal(6.2f, At(led).z, 3);
            Assert.Equal(6.2f, At(ridden).z, 3);
            Assert.True(w.Logged("free to go: it follows someone") && w.Logged("free to go: it carries a rider"));

            // Through a gate left open into the pen next to it: put back in its own.
            w.Fence(new Vector3(40f, 0f, 0f), 8f, 2f);
            // The gate in the south side and these three walls make a second pen that shares that
            // side.
            w.Door(new Vector3(40f, 0f, -4.1f));
            w.Wall(new Vector3(35.9f, 0f, -4.1f), new Vector3(35.9f, 0f, -12.3f));
            w.Wall(new Vector3(35.9f, 0f, -12.3f), new Vector3(44.1f, 0f, -12.3f));
            w.Wall(new Vector3(44.1f, 0f, -12.3f), new Vector3(44.1f, 0f, -4.1f));
            Pen own = w.Measured(w.Sign(new Vector3(40f, 1f, 0f), "Pen"));
            Pen next = w.Measured(w.Sign(new Vector3(40f, 1f, -8.2f), "Pen"));
            var gated = w.Animal(w.Boar, new Vector3(41f, 0f, 1f));
            // Run once so the boar is known in its own pen before it goes through the gate.
            w.Run(1f);
            Put(gated, 41f, 0f, -7f);
            w.Run(1f);
            Assert.True(next.Shape.Contains(new Vector3(41f, 0f, -7f)) && own.Shape.Contains(At(gated)));

            // Sunk into the floor (with Catch falling animals off, so that only the pen puts it back).
            PenPostsPlugin.CatchFalling.Value = false;
            Put(boar, 1f, -2f, 1f);
            w.Run(1f);
            // Back exactly where it stood inside.
            Assert.True(At(boar) == new Vector3(1f, 0f, 1f));

            PenPostsPlugin.KeepIn.Value = false;
            Put(boar, 1f, 0f, -6.2f);
            w.Run(1f);
            // With KeepIn off it stays out.
            Assert.Equal(-6.2f, At(boar).z, 3);
        }

        [Fact]
        public void OneStraightBackOutThreeTimesIsLeftAloneForTenMinutes()
        {
            var w = World.Start();
            Pen pen = Fenced(w);
            var boar = w.Animal(w.Boar, new Vector3(1f, 0f, 1f));
            w.Run(1f);
            // Put back the first three times; the fourth time it is left out.
            for (int i = 0; i < 4; i++)
            {
                Put(boar, 1f, 0f, -6.2f);
                w.Run(1f);
                Assert.Equal(i < 3, pen.Shape.Contains(At(boar)));
            }
            Assert.True(w.Logged("left alone for 10 minutes: it was straight back where it was taken from 3 times in a row"));
            // At 590 s, still inside the 10 minutes, it is still out; 15 s more passes them, and
            // it is put back.
            PlayerLoop.Run(590f, 1f);
            Assert.False(pen.Shape.Contains(At(boar)));
            PlayerLoop.Run(15f, 1f);
            Assert.True(pen.Shape.Contains(At(boar)));
        }

        [Fact]
        public void APigletBornOnTheOtherSideOfTheFenceIsPutInside()
        {
            var w = World.Start();
            Pen pen = Fenced(w);
            PenPostsPlugin.BornBeside.Value = false;
            var sow = w.Animal(w.Boar, new Vector3(0f, 0f, -3f));
            w.Animal(w.Boar, new Vector3(1f, 0f, -3f));
            sow.GetComponent<Tameable>().m_fedUntil = 1e9f;
            var proc = sow.GetComponent<Procreation>();
            // A 0.7 s interval lets breeding run within the 2 s. A cap of 3 with 2 boars allows
            // exactly one young.
            proc.m_updateInterval = 0.7f;
            proc.m_maxCreatures = 3;     // one young, born 2 m behind her: outside the fence
            w.Run(2f);
            var young = Character.GetAllCharacters().FindAll(c => c.name.StartsWith("Boar_piggy"));
            Assert.Single(young);
            Assert.True(pen.Shape.Contains(At(young[0])));
        }

        [Fact]
        public void AnAnimalFallenThroughTheGroundIsPutBackWhereItLastStood()
        {
            var w = World.Start();
            var fell = w.Animal(w.Boar, new Vector3(20f, 0f, 20f));
            var onFloor = w.Animal(w.Boar, new Vector3(30f, 0f, 20f));
            var inCave = w.Animal(w.Boar, new Vector3(50f, 0f, 20f));
            // A building piece with its top at y = -3 holds the second boar and the dug space
            // holds the third. The first has nothing under it.
            World.Box(new GameObject("floor"), new Vector3(30f, -3.1f, 20f), new Vector3(2f, 0.2f, 2f), "piece");
            VoxelWorld.Dig(new Bounds(new Vector3(50f, -3f, 20f), new Vector3(4f, 4f, 4f)));
            // Run first so each boar's last standing spot is known.
            w.Run(1f);
            Put(fell, 22f, -3f, 20f);
            Put(onFloor, 30f, -3f, 20f);
            Put(inCave, 50f, -3f, 20f);
            w.Run(1f);
            // Put back where it last stood, not straight up from where it fell.
            Assert.True(At(fell) == new Vector3(20f, 0f, 20f));
            Assert.Equal(-3f, At(onFloor).y);
            Assert.Equal(-3f, At(inCave).y);

            PenPostsPlugin.CatchFalling.Value = false;
            Put(fell, 22f, -3f, 20f);
            w.Run(1f);
            Assert.Equal(-3f, At(fell).y);
        }

        [Fact]
        public void AnimalsOfACavePenStayInTheCave()
        {
            var w = World.Start();
            Cave(w, 5f);
            Pen pen = Fenced(w);
            Assert.True(pen.Cave);
            var boar = w.Animal(w.Boar, new Vector3(1f, 0f, 1f));
            var drake = w.Animal(w.Drake, new Vector3(-1f, 2f, -1f));
            // A short move interval makes each pick a wander target within the 1 s run.
            boar.GetComponent<BaseAI>().m_randomMoveInterval = drake.GetComponent<BaseAI>().m_randomMoveInterval = 0.1f;
            w.Run(1f);
            // They wander on the pen's floor (the game's own spots are on the land on top, at 7).
            Vector3 walk = Target(boar.GetComponent<BaseAI>()), fly = Target(drake.GetComponent<BaseAI>());
            Assert.True(pen.Shape.FloorAt(walk, out float f) && walk.y == f);
            Assert.True(pen.Shape.FloorAt(fly, out f) && fly.y >= f + 1f && fly.y <= f + 2f);

            // Room by cave walls: 2 m outside stays, 4 m is put back; off, 2 m is put back.
            Put(boar, 1f, 0f, -6.2f);
            w.Run(1f);
            Assert.Equal(-6.2f, At(boar).z, 3);
            Put(boar, 1f, 0f, -8.2f);
            w.Run(1f);
            Assert.True(pen.Shape.Contains(At(boar)) && w.Logged("Where Boar got out of cave pen"));
            // With CaveRoom off the same 2 m is put back, as in an open pen.
            PenPostsPlugin.CaveRoom.Value = false;
            Put(boar, 1f, 0f, -6.2f);
            w.Run(1f);
            Assert.True(pen.Shape.Contains(At(boar)));

            // A flyer 7 m over the floor got out: put back, and the log says where it got out.
            Put(drake, -1f, 7f, -1f);
            w.Run(1f);
            Assert.True(pen.Shape.Contains(At(drake)));
            Assert.True(w.Logged("Where Drake got out of cave pen"));
            // Its head in the rock (over 5): moved down out of it before Hearth Below's check, not far.
            Put(drake, -1f, 4.4f, -1f);
            // One frame only, so the move must come before the check, not over later frames.
            PlayerLoop.Frame();
            Assert.InRange(At(drake).y, 1.9f, 4f);
        }

        [Fact]
        public void AnAnimalUpThroughItsCaveRoofIsPutBackOnTheFloor()
        {
            var w = World.Start();
            Cave(w, 5f);
            Fenced(w);
            var boar = w.Animal(w.Boar, new Vector3(1f, 0f, 1f));
            var walker = w.Animal(w.Boar, new Vector3(-1f, 0f, -1f));
            w.Run(1f);
            // Up beside the pen onto the land on top, then along it over the pen: nothing solid on its way.
            Put(walker, 1f, 7f, 6f);
            // A boar first seen on the land on top is never put down into the pen.
            var stranger = w.Animal(w.Boar, new Vector3(-1f, 7f, 1f));
            w.Run(1f);
            Put(walker, 1f, 7f, 2f);
            // Up through the rock: put back, three times; the fourth time in two minutes it's left alone.
            for (int i = 0; i < 4; i++)
            {
                Put(boar, 1f, 7f, 1f);
                w.Run(1f);
                // Put back down to the floor at 0 three times; the fourth stays at 7.
                Assert.Equal(i < 3 ? 0f : 7f, At(boar).y, 3);
            }
            Assert.True(w.Logged("got up over the roof of its pen") && w.Logged("4 times in 2 minutes, so it's left alone for 10 minutes"));
            Assert.True(At(walker) == new Vector3(1f, 7f, 2f));
            Assert.True(At(stranger) == new Vector3(-1f, 7f, 1f));
            Assert.True(w.Logged("wasn't seen inside that pen"));
        }

        [Fact]
        public void WithRoofOverDugInPensABoarUpThroughTheCeilingIsPutBack()
        {
            var w = World.Start();
            PenPostsPlugin.BasementRoof.Value = true;
            // Earth 3 m high on all four sides makes the pen dug in. The ceiling piece's underside
            // is at 3.
            foreach (float s in new[] { 8f, -8f })
            {
                w.Terrain(new Vector3(s, 1.5f, 0f), new Vector3(7.6f, 3f, 24f));
                w.Terrain(new Vector3(0f, 1.5f, s), new Vector3(24f, 3f, 7.6f));
            }
            World.Box(new GameObject("ceiling"), new Vector3(0f, 3.1f, 0f), new Vector3(9f, 0.2f, 9f), "piece");
            Fenced(w);
            var boar = w.Animal(w.Boar, new Vector3(1f, 0f, 1f));
            w.Run(1f);
            // 3.2 is over the ceiling and so out of the pen, and it is put back down to 0 while
            // BasementRoof is on.
            Put(boar, 1f, 3.2f, 1f);
            w.Run(1f);
            Assert.Equal(0f, At(boar).y, 3);
            PenPostsPlugin.BasementRoof.Value = false;
            Put(boar, 1f, 3.2f, 1f);
            w.Run(1f);
            Assert.Equal(3.2f, At(boar).y, 3);
        }

        [Fact]
        public void AFlyerIsLeashedToThePenItIsOver()
        {
            var w = World.Start();
            var player = w.Player(new Vector3(0f, 0f, -30f));
            w.Sign(Vector3.up, "Pen 10 round");
            w.Sign(new Vector3(40f, 1f, 40f), "Pen 5 round");
            // The drake starts 9 m out in the 10 m round pen.
            var drake = w.Animal(w.Drake, new Vector3(9f, 3f, 0f));
            var ai = drake.GetComponent<MonsterAI>();
            ai.m_randomMoveInterval = 0.1f;
            w.Run(1f);
            Vector3 t = Target(ai);
            Assert.True(t.x * t.x + t.z * t.z <= 16.01f);   // round the pen's middle, not round where it is
            Put(drake, 25f, 3f, 0f);                         // 5 m past its leash: turns back, not snatched
            w.Run(1f);
            Assert.Equal(25f, At(drake).x);
            ai.SetAlerted(true);
            Put(drake, 80f, 3f, 0f);                         // 60 m past it, fighting
            w.Run(1f);
            Assert.Equal(80f, At(drake).x);
            ai.SetAlerted(false);
            w.Run(1f);
            // Once calm it is put back within the pen's 10 m.
            Assert.True(new Vector3(At(drake).x, 0f, At(drake).z).magnitude <= 10f);

            ai.SetFollowTarget(player.gameObject);
            Put(drake, 80f, 3f, 0f);
            w.Run(1f);
            Assert.Equal(80f, At(drake).x);
            // While following it has no patrol point.
            Assert.False(Patrol(ai, out _));
            Put(drake, 41f, 3f, 40f);                        // stops following over the other pen
            ai.SetFollowTarget(null);
            w.Run(1f);
            // It stopped following over the other pen, so that pen's middle is now its patrol
            // point.
            Assert.True(Patrol(ai, out Vector3 p) && p.x == 40f && p.z == 40f);

            // A long pen (40 by 4 m): 60 m off its long side is far past the leash, though not far past its middle less its reach.
            w.Wall(new Vector3(-20.1f, 0f, 97.9f), new Vector3(20.1f, 0f, 97.9f));
            // Walls at x ±20.1 and z 97.9 to 102.1 make a 40 by 4 m pen.
            w.Wall(new Vector3(20.1f, 0f, 97.9f), new Vector3(20.1f, 0f, 102.1f));
            w.Wall(new Vector3(20.1f, 0f, 102.1f), new Vector3(-20.1f, 0f, 102.1f));
            w.Wall(new Vector3(-20.1f, 0f, 102.1f), new Vector3(-20.1f, 0f, 97.9f));
            Pen pen = w.Measured(w.Sign(new Vector3(15f, 1f, 100f), "Pen"));
            Put(drake, 15f, 3f, 100f);
            w.Run(1f);
            // About 60 m off the long side; the drake must be back on the floor.
            Put(drake, 15f, 3f, 162.5f);
            w.Run(1f);
            Assert.True(pen.Shape.FloorAt(At(drake), out _));
        }
    }
}
