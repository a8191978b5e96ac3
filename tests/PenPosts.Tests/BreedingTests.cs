/*
 * Tests how PenPosts sets breeding by pen: Procreation counts only the animals inside its sign's
 * measured pen, caps each kind from the sign's words, lets hens count chicks rather than eggs,
 * sizes round and square pens from the sign alone, picks the birth spot, and makes LetMeTameYou's
 * hover count agree. Each test builds a World with fed animals through Pet, calls Procreate and
 * counts the young with Live. Context.Current is checked null afterwards, so no counting state
 * outlives a birth, even one whose count threw. The last test calls PenText and BirthSpot
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LetMeTameYou;
using UnityEngine;
using Xunit;

namespace PenPosts.Tests
{
    public class BreedingTests
    {
        const string Small = "[1 - Pens]\nMax radius = 8\n";   // a small grid: fences measure in a game second

        // A fed animal at x, z (y up) facing yaw degrees, so the game's birth spot is 2 m behind it.
        static Procreation Pet(World w, GameObject kind, float x, float z, float yaw = 0f, float y = 0f, bool tamed = true)
        {
            var c = w.Animal(kind, new Vector3(x, y, z), tamed);
            c.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // Fed for 10,000 s of game time, so hunger never stops Procreate during a test.
            c.GetComponent<Tameable>().m_fedUntil = Time.time + 1e4f;
            return c.GetComponent<Procreation>();
        }

        /// <summary>
        /// Instantiated objects carry Unity's '(Clone)' suffix, so the prefab itself is never
        /// counted; each result is a position.
        /// </summary>
        static List<Vector3> Live(GameObject kind) => UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
            .Where(v => v.name == kind.name + "(Clone)").Select(v => v.transform.position).ToList();

        /// <summary>
        /// Used as a Harmony prefix: it runs before GetNrOfInstances and throws, so the count
        /// fails.
        /// </summary>
        static void Throw() => throw new InvalidOperationException("count failed");

        [Fact]
        public void APenBreedsUpToItsCapCountingOnlyItsOwnAnimals()
        {
            var w = World.Start(Small);
            // Two 6 m fences side by side, each sign asking for 3 boars; the player stands south
            // of both.
            w.Fence(Vector3.zero, 6f);
            w.Fence(new Vector3(7f, 0f, 0f), 6f);
            var sign = w.Sign(new Vector3(0f, 0f, 2f), "Pen Boar 3");
            w.Sign(new Vector3(7f, 0f, 2f), "Pen Boar 3");
            w.Player(new Vector3(0f, 0f, -8f));
            var mother = Pet(w, w.Boar, -1f, 0f);
            var third = Pet(w, w.Boar, 0f, 0.5f);
            Pet(w, w.Boar, 1f, 0f);
            foreach (float x in new[] { 6f, 7f, 8f }) Pet(w, w.Boar, x, 0f);          // the next pen's
            // Two untamed boars south of the pen, outside it but near her.
            Pet(w, w.Boar, 0f, -5f, tamed: false); Pet(w, w.Boar, 1f, -5f, tamed: false);
            Pen pen = w.Measured(sign);
            // Three tamed boars inside reach the sign's 3, so nothing is born.
            mother.Procreate();
            Assert.Empty(Live(w.Piggy));
            UnityEngine.Object.Destroy(third.gameObject);
            mother.Procreate();                          // 2 of 3 here; the game counts 7 around her
            // The one piggy lands inside the measured pen.
            Assert.True(PenRegistry.Inside(pen, Assert.Single(Live(w.Piggy))));
            // m_maxCreatures reads 4 after the birth, and the throwing count below must leave it
            // at that.
            Assert.Equal(4, mother.m_maxCreatures);
            // The failing count must reach the caller; the finally unpatches it so later tests
            // count normally.
            var h = new Harmony("tests.breeding.throw");
            var count = AccessTools.Method(typeof(SpawnSystem), nameof(SpawnSystem.GetNrOfInstances));
            h.Patch(count, prefix: new HarmonyMethod(typeof(BreedingTests), nameof(Throw)));
            try { Assert.Throws<InvalidOperationException>(() => mother.Procreate()); }
            finally { h.Unpatch(count, HarmonyPatchType.Prefix, h.Id); }
            Assert.Equal(4, mother.m_maxCreatures);
            // No pen context is left behind by the throw.
            Assert.Null(Context.Current);
        }

        [Fact]
        public void EachKindBreedsUpToItsCapOnTheSign()
        {
            var w = World.Start(Small);
            w.Fence(Vector3.zero, 6f);
            w.Fence(new Vector3(10f, 0f, 0f), 6f);
            // The first sign asks for 2 boars and caps other kinds at 4; the second asks for 2
            // boars with no cap.
            var capped = w.Sign(new Vector3(0f, 0f, 2f), "Pen 6 Boar 2 cap 4");
            var free = w.Sign(new Vector3(10f, 0f, 2f), "Pen Boar 2");
            w.Player(new Vector3(5f, 0f, -8f));
            // Two boars meet the sign's 2; the first wolf faces yaw 180, so her birth spot 2 m
            // behind her is at z 1, inside the pen.
            var boar = Pet(w, w.Boar, -1f, 1f); Pet(w, w.Boar, 0f, 1f);
            var wolf = Pet(w, w.Wolf, -1f, -1f, 180f); Pet(w, w.Wolf, 0f, -1f); Pet(w, w.Wolf, 1f, -1f);
            // Her own cap is lowered to 2, so the sign's 4 has to win.
            wolf.m_maxCreatures = 2;
            var wolf2 = Pet(w, w.Wolf, 9f, 0f); Pet(w, w.Wolf, 10f, 0f); Pet(w, w.Wolf, 11f, 0f);
            w.Measured(capped); w.Measured(free);
            // 2 of 2 boars: none born.
            boar.Procreate();
            Assert.Empty(Live(w.Piggy));
            wolf.Procreate(); wolf.Procreate();          // the sign's 4, over the wolf's own 2
            Assert.Single(Live(w.WolfCub));
            wolf2.Procreate(); wolf2.Procreate();        // Pen cap 0: the wolf's own 4
            // 3 of 4 wolves gives one cub, then 4 of 4 gives none: two cubs in all.
            Assert.Equal(2, Live(w.WolfCub).Count);
            Assert.True(w.Logged("Boar (Boar) breeds up to 2 there"));
            Assert.True(w.Logged("so it breeds up to 4 (the sign's cap"));
            Assert.True(w.Logged("so it breeds up to its own cap (4"));
            // a kind named as the game shows it, without its spaces, by its prefab, by its young
            var names = new[] { "Seeker Soldier 5", "SeekerSoldier 6", "SeekerBrute 7", "Piggy 3" };
            // Pens 10 m apart from x 30, each 3 m round: three SeekerBrute mothers, then a Boar
            // whose sign names only its young.
            for (int i = 0; i < names.Length; i++)
            {
                w.Sign(new Vector3(30f + 10f * i, 0f, 0f), "Pen 3 round " + names[i]);
                Pet(w, i < 3 ? w.SeekerBrute : w.Boar, 30f + 10f * i, 1f).Procreate();
            }
            foreach (string told in new[] { "Seeker Soldier (SeekerBrute) breeds up to 5 there", "Seeker Soldier (SeekerBrute) breeds up to 6 there",
                "Seeker Soldier (SeekerBrute) breeds up to 7 there", "Boar (Boar) breeds up to 3 there" })
                Assert.True(w.Logged(told), told);
        }

        [Fact]
        public void HensCountTheirChicksNotTheirEggs()
        {
            var w = World.Start();
            // A 4 m round pen centred at z 3: both hens and both eggs, about 2.2 m from its
            // middle, are inside; the chicken 5 m away is not.
            w.Sign(new Vector3(0f, 0f, 3f), "Pen 4 round Hen 3");
            var hen = Pet(w, w.Hen, -0.5f, 0f); Pet(w, w.Hen, 0.5f, 0f);
            UnityEngine.Object.Instantiate(w.Egg, new Vector3(1f, 0f, 1f), Quaternion.identity);
            UnityEngine.Object.Instantiate(w.Egg, new Vector3(-1f, 0f, 1f), Quaternion.identity);
            w.Animal(w.Chicken, new Vector3(0f, 0f, 8f));             // outside the pen
            PenPostsPlugin.YoungNotEggs.Value = false;
            hen.Procreate();                             // 2 hens and 2 eggs
            // 4 of 3, so no new egg.
            Assert.Equal(2, Live(w.Egg).Count);
            PenPostsPlugin.YoungNotEggs.Value = true;
            hen.Procreate();                             // 2 hens, no chick inside
            // Counting young only, 2 of 3 lets her lay a third egg.
            Assert.Equal(3, Live(w.Egg).Count);
            w.Animal(w.Chicken, new Vector3(0f, 0f, 2f));
            hen.Procreate();                             // 2 hens and a chick
            // A chick inside makes 3 of 3, so no more eggs.
            Assert.Equal(3, Live(w.Egg).Count);
        }

        [Fact]
        public void RoundAndSquarePensCountInsideThemOthersByTheGame()
        {
            var w = World.Start();
            // No fences: each pen is the sign's circle, or its square of half-side 5.
            w.Sign(new Vector3(-40f, 0f, 0f), "Pen 5 round");
            var round = Pet(w, w.Boar, -40.5f, 0f); Pet(w, w.Boar, -39.5f, 0f); Pet(w, w.Boar, -40f, 4.5f);
            Pet(w, w.Boar, -40f, 5.5f); Pet(w, w.Boar, -40f, -5.5f);            // just outside the circle
            w.Sign(new Vector3(40f, 0f, 0f), "Pen 5 square");
            var square = Pet(w, w.Boar, 39.5f, 0f); Pet(w, w.Boar, 40.5f, 0f); Pet(w, w.Boar, 44f, 4f);   // a corner: in the square only
            Pet(w, w.Boar, 40f, -6f); Pet(w, w.Boar, 46f, 0f);                  // outside the square
            // Boars with no sign near them, one untamed, so the game's own count applies.
            var loose = Pet(w, w.Boar, 0f, 40f); Pet(w, w.Boar, 1f, 40f); Pet(w, w.Boar, 0f, 47f, tamed: false);
            foreach (var mother in new[] { round, square, loose }) { mother.Procreate(); mother.Procreate(); }
            Assert.Single(Live(w.Piggy), p => p.x < -20f);                      // 3 (the game's 5), then 4
            Assert.Single(Live(w.Piggy), p => p.x > 20f);                       // 3 with the corner, then 4
            Assert.Single(Live(w.Piggy), p => p.z > 20f);                       // the game's 3, then 4
            // A fence and sign placed but not measured: this pen does not count yet.
            w.Fence(new Vector3(0f, 0f, -40f), 6f);
            w.Sign(new Vector3(0f, 0f, -38f), "Pen Boar 2");
            var early = Pet(w, w.Boar, 0f, -40f); Pet(w, w.Boar, 1f, -40f);
            early.Procreate();                           // not measured yet: the game's 2 of 4
            Assert.Single(Live(w.Piggy), p => p.z < -20f);
            Assert.True(w.Logged("before its fence was measured"));
        }

        [Fact]
        public void TheYoungIsBornOnTheMothersSideOnAFloor()
        {
            var w = World.Start(Small);
            // A 6 m fence; the player stands outside it to the south.
            w.Fence(Vector3.zero, 6f);
            var sign = w.Sign(new Vector3(0f, 0f, 2f), "Pen");
            w.Player(new Vector3(0f, 0f, -8f));
            var walled = Pet(w, w.Boar, 0f, -2.3f); Pet(w, w.Boar, 1f, -2.3f);  // her spot is past the south wall
            Pen pen = w.Measured(sign);
            walled.Procreate();
            var young = Assert.Single(Live(w.Piggy));
            // Her spot at z −4.3 lies past the south wall, so the young is born back inside
            // instead.
            Assert.True(young.z > -3f && PenRegistry.Inside(pen, young), young.ToString());
            w.Sign(new Vector3(20f, 0f, 0f), "Pen 3 round");
            var edge = Pet(w, w.Boar, 22f, 0f, yaw: -90f); Pet(w, w.Boar, 22f, 1f);   // her spot is 4 m out, no wall
            edge.Procreate();
            // With no wall in the way, the young is still kept within the 3 m circle.
            Assert.Single(Live(w.Piggy), p => p.z < 10f && p.x > 10f && (p - new Vector3(20f, 0f, 0f)).magnitude <= 3f);
            w.Wall(new Vector3(18f, 0f, 20f), new Vector3(22f, 0f, 20f));       // a wall out of any pen, 0.6 m behind her
            var by = Pet(w, w.Boar, 20f, 20.7f); Pet(w, w.Boar, 21f, 20.7f);
            by.Procreate();
            // Born on her side of the wall, north of z 20.1, and not at her spot at z 18.7 behind
            // it.
            Assert.Single(Live(w.Piggy), p => p.z > 20.1f);
            // A 4 × 3 × 4 block centred at y 1.5 has its top at 3 and ends at z −2, so her spot at
            // z −3.5 is off its edge.
            w.Terrain(new Vector3(40f, 1.5f, 0f), new Vector3(4f, 3f, 4f));   // a ledge 3 m up
            var ledge = Pet(w, w.Boar, 40f, -1.5f, y: 3f); Pet(w, w.Boar, 41f, -1.5f, y: 3f);
            ledge.Procreate();
            // Born exactly where she stands, on the ledge.
            Assert.Single(Live(w.Piggy), p => p == new Vector3(40f, 3f, -1.5f));
            // Drakes are given the piggy as their young; though the mothers are 5 m up, the young
            // lands on the ground below y 0.5.
            w.Drake.GetComponent<Procreation>().m_offspring = w.Piggy;
            var flyer = Pet(w, w.Drake, 0f, 40f, y: 5f); Pet(w, w.Drake, 1f, 40f, y: 5f);
            flyer.Procreate();
            Assert.Single(Live(w.Piggy), p => p.z > 30f && p.y < 0.5f);
            // With BornBeside off, the game's own spot 2 m behind her, at z −4.3, is used as it
            // is.
            PenPostsPlugin.BornBeside.Value = false;
            walled.Procreate();
            Assert.Single(Live(w.Piggy), p => Mathf.Abs(p.z + 4.3f) < 0.01f);
        }

        [Fact]
        public void LetMeTameYouCountsThePenLikeTheCap()
        {
            var w = World.Start();
            // A square of half-side 4 around z 2: two tamed boars are in, one boar to the south
            // and an untamed one to the east are out.
            w.Sign(new Vector3(0f, 0f, 2f), "Pen 4 square");
            var boar = Pet(w, w.Boar, 0f, 0f); Pet(w, w.Boar, 1f, 0f);
            Pet(w, w.Boar, 0f, -6f); Pet(w, w.Boar, 6f, 0f, tamed: false);
            // The hover count is the pen's 2, not every boar within the check range.
            Assert.Equal(2, BetterTameHover.getInstNum(boar));
            Assert.Null(Context.Current);
        }

        [Fact]
        public void SignWordsAndBirthLooksFollowTheirRules()
        {
            Func<string, bool> known = n => new[] { "boar", "wolf", "seeker", "seekersoldier", "seekerbrute" }.Contains(PenText.NameKey(n));
            string Read(string words, Func<string, bool> names = null, bool share = false)
            {
                var c = PenText.Parse(words, names, share);
                // Kinds with their numbers, then the cap, then the title, so each reading compares
                // as one line.
                return string.Join(", ", c.Kinds.Select(k => k.Key + " " + k.Value)) + " / " + c.Cap + " / " + c.Title;
            }
            // Plural words read as singular, a number over 999 reads as 999, 'cap 0' reads as cap
            // 1, and the leftover word is the title.
            Assert.Equal("wolf 3, boar 999 / 1 / home", Read("3 wolves boars 5000 cap 0 home"));
            // Without known names only the word beside the number is the kind; with them, a known
            // two-word name is taken whole.
            Assert.Equal("soldier 6 / 0 / Seeker", Read("Seeker Soldier 6"));
            Assert.Equal("seeker soldier 6 / 0 / seeker soldier", Read("Seeker Soldier 6", known));
            // With sharing, every kind before a number takes it; without, only the last does and
            // the other words go to the title.
            Assert.Equal("seekerbrute 6, boar 6 / 0 / basement", Read("basement SeekerBrute Boar 6", known, true));
            Assert.Equal("boar 6 / 0 / basement SeekerBrute", Read("basement SeekerBrute Boar 6", known, false));
            // A number before a list of kinds applies to each of them, and the kinds become the
            // title.
            Assert.Equal("boar 8, wolf 8 / 0 / boar, wolf", Read("8 boars and wolves", known, true));
            // -ves becomes f, -es is dropped after x or ch, words ending in ss or us are kept, and
            // a plain s is dropped.
            Assert.Equal(new[] { "wolf", "box", "peach", "boss", "bus", "hen" },
                new[] { "Wolves", "boxes", "peaches", "boss", "bus", "hens" }.Select(PenText.Singular));
            var caps = PenText.Parse("Piggy 2 Wolf 3 Boar 5");
            // A plural finds its kind; any word of a name matches when there are no known names,
            // but only the whole name when there are; young names are tried after the animal's
            // own.
            Assert.Equal(3, PenText.KindCap(caps, "Wolves"));
            Assert.Equal(3, PenText.KindCap(caps, null, new[] { "Timber Wolf" }, null));      // a word of the name
            Assert.Equal(0, PenText.KindCap(caps, known, new[] { "Timber Wolf" }, null));     // a known name matches whole only
            Assert.Equal(2, PenText.KindCap(caps, known, new[] { "Hog" }, new[] { "Piggy", "Boar_piggy" }));
            Assert.Equal(5, PenText.KindCap(caps, known, new[] { "Boar" }, new[] { "Piggy" })); // its own name first
            // DropLook's return and top in five cases: −1 comes back when both flags are set, or
            // with only the first set when the last argument is NaN.
            Assert.Equal(2.5f, BirthSpot.DropLook(false, false, 0f, float.NaN, out float top));
            Assert.Equal(1f, top);
            Assert.Equal(-1f, BirthSpot.DropLook(true, true, 5f, 0f, out _));
            Assert.Equal(-1f, BirthSpot.DropLook(true, false, 5f, float.NaN, out top));
            Assert.Equal(0.3f, top);
            Assert.Equal(6.8f, BirthSpot.DropLook(true, false, 5f, 0f, out _), 4);
            Assert.Equal(2.5f, BirthSpot.DropLook(true, false, 0.5f, 0f, out _));
        }
    }
}
