/*
 * Checks that settings take effect while the game runs. Butcher knife damage is written into the
 * knife prefab and logged, while a knife that isn't tamed-only is left alone. Radius and area
 * settings resize or re-measure pens. Display settings remove the drawn markers so they are drawn
 * again. LogFile and LogSince read the disk log from a given offset, and Items builds an item
 * database that only wakes when it is made active.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace PenPosts.Tests
{
    public class SettingsTests
    {
        // LogOutput.log, where FileLog writes (straight to the DiskLogListener, so World.Lines misses it).
        private static string LogFile()
        {
            // Only the first disk listener is used, and null is returned when there is none.
            var disk = Logger.Listeners.OfType<DiskLogListener>().FirstOrDefault();
            if (disk == null) return null;
            // The casts reach the open file stream so its path can be read.
            return ((FileStream)((StreamWriter)disk.LogWriter).BaseStream).Name;
        }

        private static string LogSince(long from)
        {
            // The share flags allow reading while the logger still holds the file open for
            // writing.
            using var s = new FileStream(LogFile(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Lines written before the test started are skipped.
            s.Position = from;
            return new StreamReader(s).ReadToEnd();
        }

        // An item database not yet awake, holding a fresh KnifeButcher prefab with the game's damage.
        private static ObjectDB Items(bool tamedOnly, out ItemDrop.ItemData.SharedData knife)
        {
            var go = new GameObject("_ObjectDB2");
            // In Unity, an ObjectDB added to an inactive object isn't woken until the object is
            // made active.
            go.SetActive(false);
            var db = go.AddComponent<ObjectDB>();
            var prefab = GameObject.Prefab("KnifeButcher");
            knife = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            // 1000 stands in for the game's own damage, which later cases expect to be restored.
            knife.m_damages.m_damage = 1000f;
            // The tamed-only flag decides whether the knife is adjusted; the second case leaves it
            // false.
            knife.m_tamedOnly = tamedOnly;
            db.m_items.Add(prefab);
            return db;
        }

        private static bool Shown(string name) =>
            UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Any(t => t.name == name);

        [Fact]
        public void TheKnifeTakesItsDamageFromTheSetting()
        {
            string file = LogFile();
            // The log length is taken before start-up, so only lines from this start are searched.
            long from = file != null ? new FileInfo(file).Length : 0;
            var w = World.Start();
            var knife = w.Knife.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(100000f, knife.m_damages.m_damage);
            Assert.Contains("Butcher knife damage 100000 (the game's own: 1000)", LogSince(from));
            PenPostsPlugin.ButcherDamage.Value = 5000f;
            Assert.Equal(5000f, knife.m_damages.m_damage);
            // A setting of 0 gives the knife back its own damage of 1000.
            PenPostsPlugin.ButcherDamage.Value = 0f;
            Assert.Equal(1000f, knife.m_damages.m_damage);
            PenPostsPlugin.ButcherDamage.Value = 5000f;
            // A knife copied in from another database at 1000 comes out at the current setting of
            // 5000.
            w.Db.CopyOtherDB(Items(true, out var copied));
            Assert.Equal(5000f, copied.m_damages.m_damage);
        }

        [Fact]
        public void AKnifeThatHurtsMoreThanTamedAnimalsIsLeftAlone()
        {
            var w = World.Start();
            var db = Items(false, out var knife);
            // Activating the database wakes it. Its knife isn't tamed-only, so it keeps 1000, and
            // the warning is logged exactly once.
            db.gameObject.SetActive(true);
            PenPostsPlugin.ButcherDamage.Value = 5000f;
            Assert.Equal(1000f, knife.m_damages.m_damage);
            Assert.Single(w.Lines, l => l.Contains("hurts more than tamed animals"));
        }

        [Fact]
        public void RadiusSettingsResizeThePens()
        {
            var w = World.Start();
            var sign = w.Sign(Vector3.zero, "Pen round");
            // The boar is 12 m from the sign: outside a 10 m radius, inside a 15 m one.
            w.Animal(w.Boar, new Vector3(12f, 0f, 0f));
            string text = w.Hover(sign);
            Assert.Contains("10 m radius", text);
            Assert.Contains("No tamed animals inside", text);
            PenPostsPlugin.DefaultRadius.Value = 15f;
            text = w.Hover(sign);
            Assert.Contains("15 m radius", text);
            Assert.Contains("Inside: Boar 1", text);

            var big = w.Sign(new Vector3(100f, 0f, 0f), "Pen 50 round");
            // The sign asks for 50 m but gets 40, and later 20 once MaxRadius is lowered.
            Assert.Contains("40 m radius", w.Hover(big));
            PenPostsPlugin.MaxRadius.Value = 20f;
            Assert.Contains("20 m radius", w.Hover(big));
        }

        [Fact]
        public void AreaSettingsMeasureTheFencesAgain()
        {
            var w = World.Start();
            w.Fence(Vector3.zero, 8f);
            var sign = w.Sign(Vector3.zero, "Pen");
            w.Player(new Vector3(0f, 0f, -10f));
            float first = w.Measured(sign).Shape.Area;
            Assert.Contains("fenced area", w.Hover(sign));

            PenPostsPlugin.SmartArea.Value = false;
            // With SmartArea off, the fence is ignored and the 10 m default radius is used.
            Assert.Contains(": 10 m radius,", w.Hover(sign));
            w.Fence(Vector3.zero, 6f);   // built while Smart area is off
            PenPostsPlugin.SmartArea.Value = true;
            // The 6 m fence built while SmartArea was off is picked up when it is turned back on.
            // The area falls from about 64 to about 36 m², more than 20 less.
            Assert.True(w.Measured(sign).Shape.Area < first - 20f);
            Assert.Contains("fenced area", w.Hover(sign));

            // A 25 m² cap is below the 6 m pen's area, so the shape is dropped and the sign falls
            // back to a radius.
            PenPostsPlugin.MaxArea.Value = 25f;
            Assert.Null(w.Measured(sign).Shape);
            Assert.Contains("10 m radius (the fence encloses more than the max area)", w.Hover(sign));
        }

        [Fact]
        public void LookSettingsPutTheAreaAwayAndItIsDrawnAnew()
        {
            var w = World.Start();
            w.Fence(Vector3.zero, 8f);
            var sign = w.Sign(Vector3.zero, "Pen");
            var round = w.Sign(new Vector3(50f, 0f, 0f), "Pen round");
            w.Player(new Vector3(0f, 0f, -10f), looksAt: sign);
            w.Measured(sign);
            w.Run(0.5f);
            Assert.True(Shown("sylero_pen_edge"));
            // Changing the edge look removes the old edge at once. The outline appears only after
            // further frames run.
            PenPostsPlugin.EdgeLook.Value = EdgeStyle.Marks;
            Assert.False(Shown("sylero_pen_edge"));
            w.Run(0.5f);
            Assert.True(Shown("sylero_pen_outline"));
            Assert.False(Shown("sylero_pen_edge"));

            // Hovering the round sign draws its ring and ball markers.
            Player.m_localPlayer.m_hovering = round.gameObject;
            w.Run(0.5f);
            Assert.True(Shown("sylero_pen_ring") && Shown("sylero_pen_ball"));
            foreach (Action change in new Action[] {
                () => PenPostsPlugin.MarkSize.Value = 3f,
                () => PenPostsPlugin.FallbackShape.Value = FallbackForm.Square,
                () => PenPostsPlugin.EdgeThroughWalls.Value = false,
                () => PenPostsPlugin.ShowFloor.Value = false })
            {
                // Each of the four changes removes every drawn marker straight away, and the ring
                // returns within half a second.
                change();
                Assert.False(Shown("sylero_pen_ring") || Shown("sylero_pen_ball") || Shown("sylero_pen_outline"));
                w.Run(0.5f);
                Assert.True(Shown("sylero_pen_ring"));
            }
        }
    }
}
