using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HearthBelow.VoxelMagic;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PenPosts.Tests
{
    /// <summary>
    /// A test's own small world, built the way the host builds one: the plug-in loaded by the chainloader
    /// stand-in, the game's singletons and prefabs, flat terrain with its top at y = 0, and what the test adds.
    /// The log lines of the plug-in are kept in Lines.
    /// </summary>
    internal sealed class World : ILogListener
    {
        public readonly List<string> Lines = new List<string>();
        public PenPostsPlugin Plugin;
        public ZNetScene Scene;
        public ObjectDB Db;
        public GameObject Boar, Piggy, Wolf, WolfCub, Hen, Chicken, Egg, Drake, Seeker, SeekerBrute, Food, Knife, DoorPrefab;
        /// <summary>
        /// This is the world last started. Its listener is detached and its folder removed by the
        /// next Start.
        /// </summary>
        private static World s_current;

        public static string ConfigFile => Path.Combine(Paths.ConfigPath, PenPostsPlugin.Guid + ".cfg");

        /// <summary>A new world; config is what the settings file holds before the plug-in loads.</summary>
        public static World Start(string config = null)
        {
            // Tests run one at a time in a single process (parallelization is off for the
            // assembly), so the static state of the game, the plug-in and HerdBell is reset here
            // by hand.
            if (s_current != null) Logger.Listeners.Remove(s_current);
            PlayerLoop.Clear();
            VoxelWorld.Clear();
            global::Console.m_open = TextInput.m_open = Menu.m_open = Minimap.m_open = InventoryGui.m_open = false;
            Chat.instance = null;
            HerdBellMod.HerdBellPlugin.RequireFed.Value = true;
            HerdBellMod.HerdBellPlugin.MaxStored.Value = 5;
            ForgetTold();
            // The previous world's folder goes, unless it holds the run's LogOutput.log (the chainloader keeps it open).
            if (s_current != null && !File.Exists(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"))) Directory.Delete(Paths.BepInExRootPath, true);
            // Each world gets a fresh root, so the settings file is absent unless config is given.
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "penposts-tests", Guid.NewGuid().ToString("N"));
            if (config != null)
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                // This is written before the plug-in loads, so the plug-in reads it as a file from
                // an earlier run.
                File.WriteAllText(ConfigFile, config);
            }
            var w = new World();
            s_current = w;
            Logger.Listeners.Add(w);
            Chainloader.Quiet = true;
            w.Plugin = Chainloader.Load<PenPostsPlugin>();
            w.Build();
            return w;
        }

        // The plug-in's told-once lists and counts start empty, as in a new game.
        private static void ForgetTold()
        {
            foreach (Type t in typeof(PenPostsPlugin).Assembly.GetTypes())
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Constants are skipped. Collections are cleared in place even when the field
                    // is readonly. Ints and bools are reset only when writable, and other types
                    // are left as they are.
                    if (!f.Name.EndsWith("Told", StringComparison.OrdinalIgnoreCase) || f.IsLiteral) continue;
                    object v = f.GetValue(null);
                    if (v is ICollection) v.GetType().GetMethod("Clear")?.Invoke(v, null);
                    else if (v is int && !f.IsInitOnly) f.SetValue(null, 0);
                    else if (v is bool && !f.IsInitOnly) f.SetValue(null, false);
                }
        }

        private void Build()
        {
            var game = new GameObject("_Game");
            game.AddComponent<ZNet>();
            game.AddComponent<ZoneSystem>();
            Scene = game.AddComponent<ZNetScene>();
            // Each entry is "id:name". A creature's m_name "$enemy_" + id turns into these names.
            foreach (var word in new[] { "boar:Boar", "boarpiggy:Piggy", "wolf:Wolf", "wolfcub:Wolf Cub", "hen:Hen", "chicken:Chicken",
                "drake:Drake", "seeker:Seeker", "seekerbrute:Seeker Soldier" })
                Localization.instance.AddWord("enemy_" + word.Split(':')[0], word.Split(':')[1]);

            // Food must exist before any Creature call, because every creature's AI eats it.
            Food = Item("Raspberry");
            // Offspring prefabs are made first, since the parent takes them as an argument.
            Boar = Creature("Boar", "boar", Piggy = Creature("Boar_piggy", "boarpiggy", null));
            Wolf = Creature("Wolf", "wolf", WolfCub = Creature("Wolf_cub", "wolfcub", null));
            Hen = Creature("Hen", "hen", Egg = Item("ChickenEgg"));
            Chicken = Creature("Chicken", "chicken", null);
            // These set up the growth chains: egg → Chicken → Hen, Piggy → Boar, WolfCub → Wolf.
            Egg.AddComponent<EggGrow>().m_grownPrefab = Chicken;
            Piggy.AddComponent<Growup>().m_grownPrefab = Boar;
            WolfCub.AddComponent<Growup>().m_grownPrefab = Wolf;
            Chicken.AddComponent<Growup>().m_grownPrefab = Hen;
            Drake = Creature("Hatchling", "drake", null);
            Drake.GetComponent<Character>().m_flying = true;
            Seeker = Creature("Seeker", "seeker", null);
            SeekerBrute = Creature("SeekerBrute", "seekerbrute", null);

            DoorPrefab = GameObject.Prefab("wood_door");
            // The leaf must stay the door's first child, because Door() removes the collider from
            // GetChild(0).
            var leaf = new GameObject("door");
            leaf.transform.SetParent(DoorPrefab.transform, false);
            Box(leaf, new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 0.1f), "piece");
            DoorPrefab.AddComponent<Door>();

            // The ward, whose area marker PenArea shows: a ring of segments with a tinted material.
            var segment = GameObject.Prefab("AreaMarker_segment");
            var material = new Material(Shader.Find("Custom/Marker")) { color = new Color(1f, 0.5f, 0.2f, 1f) };
            material.SetColor("_EmissionColor", Color.white);
            segment.AddComponent<MeshRenderer>().sharedMaterial = material;
            var ward = GameObject.Prefab("guard_stone");
            var marker = new GameObject("AreaMarker");
            marker.transform.SetParent(ward.transform, false);
            // The marker starts hidden, as a ward's does.
            marker.SetActive(false);
            var projector = marker.AddComponent<CircleProjector>();
            projector.m_prefab = segment;
            ward.AddComponent<PrivateArea>().m_areaMarker = projector;

            Knife = GameObject.Prefab("KnifeButcher");
            var knife = Knife.AddComponent<ItemDrop>().m_itemData.m_shared;
            // This 1000 is the "game's own" damage the settings tests expect to see restored.
            knife.m_damages.m_damage = 1000f;
            knife.m_tamedOnly = true;
            Scene.m_prefabs.AddRange(new[] { Boar, Piggy, Wolf, WolfCub, Hen, Chicken, Egg, Drake, Seeker, SeekerBrute, Food, DoorPrefab, ward, Knife });

            var items = new GameObject("_ObjectDB");
            // Items are added while the object is inactive, so ObjectDB's Awake sees the knife
            // when it is activated.
            items.SetActive(false);
            Db = items.AddComponent<ObjectDB>();
            Db.m_items.Add(Knife);
            items.SetActive(true);

            // The box spans y −10 to 0 and x, z −200 to 200.
            Terrain(new Vector3(0f, -5f, 0f), new Vector3(400f, 10f, 400f));
        }

        private static GameObject Item(string name)
        {
            var prefab = GameObject.Prefab(name);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<ItemDrop>();
            return prefab;
        }

        // A creature prefab that doesn't move or breed on its own unless a test says so.
        private GameObject Creature(string name, string word, GameObject offspring)
        {
            var prefab = GameObject.Prefab(name);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Character>().m_name = "$enemy_" + word;
            prefab.AddComponent<Tameable>();
            var ai = prefab.AddComponent<MonsterAI>();
            // A speed of 0 keeps animals where a test puts them.
            ai.m_speed = 0f;
            ai.m_consumeItems.Add(Food.GetComponent<ItemDrop>());
            var proc = prefab.AddComponent<Procreation>();
            proc.m_offspring = offspring;
            // At 1e6 s between updates, procreation never runs within a test.
            proc.m_updateInterval = 1e6f;
            return prefab;
        }

        public static GameObject Box(GameObject go, Vector3 center, Vector3 size, string layer)
        {
            go.layer = LayerMask.NameToLayer(layer);
            var box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            return go;
        }

        /// <summary>A block of terrain (a box on the layer "terrain").</summary>
        public GameObject Terrain(Vector3 center, Vector3 size) => Box(new GameObject("terrain"), center, size, "terrain");

        /// <summary>A fence piece from one spot to another on the floor at their height: 0.2 m thick, a WearNTear with a ZNetView.</summary>
        public GameObject Wall(Vector3 from, Vector3 to, float height = 2f)
        {
            var piece = new GameObject("wood_wall");
            // The piece is kept inactive until it is placed and its collider is sized, so its
            // components wake with the final shape.
            piece.SetActive(false);
            piece.AddComponent<ZNetView>();
            piece.AddComponent<WearNTear>();
            piece.AddComponent<Piece>();
            // LookRotation points the local z along the wall. The box is then 0.2 m across, as
            // long as the wall, and has its bottom on the floor.
            piece.transform.SetPositionAndRotation((from + to) * 0.5f, Quaternion.LookRotation(to - from, Vector3.up));
            Box(piece, new Vector3(0f, height * 0.5f, 0f), new Vector3(0.2f, height, (to - from).magnitude), "piece");
            piece.SetActive(true);
            return piece;
        }

        /// <summary>A square fence round center whose inner faces are side metres apart, on the floor at center's
        /// height; with a gap that many metres wide in the middle of its south side. Returns the pieces.</summary>
        public List<GameObject> Fence(Vector3 center, float side, float gap = 0f)
        {
            // The extra 0.1 is half the wall's thickness. With side 8, h is 4.1 and the inner
            // faces sit at ±4.0.
            float h = side * 0.5f + 0.1f;
            Vector3 sw = center + new Vector3(-h, 0f, -h), se = center + new Vector3(h, 0f, -h);
            Vector3 ne = center + new Vector3(h, 0f, h), nw = center + new Vector3(-h, 0f, h);
            var pieces = new List<GameObject> { Wall(se, ne), Wall(ne, nw), Wall(nw, sw) };
            if (gap <= 0f) pieces.Add(Wall(sw, se));
            else
            {
                // The south side is split around a centred gap. With side 8 and gap 2, the pieces
                // run x −4.1 to −1 and 1 to 4.1.
                pieces.Add(Wall(sw, center + new Vector3(-gap * 0.5f, 0f, -h)));
                pieces.Add(Wall(center + new Vector3(gap * 0.5f, 0f, -h), se));
            }
            return pieces;
        }

        /// <summary>A door of the wood_door prefab standing open at a spot (its own collider swung away).</summary>
        public GameObject Door(Vector3 at)
        {
            var door = UnityEngine.Object.Instantiate(DoorPrefab, at, Quaternion.identity);
            // With the leaf's collider gone, the door blocks nothing, as if open.
            UnityEngine.Object.Destroy(door.transform.GetChild(0).GetComponent<BoxCollider>());
            return door;
        }

        /// <summary>A sign with these words written on it, facing north (or yaw degrees round).</summary>
        public Sign Sign(Vector3 at, string text, float yaw = 0f)
        {
            var go = new GameObject("sign");
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            var sign = go.AddComponent<Sign>();
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            go.SetActive(true);
            // The text is set after activation, on the live Sign.
            sign.SetText(text);
            return sign;
        }

        /// <summary>A live copy of a creature prefab at a spot, tamed unless said otherwise.</summary>
        public Character Animal(GameObject prefab, Vector3 at, bool tamed = true)
        {
            var c = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Character>();
            c.SetTamed(tamed);
            return c;
        }

        /// <summary>The local player at a spot, looking at what it's given.</summary>
        public Player Player(Vector3 at, Component looksAt = null)
        {
            var go = new GameObject("Player");
            go.transform.position = at;
            var p = go.AddComponent<Player>();
            p.m_hovering = looksAt != null ? looksAt.gameObject : null;
            return p;
        }

        public void Run(float seconds) => PlayerLoop.Run(seconds);

        /// <summary>Runs frames until the sign's pen has been measured (at most that many seconds); its pen.</summary>
        public Pen Measured(Sign sign, float most = 60f)
        {
            // This checks every 0.5 s. If neither Measured nor Forced comes up in time, the pen is
            // returned unmeasured.
            for (float t = 0f; t < most; t += 0.5f)
            {
                Pen pen = PenRegistry.ParseSign(sign);
                if (pen != null && (pen.Measured || pen.Forced)) return pen;
                PlayerLoop.Run(0.5f);
            }
            return PenRegistry.ParseSign(sign);
        }

        /// <summary>The sign's hover text once the plug-in's one-second cache of it has run out.</summary>
        public string Hover(Sign sign)
        {
            // Waiting 1.1 s outlasts the one-second hover cache.
            Run(1.1f);
            return sign.GetHoverText();
        }

        public bool Logged(string part) => Lines.Exists(l => l.Contains(part));

        /// <summary>
        /// A null message is kept as an empty line.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs e) => Lines.Add(e.Data?.ToString() ?? "");
        public void Dispose() { }
    }

}
