/*
 * Sets up the pen plugin. Awake binds every setting into static entries that other classes read,
 * with a note on whether each must match across players. It carries one renamed setting over from
 * the file's leftover entries and chooses one new setting's default from an older one. It then
 * hooks setting changes to refresh pens and their drawn areas, and applies the Harmony patches.
 * Each frame, Update advances the pen helpers and shows a pen's area once the local player has
 * rested their view on its sign for a moment. OnDestroy hides any drawn area and removes this
 * plugin's patches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PenPosts
{
    /// <summary>Shape of a pen with no closed fence around its sign: a circle with the sign's radius, or a
    /// square twice the radius wide. Used as-is when the sign names a round or square pen.</summary>
    public enum FallbackForm
    {
        Round,
        Square
    }

    /// <summary>How the edge of a fenced or square pen is shown: Marks is the ward's marks on the ground,
    /// 1 m apart along the fence, as before 1.3.10; Band is a glowing band a little inside the fence,
    /// standing on the floor that was measured.</summary>
    public enum EdgeStyle
    {
        Band,
        Marks
    }

    /// <summary>
    /// The Guid also names the Harmony instance, so UnpatchSelf in OnDestroy removes only this
    /// plugin's patches. The second attribute is a soft dependency on another plugin by its GUID:
    /// this one loads after it when it is installed, and still loads without it.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("meldurson.LetMeTameYou", BepInDependency.DependencyFlags.SoftDependency)]
    public class PenPostsPlugin : BaseUnityPlugin
    {
        public const string Guid = "sylero.PenPosts";
        public const string Name = "PenPosts";
        /// <summary>
        /// Printed in both load messages at the end of Awake.
        /// </summary>
        public const string Version = "1.3.15";

        /// <summary>
        /// All of these entries are assigned once in Awake, and other classes read them through
        /// these internal static fields. Anything that reads one before Awake has run sees null.
        /// </summary>
        internal static ConfigEntry<float> DefaultRadius;
        internal static ConfigEntry<float> MaxRadius;
        internal static ConfigEntry<int> DefaultCap;
        internal static ConfigEntry<bool> ShareNumber;
        internal static ConfigEntry<bool> ShowPenHover;
        internal static ConfigEntry<bool> ShowAreaOnLook;
        internal static ConfigEntry<float> ShowAreaSeconds;
        internal static ConfigEntry<float> MarkSize;
        internal static ConfigEntry<EdgeStyle> EdgeLook;
        internal static ConfigEntry<bool> EdgeThroughWalls;
        internal static ConfigEntry<bool> ShowFloor;
        internal static ConfigEntry<bool> CaveFlyers;
        internal static ConfigEntry<bool> CaveFlyersOffRoof;
        internal static ConfigEntry<bool> CaveRoof;
        internal static ConfigEntry<bool> BasementRoof;
        internal static ConfigEntry<bool> NoFoodWhenFull;
        internal static ConfigEntry<bool> YoungNotEggs;
        internal static ConfigEntry<bool> SmartArea;
        internal static ConfigEntry<float> MaxArea;
        internal static ConfigEntry<FallbackForm> FallbackShape;
        internal static ConfigEntry<bool> KeepIn;
        internal static ConfigEntry<bool> BornBeside;
        internal static ConfigEntry<bool> CaveRoom;
        internal static ConfigEntry<bool> CatchFalling;
        internal static ConfigEntry<bool> OutsidePens;
        internal static ConfigEntry<float> FlyingLeash;
        internal static ConfigEntry<float> ButcherDamage;

        /// <summary>
        /// Assigned first in Awake, so the rest of startup and the other classes can log through
        /// it.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Kept so OnDestroy can remove the patches. The null check there covers a plugin destroyed
        /// before Awake got this far.
        /// </summary>
        private Harmony _harmony;
        private const string SameNote = "Every player should use the same value (set the same on every PC).";
        private const string OwnNote = "Each player's own setting.";
        private static string Same(string description) => Note(description, SameNote);
        private static string Own(string description) => Note(description, OwnNote);

        /// <summary>
        /// Appends a note only once: if the description already contains it, the text is returned
        /// unchanged. Otherwise trailing whitespace is trimmed and a single space plus the note is
        /// added, so "Radius. " becomes "Radius. Every player should use…".
        /// </summary>
        private static string Note(string description, string note)
            { return description.Contains(note) ? description : description.TrimEnd() + " " + note; }

        /// <summary>A setting the file still has but this version no longer has (BepInEx calls it orphaned).</summary>
        private static Dictionary<ConfigDefinition, string> Orphans(ConfigFile cfg)
        {
            // Reads the OrphanedEntries property by reflection, whether or not it is public. If
            // the property is missing or isn't a dictionary of this type, the result is null, and
            // both callers treat null as "no leftover settings".
            return typeof(ConfigFile)
                .GetProperty("OrphanedEntries", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                ?.GetValue(cfg) as Dictionary<ConfigDefinition, string>;
        }

        /// <summary>Uses an old setting this version renames, if the file still holds one, and forgets it.</summary>
        private static void Carry(ConfigFile cfg, ConfigEntryBase to, string oldSection, string oldKey)
        {
            // Only works after the new entry is bound and while the old key is still unbound,
            // because a bound key is not among the orphaned entries.
            var old = Orphans(cfg);
            if (old == null) return;
            var key = new ConfigDefinition(oldSection, oldKey);
            if (!old.TryGetValue(key, out var value)) return;
            // The old text is parsed as the new entry's value. If it doesn't parse, the exception
            // is swallowed and the new entry keeps its default.
            try { to.SetSerializedValue(value); } catch { }
            // The key is dropped whether or not parsing worked, so a bad old value is not tried
            // again. The file is then saved right away.
            old.Remove(key);
            cfg.Save();
        }

        /// <summary>Whether the file holds a setting that hasn't been bound yet.</summary>
        private static bool InFile(ConfigFile cfg, string section, string key)
        {
            // True only for a key that the file holds but nothing has bound yet. Binding takes a
            // key out of the orphaned entries, so this has to be asked before the matching Bind
            // call.
            var orphans = Orphans(cfg);
            return orphans != null && orphans.ContainsKey(new ConfigDefinition(section, key));
        }

        private void Awake()
        {
            Log = Logger;

            // AcceptableValueRange keeps a value out of range, whether from the file or from the
            // settings manager, within 2–60 m.
            DefaultRadius = Config.Bind("1 - Pens", "Default radius", 10f,
                new ConfigDescription(Same("Radius in metres for a pen sign that doesn't give one (\"Pen\" or \"Pen Boars\"); for a square pen it's half the side. Only used when there's no closed fence around the sign, or the sign says round or square."), new AcceptableValueRange<float>(2f, 60f)));
            MaxRadius = Config.Bind("1 - Pens", "Max radius", 40f,
                new ConfigDescription(Same("Largest radius a pen sign may set (\"Pen 25\"). Also how far from the sign a fence is looked for."), new AcceptableValueRange<float>(5f, 100f)));
            // 0 is a sentinel, not a cap of zero animals. Its range tops out at 200.
            DefaultCap = Config.Bind("1 - Pens", "Pen cap", 0,
                new ConfigDescription(Same("Breeding cap for pens whose sign doesn't set one. 0 = each animal's own cap (from LetMeTameYou or the game). Usually you set the cap on the sign instead: \"Pen 10 Boar 8\" makes boars in that pen stop breeding at 8 (10 is the pen's size in metres, only used when there's no closed fence, and can be left out). Other forms: \"Pen 10 Boar 8 Lox 4\" caps several kinds, \"Pen 10 cap 8\" caps every kind in the pen at 8. A kind the sign doesn't name uses the sign's cap for every kind if it has one, else this setting. A kind is named as the game shows it, with or without its spaces (\"Seeker Soldier 6\", \"6 seeker soldiers\", \"SeekerSoldier 6\"), or by its prefab name (\"SeekerBrute 6\"); naming its young (\"MiniSeekerBrute 6\") means it too, since its young count towards its cap. A word that is a creature's whole name means that creature only: \"Seeker 6\" is the Seeker, not the Seeker Soldier. The sign's hover text shows each cap by the game's name of the animals it caps."), new AcceptableValueRange<int>(0, 200)));
            ShareNumber = Config.Bind("1 - Pens", "One number for several kinds", true, Same("On a pen sign, creatures named one after another before a number (or after it) all take that number: \"Pen basement SeekerBrute eyelessone 6\" caps the Seeker Soldiers and the Eyeless Ones at 6 each, and \"Pen Boar and Hare 8\" caps both at 8. Only words that are a creature's name count (as the game shows it, without its spaces if you like, or its prefab name); other words (\"basement\") stay the pen's title. Off: as before 1.3.14, a number caps only the name right next to it, and a name further away is part of the pen's title."));
            SmartArea = Config.Bind("1 - Pens", "Smart area", true, Same("A pen is the area inside the fence or walls around its sign, worked out from what's built there. Doors and gates count as shut, even when they're open, and gaps narrower than about 0.75 m are ignored. If there's no closed fence (a wider gap) or it encloses more than Max area, the pen uses the Fallback shape instead; the sign's hover text says why, the pen's marks are grey-blue instead of green, and an orange ring marks the gap. In a cave dug with Hearth Below, the pen is measured on the cave's floor, and the cave's walls count as a fence (only the way out of the cave needs one). Write \"round\" or \"square\" on a sign to always use that shape."));
            MaxArea = Config.Bind("1 - Pens", "Max area", 3000f,
                new ConfigDescription(Same("Largest fenced area (square metres) taken as one pen. Anything bigger falls back to the Fallback shape."), new AcceptableValueRange<float>(25f, 10000f)));
            FallbackShape = Config.Bind("1 - Pens", "Fallback shape", FallbackForm.Round,
                Same("Shape of a pen with no closed fence around its sign (unless the sign says round or square). Round: a circle with the sign's radius. Square: a square around the sign, twice the radius wide, turned the way the sign faces."));
            KeepIn = Config.Bind("1 - Pens", "Keep animals in", true, Same("Tame animals in a pen with a closed fence stay in it: one that gets out anyway (a gate left open, a gap small enough to count as closed, slipping through a wall) or sinks into the pen's floor is put back, and a young one born on the wrong side of the fence is put inside. Animals that follow someone, carry a rider or are on a leash (led, or tied to a post, a ring or a peg with PackBeasts' leash) are free to go, and flying animals are on a leash over their pen instead (see Flying leash). An animal that is put back but is straight back where it was taken from, 3 times in a row (something else holds it there), is left alone for 10 minutes. The log says why an animal near a pen is left alone."));
            CaveRoom = Config.Bind("1 - Pens", "Room by cave walls", true, Same("With Keep animals in, in a pen in a cave dug with Hearth Below: an animal counts as out only when it's more than 3 m outside the pen (1.5 m elsewhere). A dug cave's floor curves up into rough walls that the pen's area leaves out, and animals that wander or hop up there were put back over and over. Off: 1.5 m, as before."));
            BornBeside = Config.Bind("1 - Pens", "Born beside the mother", true, Same("A young animal (or an egg) comes out on its mother's side of any wall, fence or cave rock, on a floor and inside her pen, closer to her if it has to. In the game it comes out a metre or more behind her wherever that is: on the other side of a fence or a cave wall, inside the rock or over a drop. Off: as in the game."));
            // Must run before CatchFalling is bound, because binding removes the key from the
            // leftover entries and this check would then always be false.
            bool hadCatch = InFile(Config, "1 - Pens", "Catch falling animals");
            CatchFalling = Config.Bind("1 - Pens", "Catch falling animals", true, Same("A tame animal that falls through the ground or a floor, in or out of a pen, is put back where it last stood. Animals in caves dug with Hearth Below, or standing on any floor under the ground, are left where they are, and so are animals someone rides or that are on a leash (PackBeasts)."));
            if (!hadCatch && !KeepIn.Value) CatchFalling.Value = false;
            FlyingLeash = Config.Bind("1 - Pens", "Flying leash", 10f,
                new ConfigDescription(Same("A tame flying animal (a drake) over a pen is on a leash: it can fly over the pen and up to this many metres past its edge, and then turns back. It wanders around the middle of the pen instead of around wherever it happens to be, and it's never snatched back mid-flight; only one that ends up far away (40 m past the leash) when it isn't fighting is brought back over the pen. Works with any pen (fenced, round or square). Telling it to follow you, riding it, or putting it on a PackBeasts leash (led or tied up) takes it off this leash; when it stops following you over a pen it's leashed to that pen. 0 = flying animals aren't leashed. Needs Keep animals in."), new AcceptableValueRange<float>(0f, 100f)));
            CaveFlyers = Config.Bind("1 - Pens", "Flyers stay in cave pens", true, Same("With Flying leash: a flying animal in a pen in a cave dug with Hearth Below stays in the cave. The game sends a flying animal that wanders to a spot a few metres over the ground, and the ground it finds is the land on top of the cave, so a drake in a cave keeps flying up at the rock and gets out up any stairwell, shaft or way in. Here it wanders to spots on the pen's floor, a metre or two up (lower under a low roof), and one that gets out anyway (more than 6 m over the pen's floor, up under the open sky, or more than 4 m past the pen's edge) is put back in the pen, once it isn't fighting. A flyer is held in a cave pen when it's leashed down in that cave, or out in the open right over the pen with no pen in the open there (so drakes that got out before are taken back in), unless it follows someone, carries a rider or is on a PackBeasts leash (led or tied up). Off: leashed over a cave pen as over any other."));
            CaveFlyersOffRoof = Config.Bind("1 - Pens", "Keep cave flyers off the roof", true, Same("With Flyers stay in cave pens: a flying animal held in a cave pen that flies up against the cave's roof is moved down a little, out of the rock, before Hearth Below can lift it. Hearth Below lifts any creature whose head (1 m over its feet) is in its rock up to 4 m, to the first open space it finds: where the rock over the cave is about 5 m thick or less, or something was dug out above it, that is out through the roof, onto the land on top or into the space above, and a deathsquito or drake that kept flying up against the same spot got out there again and again. It's moved down only as far as needed (at most 2.5 m, never lower than just over the pen's floor), and only while it's held in its cave pen (not while it follows you or carries a rider). Needs Hearth Below; without it nothing changes. Off: as before 1.3.13: Hearth Below lifts it, and the pen's roof and cave checks put it back in the pen afterwards."));
            CaveRoof = Config.Bind("1 - Pens", "Roof over underground pens", true, Same("With Keep animals in: the rock over a pen in a cave is the top of the pen, the way its fence is the side. A pen is in a cave when there's rock over its sign (a cave dug with Hearth Below). A tame animal of that pen that gets up through the rock (into it, or out onto the land on top of the cave) is put back on the pen's floor inside the fence: walking animals, and flying ones held in the cave (Flyers stay in cave pens). Only the rock counts as the roof, not floors, beams or platforms built inside the cave, and not rock with a dug, open space over it (an upper gallery or an arch inside the cave). The roof is measured each time the pen's fence is: straight up from spots all over the pen's floor, and the land on top from the sky (a big pen is measured a little at a time). An animal is put back only when all of this holds: a look straight up from the floor under it finds the rock below it, or it stands on the land on top; and it got there through something solid: between two checks (half a second apart) the line from where it was to where it is goes through rock or a building, or the game lifted it out of the ground onto the land on top (the game does that to any creature more than 1 m under the ground, every 5 seconds, and that is how animals get out through a cave's roof), or it's inside the rock now. An animal that walked up somewhere (a ramp, stairs, a gallery) didn't go through anything solid, so it isn't moved. Only animals that were seen inside the pen are put back: a tame animal that is already up there (or belongs to another pen up there) is left alone. A walking animal that keeps getting up there (4 times in 2 minutes) is left alone for 10 minutes, as with any put-back; a flying one is no longer taken down from over the roof for 10 minutes (the other cave checks still hold it). Pens under the open sky and pens in buildings have no rock over them, so nothing changes for them. Only pens with a closed fence (a measured area) have a roof; a round or square pen doesn't. For pens dug into the ground with a built roof (basements), see Roof over dug-in pens (basements). Off: as before 1.3.12: a walking animal of a cave pen that stood on the land over the cave a few metres over the floor still counted as inside the pen and was never put back, and a flyer in a cave pen was put back only once it was more than 6 m over the floor or up under the open sky."));
            BasementRoof = Config.Bind("1 - Pens", "Roof over dug-in pens (basements)", false, Same("With Keep animals in: the built ceiling of a pen dug down into the ground (a basement) is the top of the pen, the way its fence is the side, so a walking tame animal of that pen that gets up through the ceiling into the room above is put back on the pen's floor. Off by default, because a pen that only looks dug in can have a loft, a deck or a wide ramp that would count as the ceiling. A pen counts as dug in only when all of this holds: looking 2 m past the pen's own edge in each of 8 directions, the ground is 2 m or more over the pen's floor in at least 7 of them; the ground at the pen's own floor is about at its floor (within 1 m at 3 of every 4 spots: it was really dug down, not a floor built up high); and at least half of its floor has a roof. A barn levelled into a hillside, or one in a valley that is open at an end, isn't dug in. Only a built ceiling at about the height of the ground around the pen counts (from 0.3 m under it up), and an animal is put back only when its feet are at most 0.5 m under that ground or higher, a look straight up from the floor under it finds the ceiling below it, and it got there through something solid between two checks (the line from where it was to where it is, 0.5 m over its feet, goes through rock, or through something built and so does the same line 1 m over its feet). Walking up stairs or a ramp into the room above doesn't go through anything solid, so it isn't moved; but if the stairs or ramp are inside the pen's fence, a fast animal's line between two checks can clip a step's edge and it may be put back, which is one more reason this is off by default (fence the stairs off from the pen). Rock over a dug-in pen counts as its roof too. Only animals that were seen inside the pen are put back; one that keeps getting up there (4 times in 2 minutes) is left alone for 10 minutes. Flying animals in a basement are only leashed, as before (see Flying leash). Pens in a cave (rock over the sign) use Roof over underground pens instead. Off: as before 1.3.12, a basement's ceiling doesn't hold its animals in."));
            ShowPenHover = Config.Bind("2 - Display", "Show pen info on sign", true, Own("When you look at a pen sign, show its area, cap and how many tamed animals of each kind are inside."));
            YoungNotEggs = Config.Bind("1 - Pens", "Count young, not eggs", true, Same("In a pen, the young that hatch from eggs count towards the breeding cap and the eggs don't: a pen of hens counts its chicks (and asksvin their hatchlings) next to the grown ones, and eggs lying in it don't count. Young born alive (piglets, cubs, calves) count as they always did. Off: as in the game, where eggs count and chicks don't. Outside pens the game's own count is used either way."));
            NoFoodWhenFull = Config.Bind("1 - Pens", "No food when full", true, Same("Tamed animals in a pen at its breeding cap leave food alone, so none is wasted, and eat again as soon as the pen has room. They still eat when they're hurt (a tamed animal only heals while it's fed), when a herd bell can still collect from them (the Herd Bell mod; not when their yield store is full) or when they wear a saddle or riding handle (food refills a mount's stamina). Wild animals you're taming eat as usual. For animals outside pens, see Also outside pens."));
            OutsidePens = Config.Bind("1 - Pens", "Also outside pens", true, Same("With No food when full: tamed animals that can't breed right now leave food alone wherever they are: animals outside pens that the game finds too crowded to breed, young ones still growing (in pens too) and tame kinds that never breed. The hurt, herd bell and saddle exceptions still apply. Off: only animals that breed and stand in a full pen leave food alone, as before 1.3.1."));
            ShowAreaOnLook = Config.Bind("2 - Display", "Show pen area", true, Own("Look at a pen sign for a moment to see the pen's area: a glowing band along its fence or square (see Pen edge look), or a ring and a see-through ball for a round pen. Green: the pen is fine; grey-blue: the fence couldn't be used, so the pen is the Fallback shape for now; an orange ring marks the opening, a small yellow one a gap narrow enough to ignore. No key needed, so E, Shift+E and Q keep working on the sign."));
            // Called right after the new entry is bound, so a value still stored under the old key
            // name replaces the default of "Show pen area".
            Carry(Config, ShowAreaOnLook, "2 - Display", "Show pen area when looking at the sign");
            ShowAreaSeconds = Config.Bind("2 - Display", "Show pen area for", 20f,
                new ConfigDescription(Own("Seconds the pen area stays visible after you look away from the sign."), new AcceptableValueRange<float>(3f, 300f)));
            MarkSize = Config.Bind("2 - Display", "Pen mark size", 2f,
                new ConfigDescription(Own("How big the pen area's marks are. The band along a pen's edge is half this many metres high (1 m at 2). The ward's marks (Pen edge look: Marks, a round pen's ring, the gap rings) are this many times the size of a ward's marks (1 = as before 1.3.5); marks along a fence sit on top of a rock, log or the like at the pen's edge (up to 3 m high) instead of inside it, never on a roof or beam."), new AcceptableValueRange<float>(0.5f, 5f)));
            EdgeLook = Config.Bind("2 - Display", "Pen edge look", EdgeStyle.Band,
                Own("How the edge of a fenced or square pen (and of a round one in a cave) is shown. Band: a glowing band along the edge, a little inside the fence, standing on the floor that was measured and following its steps and slopes, so a cave's rough walls and rocks don't hide it. Marks: the ward's marks on the ground every metre, as before 1.3.10."));
            EdgeThroughWalls = Config.Bind("2 - Display", "Pen edge through walls", true,
                Own("With Pen edge look Band: the parts of the band behind a wall, rock or the floor show faintly through it, so you see the whole edge at once (the bright part is what's in plain sight). Off: only what's in plain sight shows."));
            ShowFloor = Config.Bind("2 - Display", "Show pen floor", true,
                Own("With Pen edge look Band: a faint tint over the floor of a fenced pen, every bit of floor that counts as inside, steps and stairs too, so you can see where the pen reaches. Off: only the band along the edge."));
            // Unlike the other entries, this description gets no same-for-all or own-setting note
            // from Same or Own. Its text already says each player's own value counts.
            ButcherDamage = Config.Bind("3 - Butcher knife", "Butcher knife damage", 100000f, new ConfigDescription(
                "Damage of one hit with the Butcher knife. The knife only ever hurts tamed animals, so this changes nothing else. The game's own is 1000, enough for a plain boar or wolf but not for big or starred animals: a lox has 1000 health, a 1-star lox 2000 and a 2-star lox 3000, and tamed trolls and modded mounts have more. The default 100000 kills any tamed animal in one hit. 0 = leave the knife as the game made it. Changes right away (the damage on the knife's tooltip too). Each player's own setting is used for their own hits.",
                new AcceptableValueRange<float>(0f, 1000000f)));
            // Runs ButcherKnife.Apply on every change of this one entry, separately from the
            // file-wide handler below.
            ButcherDamage.SettingChanged += delegate { ButcherKnife.Apply(); };
            // Writes every bound entry with its description, plus any value changed above (the
            // carried setting, the CatchFalling default), into the file at once.
            Config.Save();

            // The handler compares the changed entry by reference with the static fields. Each
            // test is separate, so one change can trigger several refreshes: a MaxRadius change
            // both resizes pens and resets their shapes.
            Config.SettingChanged += (s, e) =>
            {
                if (e.ChangedSetting == DefaultRadius || e.ChangedSetting == MaxRadius) PenRegistry.Resize();
                if (e.ChangedSetting == SmartArea || e.ChangedSetting == MaxArea || e.ChangedSetting == MaxRadius) PenRegistry.ResetShapes();
                // Only display settings land here. Shown areas are hidden, and the next look at a
                // sign draws them again with the new look.
                if (e.ChangedSetting == FallbackShape || e.ChangedSetting == MarkSize || e.ChangedSetting == EdgeLook || e.ChangedSetting == EdgeThroughWalls || e.ChangedSetting == ShowFloor) PenArea.HideAll();
            };

            _harmony = new Harmony(Guid);
            // All patching shares one try block. If an earlier call throws, the later ones are
            // skipped, the error is logged, and the plugin still finishes loading. That includes
            // the soft-dependency patch through LmtyPatch.TryPatch.
            try
            {
                _harmony.PatchAll(typeof(VanillaPatches));
                _harmony.PatchAll(typeof(BirthSpot));
                LmtyPatch.TryPatch(_harmony);
            }
            catch (Exception e)
            {
                Logger.LogError("PenPosts failed to patch: " + e);
            }
            // The first message goes through FileLog with version details. The console line points
            // to that log file.
            FileLog.Info(Logger, "PenPosts " + Version + " loaded.");
            Logger.LogInfo("PenPosts " + Version + " loaded (details in LogOutput.log).");
        }

        private void OnDestroy()
        {
            // Drawn areas are hidden before the patches are removed.
            PenArea.HideAll();
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// In seconds of Time.time.
        /// </summary>
        private const float LookDelay = 0.4f;   // stop this long on a sign before its area appears

        /// <summary>
        /// The sign currently being looked at, and the Time.time when the look at it began. Both
        /// are reset whenever the view leaves a pen sign.
        /// </summary>
        private Sign _lookSign;
        private float _lookSince;

        /// <summary>Shows the area of the pen sign you're looking at, unless you're typing
        /// (a passing glance doesn't count: you stop on the sign for a moment first).</summary>
        private void Update()
        {
            try
            {
                // These three ticks run every frame, before the ShowAreaOnLook check, so turning
                // the area display off does not stop them.
                PenArea.Tick();
                PenShapes.Tick();
                PenGuard.Tick();
                if (!ShowAreaOnLook.Value) return;

                Player player = Player.m_localPlayer;
                // Hover is null when there is no local player or when a text box, menu or chat has
                // focus, so a sign behind an open menu is not treated as looked at.
                GameObject hover = player == null || IsTyping() ? null : player.GetHoverObject();
                // GetComponentInParent finds the Sign even when the hovered object is a child
                // collider of it.
                Sign sign = hover == null ? null : hover.GetComponentInParent<Sign>();
                // A null result is treated as "not a pen sign" and takes the same path as looking
                // at nothing.
                Pen pen = sign == null ? null : PenRegistry.ParseSign(sign);
                if (pen == null)
                {
                    // Clearing the sign here means a glance away and back restarts both the delay
                    // and the shape request.
                    _lookSign = null;
                    return;
                }

                // Reached only on the first frame of looking at a new sign. Restarting the timer
                // here is what makes a passing glance too short to show anything.
                if (_lookSign != sign)
                {
                    _lookSign = sign;
                    _lookSince = Time.time;
                    // Start working out the pen's shape; the area appears once that's done.
                    PenShapes.Request(pen);
                }

                // Called every frame while the look lasts past the delay, passing the configured
                // seconds each time. For example, a look that starts at t = 10.0 s first keeps the
                // area at t = 10.4 s.
                if (Time.time - _lookSince >= LookDelay)
                    PenArea.Keep(pen, ShowAreaSeconds.Value);
            }
            catch (Exception e)
            {
                // Errors are logged at debug level with the message only, and the next frame tries
                // again.
                Logger.LogDebug("Pen area failed: " + e.Message);
            }
        }

        /// <summary>
        /// True while any console, text input, menu, map text field, inventory or focused chat is
        /// open. If one of these checks throws, typing is taken as false and the area logic goes
        /// on.
        /// </summary>
        private static bool IsTyping()
        {
            try
            {
                if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.InTextInput() || InventoryGui.IsVisible())
                    return true;
                Chat chat = Chat.instance;
                return chat != null && chat.HasFocus();
            }
            catch { return false; }
        }
    }
}
