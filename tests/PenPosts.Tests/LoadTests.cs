/*
 * Checks start-up: the settings file is written with its sections and defaults, an old display key
 * is carried over and removed, one setting's default follows another, and sign text is read into a
 * pen.
 */
using System.IO;
using Xunit;

namespace PenPosts.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingBindsTheSettingsFileAndSaysSo()
        {
            var w = World.Start();
            string file = File.ReadAllText(World.ConfigFile);
            // Each section header and both defaults must appear in the written file.
            foreach (string part in new[] { "[1 - Pens]", "[2 - Display]", "[3 - Butcher knife]", "Default radius = 10", "Keep animals in = true" })
                Assert.Contains(part, file);
            Assert.True(w.Logged("PenPosts 1.3.15 loaded"));
        }

        [Fact]
        public void AnOldShowAreaSettingIsCarriedIntoTheNewOne()
        {
            // Start is given the starting contents of the settings file.
            World.Start("[2 - Display]\nShow pen area when looking at the sign = false\n");
            Assert.False(PenPostsPlugin.ShowAreaOnLook.Value);
            string file = File.ReadAllText(World.ConfigFile);
            Assert.Contains("Show pen area = false", file);
            // The old key is gone from the file once its value has been moved to the new one.
            Assert.DoesNotContain("when looking at the sign =", file);
        }

        [Fact]
        public void CatchFallingStartsOffWhenTheFileHadKeepInOff()
        {
            World.Start("[1 - Pens]\nKeep animals in = false\n");
            Assert.False(PenPostsPlugin.CatchFalling.Value);
            // An explicit Catch falling value wins over the default that follows Keep animals in.
            World.Start("[1 - Pens]\nKeep animals in = false\nCatch falling animals = true\n");
            Assert.True(PenPostsPlugin.CatchFalling.Value);
        }

        [Fact]
        public void ASignIsReadAsAPen()
        {
            var w = World.Start();
            // "12 square" sets the form and radius, "Boar 3" a cap for one kind, "cap 5" the
            // overall cap, and the leftover word "home" the title.
            Pen pen = PenRegistry.ParseSign(w.Sign(UnityEngine.Vector3.zero, "Pen 12 square Boar 3 cap 5 home"));
            Assert.Equal(PenForm.Square, pen.Form);
            Assert.Equal(12f, pen.Radius);
            Assert.Equal(3, PenText.KindCap(pen.Caps, "Boar"));
            Assert.Equal(5, pen.Cap);
            Assert.Equal("home", pen.Title);
            // A first word other than Pen gives no pen at all.
            Assert.Null(PenRegistry.ParseSign(w.Sign(UnityEngine.Vector3.one, "Penguins 3")));
            // Rich-text colour tags are skipped, so the radius is still 5.
            Assert.Equal(5f, PenRegistry.ParseSign(w.Sign(UnityEngine.Vector3.right, "<color=red>Pen 5</color> Boar 2")).Radius);
            // A sign this PC may not show is read from what's written; its hover leaves out the sign's own words.
            Sign hidden = w.Sign(UnityEngine.Vector3.left * 9f, "Pen 4 round Boar 2 yard");
            hidden.SetViewable(false);
            Assert.Equal(4f, PenRegistry.ParseSign(hidden).Radius);
            Assert.Contains("breeding caps for 1 kind", hidden.GetHoverText());
            // The title "yard" is kept out of the hidden sign's hover.
            Assert.DoesNotContain("yard", hidden.GetHoverText());
        }
    }
}
