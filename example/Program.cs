// The start: the host's part for PenPosts. BepInEx's chainloader loads the plug-in, and the game runs a few
// seconds of frames in a small world: terrain, a closed fence with a door, a pen sign inside, two tamed boars
// inside and one outside, and the player looking at the sign. It prints what the player sees on the sign.
using BepInEx.Bootstrap;
using PenPosts;
using UnityEngine;

internal static class Program
{
    private static void Main(string[] args)
    {
        string text = args.Length > 0 ? args[0] : "Pen 8 Boar 2";
        Chainloader.Load<PenPostsPlugin>();

        GameObject game = new GameObject("_Game");
        game.AddComponent<ZNet>();
        ZoneSystem zones = game.AddComponent<ZoneSystem>();
        ZNetScene scene = game.AddComponent<ZNetScene>();
        Localization.instance.AddWord("enemy_boar", "Boar");
        Localization.instance.AddWord("enemy_boarpiggy", "Piggy");
        GameObject piggy = Creature("Boar_piggy", "$enemy_boarpiggy", null);
        GameObject boar = Creature("Boar", "$enemy_boar", piggy);
        GameObject door = GameObject.Prefab("wood_door");
        Box(door, new Vector3(0f, 1f, 0f), new Vector3(1.6f, 2f, 0.1f), "piece");
        door.AddComponent<Door>();
        scene.m_prefabs.AddRange(new[] { boar, piggy, door });

        // The ground, and a 10 m by 10 m fence round the middle with a door in its south side.
        Box(new GameObject("terrain"), new Vector3(0f, -5f, 0f), new Vector3(200f, 10f, 200f), "terrain");
        Fence(new Vector3(-5f, 0f, -5f), new Vector3(-1f, 0f, -5f));
        Fence(new Vector3(1f, 0f, -5f), new Vector3(5f, 0f, -5f));
        Fence(new Vector3(5f, 0f, -5f), new Vector3(5f, 0f, 5f));
        Fence(new Vector3(5f, 0f, 5f), new Vector3(-5f, 0f, 5f));
        Fence(new Vector3(-5f, 0f, 5f), new Vector3(-5f, 0f, -5f));
        Object.Instantiate(door, new Vector3(0f, 0f, -5f), Quaternion.identity);

        GameObject signObject = new GameObject("sign");
        signObject.SetActive(false);
        signObject.AddComponent<ZNetView>();
        Sign sign = signObject.AddComponent<Sign>();
        signObject.transform.position = new Vector3(0f, 0.5f, 1f);
        signObject.SetActive(true);
        sign.SetText(text);

        foreach (Vector3 at in new[] { new Vector3(-2f, 0f, 2f), new Vector3(2f, 0f, -2f), new Vector3(8f, 0f, 0f) })
            Object.Instantiate(boar, at, Quaternion.identity).GetComponent<Character>().SetTamed(true);

        GameObject you = new GameObject("Player");
        Player player = you.AddComponent<Player>();
        you.transform.position = new Vector3(0f, 0f, -2f);
        player.m_hovering = signObject;

        PlayerLoop.Run(5f);
        System.Console.WriteLine(sign.GetHoverText());
    }

    private static GameObject Creature(string name, string shownName, GameObject offspring)
    {
        GameObject prefab = GameObject.Prefab(name);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Character>().m_name = shownName;
        prefab.AddComponent<Tameable>();
        prefab.AddComponent<MonsterAI>().m_speed = 0f;
        if (offspring != null) prefab.AddComponent<Procreation>().m_offspring = offspring;
        return prefab;
    }

    private static void Fence(Vector3 from, Vector3 to)
    {
        GameObject piece = new GameObject("wood_wall");
        piece.SetActive(false);
        piece.AddComponent<ZNetView>();
        piece.AddComponent<WearNTear>();
        piece.transform.SetPositionAndRotation((from + to) * 0.5f, Quaternion.LookRotation(to - from, Vector3.up));
        Box(piece, new Vector3(0f, 1f, 0f), new Vector3(0.2f, 2f, (to - from).magnitude), "piece");
        piece.SetActive(true);
    }

    private static void Box(GameObject go, Vector3 center, Vector3 size, string layer)
    {
        go.layer = LayerMask.NameToLayer(layer);
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }
}
