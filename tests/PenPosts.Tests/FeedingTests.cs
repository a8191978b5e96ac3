/*
 * Checks when a tamed boar eats food dropped beside it, depending on how full its pen is, what
 * state the boar is in, and two settings. PenWorld builds a measured pen that already holds one
 * fed boar. Case adds a hungry boar, lets it change, drops food next to it, runs frames and then
 * removes the boar. Each case is therefore judged against the same pen and the same crowd.
 */
using System;
using HerdBellMod;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PenPosts.Tests
{
    public class FeedingTests
    {
        /// <summary>
        /// InPen lies inside the 12 m fence round the origin. Outside, at x = 60, is far from any
        /// pen.
        /// </summary>
        static readonly Vector3 InPen = new Vector3(0f, 0f, -3f), Outside = new Vector3(60f, 0f, 0f);

        // A measured pen "Pen Boar 2" (12 m fence) holding one fed boar; the filler.
        static World PenWorld(out Character filler)
        {
            var w = World.Start();
            w.Fence(Vector3.zero, 12f);
            var sign = w.Sign(new Vector3(0f, 0f, 3f), "Pen Boar 2");
            w.Player(new Vector3(0f, 0f, 2f));
            // The pen must be measured before the filler is added, so that the filler is counted
            // inside a known shape.
            Assert.True(w.Measured(sign).Measured);
            // The filler and the boar under test make two boars, the number the sign gives for
            // Boar.
            filler = Fed(w, new Vector3(-4f, 0f, 4f));
            return w;
        }

        static Character Fed(World w, Vector3 at)
        {
            var c = w.Animal(w.Boar, at);
            // A fed-until time of 1e9 keeps the boar fed for the whole test, so it never takes the
            // food meant for the boar under test.
            c.GetComponent<Tameable>().m_fedUntil = 1e9f;
            return c;
        }

        // Food dropped beside the animal; whether it is gone after the frames of that many seconds.
        static bool Eats(World w, Character c, float seconds = 0.5f)
        {
            // The food is put one metre to the right of the animal, close enough for it to reach
            // at once.
            var food = Object.Instantiate(w.Food, c.transform.position + Vector3.right, Quaternion.identity);
            w.Run(seconds);
            // Unity's bool conversion of a destroyed object is false, so an eaten, destroyed item
            // gives true here.
            bool eaten = !food;
            Object.Destroy(food);
            return eaten;
        }

        // A new hungry tamed boar at a spot, set up by the case; whether it eats. It leaves again.
        static bool Case(World w, Vector3 at, Action<Character> set = null)
        {
            var c = w.Animal(w.Boar, at);
            set?.Invoke(c);
            bool eaten = Eats(w, c);
            // The boar is removed so that it doesn't count as an occupant in the next case.
            Object.Destroy(c.gameObject);
            return eaten;
        }

        [Fact]
        public void AHungryBoarInAFullPenLeavesFoodAloneUntilThePenHasRoom()
        {
            var w = PenWorld(out var filler);
            var boar = w.Animal(w.Boar, InPen);
            Assert.False(Eats(w, boar, 1f));
            Object.Destroy(filler.gameObject);
            Assert.False(Eats(w, boar, 1f)); // the decision is kept for 3 s
            // The filler went at t = 1 s and this call runs from 2 s to 4 s, past the 3 s the
            // refusal is kept, so the boar now eats.
            Assert.True(Eats(w, boar, 2f));
        }

        [Fact]
        public void InAFullPenHurtSaddledAndBellWorkedAnimalsStillEat()
        {
            var w = PenWorld(out _);
            // Health 40 of 100 counts as hurt, and the log explains why the boar may eat.
            Assert.True(Case(w, InPen, c => c.SetHealth(40f)));
            Assert.True(w.Logged("Boar is hurt (40/100 health), so it may eat"));
            Assert.True(Case(w, InPen, c => c.GetComponent<Tameable>().m_saddled = true));

            var bell = new GameObject("bell");
            // A HerdBell 2 m from the test spot puts boars carrying HerdYield within its reach.
            bell.transform.position = InPen + Vector3.left * 2f;
            bell.AddComponent<HerdBell>();
            Assert.True(Case(w, InPen, c => c.gameObject.AddComponent<HerdYield>()));
            // With 5 stored in its HerdYield, or as a Growup, a bell boar is refused food again.
            Assert.False(Case(w, InPen, c => c.gameObject.AddComponent<HerdYield>().m_stored = 5));
            Assert.False(Case(w, InPen, c => { c.gameObject.AddComponent<HerdYield>(); c.gameObject.AddComponent<Growup>(); }));
            // With RequireFed off, the same empty-stored bell boar no longer eats in the full pen.
            HerdBellPlugin.RequireFed.Value = false;
            Assert.False(Case(w, InPen, c => c.gameObject.AddComponent<HerdYield>()));
        }

        [Fact]
        public void OutsidePensCrowdedAndNeverBreedingAnimalsFastOnlyWhileBothSettingsAreOn()
        {
            var w = PenWorld(out _);
            var crowd = new[] { Fed(w, Outside + Vector3.forward * 2f), Fed(w, Outside + Vector3.back * 2f), Fed(w, Outside + Vector3.left * 2f) };
            Action<Character> noProcreation = c => Object.Destroy(c.GetComponent<Procreation>());
            Assert.False(Case(w, Outside)); // 4 boars, Procreation.m_maxCreatures 4
            Assert.False(Case(w, Outside, noProcreation));
            // Three boars round the spot are below the limit of four, so the new boar eats. A fed
            // boar is then put back to restore the crowd.
            Object.Destroy(crowd[0].gameObject);
            Assert.True(Case(w, Outside));
            Fed(w, Outside + Vector3.forward * 2f);

            // With OutsidePens off, crowds outside pens no longer stop eating, but the full pen
            // still does.
            PenPostsPlugin.OutsidePens.Value = false;
            Assert.True(Case(w, Outside));
            Assert.True(Case(w, Outside, noProcreation));
            Assert.False(Case(w, InPen));

            PenPostsPlugin.OutsidePens.Value = true;
            // With NoFoodWhenFull off, every case eats, even while OutsidePens is on.
            PenPostsPlugin.NoFoodWhenFull.Value = false;
            Assert.True(Case(w, InPen));
            Assert.True(Case(w, Outside));
            Assert.True(Case(w, Outside, noProcreation));
        }
    }
}
