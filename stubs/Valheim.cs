// Stand-in for Valheim's own types (global namespace, as in the game), written for PenPosts from how it
// calls them: the game's rules it patches or calls, and plain fields for the rest. Not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZDOVars
{
    /// <summary>
    /// Uses string.GetHashCode, which .NET may vary from one process to the next, whereas the game
    /// keys ZDO values by a stable hash of the name.
    /// </summary>
    public static readonly int s_text = "text".GetHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public void Set(int hash, string value) => m_values[hash] = value;
    public string GetString(int hash, string defaultValue = "") => m_values.TryGetValue(hash, out object v) && v is string s ? s : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Always false here, whereas the game returns true when it runs as a dedicated server.
    /// </summary>
    public bool IsDedicated() => false;
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);
    public List<string> GetPrefabNames() => m_prefabs.ConvertAll(p => p.name);
    // every zone is loaded here
    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => true;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private static readonly int Terrain = LayerMask.GetMask("terrain");
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Always true here, whereas the game reports false for a point whose zone is not loaded yet.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;

    /// <summary>The highest terrain surface at p's x and z: the land on top, even over a cave.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        bool hit = Physics.Raycast(new Vector3(p.x, 10000f, p.z), Vector3.down, out RaycastHit h, 20000f, Terrain, QueryTriggerInteraction.Ignore);
        height = hit ? h.point.y : 0f;
        return hit;
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    public void AddWord(string key, string value) => m_words[key] = value;

    /// <summary>Each "$word" token replaced by its word, where the table has it.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$[A-Za-z0-9_]+",
            m => m_words.TryGetValue(m.Value.Substring(1), out string w) ? w : m.Value);
    }
}

public static class Utils
{
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }

    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
}

// --- the UI checks: closed unless the host opens them ---
public class Console { public static bool m_open; public static bool IsVisible() => m_open; }
public class TextInput { public static bool m_open; public static bool IsVisible() => m_open; }
public class Menu { public static bool m_open; public static bool IsVisible() => m_open; }
public class Minimap { public static bool m_open; public static bool InTextInput() => m_open; }
public class InventoryGui { public static bool m_open; public static bool IsVisible() => m_open; }
public class Chat { public static Chat instance; public bool m_focus; public bool HasFocus() => m_focus; }

// --- building ---
public class Piece : MonoBehaviour { }
public class Door : MonoBehaviour { }

public class WearNTear : MonoBehaviour
{
    /// <summary>
    /// Both bodies are empty here, whereas the game's WearNTear does the piece's setup and teardown
    /// in Awake and OnDestroy.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
    public LayerMask m_mask;
}

public class PrivateArea : MonoBehaviour
{
    public CircleProjector m_areaMarker;
}

public class Sign : MonoBehaviour
{
    public string m_defaultText = "";
    private ZNetView m_nview;
    private bool m_isViewable = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Writes the text into the sign's ZDO.</summary>
    public void SetText(string text) => m_nview.GetZDO().Set(ZDOVars.s_text, text);

    /// <summary>Stand-in helper: whether this PC may show the author's text.</summary>
    public void SetViewable(bool viewable) => m_isViewable = viewable;

    /// <summary>What this PC shows: the written text, unless it may not show it.</summary>
    public string GetText() => m_isViewable && m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText) : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "\"" + GetText() + "\"";
}

// --- items ---
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public HitData.DamageTypes m_damages;
            public bool m_tamedOnly;
        }
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) => m_items = new List<GameObject>(other.m_items);

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i != null && i.name == name);
}

public class EggGrow : MonoBehaviour { public GameObject m_grownPrefab; }
public class Growup : MonoBehaviour { public GameObject m_grownPrefab; }

// --- creatures ---
public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_flying;
    public float m_health = 100f;
    private float m_hp = -1f;
    private bool m_tamed;
    private float m_underWorldCheckTimer;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        if (m_hp < 0f) m_hp = m_health;
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update() => UnderWorldCheck(Time.deltaTime);

    public virtual bool IsPlayer() => false;
    public bool IsFlying() => m_flying;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public float GetHealth() => m_hp;
    public float GetMaxHealth() => m_health;
    public void SetHealth(float health) => m_hp = health;

    /// <summary>Every 5 seconds a creature more than 1 m under the ground height is put on the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UnderWorldCheck(float dt)
    {
        m_underWorldCheckTimer += dt;
        if (m_underWorldCheckTimer < 5f) return;
        m_underWorldCheckTimer = 0f;
        Vector3 p = transform.position;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float ground) && p.y < ground - 1f)
            transform.position = new Vector3(p.x, ground, p.z);
    }
}

public class Humanoid : Character
{
    /// <summary>What the player looks at; the host sets it.</summary>
    public GameObject m_hovering;
    public GameObject GetHoverObject() => m_hovering;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
}

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_fedUntil = -1f;
    public bool m_saddled;
    public bool m_ridden;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsHungry() => Time.time >= m_fedUntil;

    public void OnConsumedItem(ItemDrop item) => m_fedUntil = Time.time + m_fedDuration;
    public bool HaveSaddle() => m_saddled;
    public bool HaveRider() => m_ridden;
}

public class BaseAI : MonoBehaviour
{
    public static List<BaseAI> BaseAIInstances = new List<BaseAI>();
    /// <summary>
    /// A fixed seed makes every run pick the same sequence of random move targets, unlike the game,
    /// whose random movement is not seeded the same each run.
    /// </summary>
    private static readonly System.Random s_random = new System.Random(7);
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public float m_speed = 1.5f;
    protected Character m_character;
    protected Tameable m_tamable;
    private float m_randomMoveUpdateTimer;
    private Vector3 m_randomMoveTarget;
    private bool m_reachedRandomMoveTarget;
    private bool m_patrol;
    private Vector3 m_patrolPoint;
    private bool m_alerted;

    protected virtual void Awake()
    {
        BaseAIInstances.Add(this);
        m_character = GetComponent<Character>();
        m_tamable = GetComponent<Tameable>();
    }

    protected virtual void OnDestroy() => BaseAIInstances.Remove(this);

    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alerted) => m_alerted = alerted;
    private void SetPatrolPoint(Vector3 point) { m_patrol = true; m_patrolPoint = point; }
    public void ResetPatrolPoint() => m_patrol = false;

    protected bool GetPatrolPoint(out Vector3 point)
    {
        point = m_patrolPoint;
        return m_patrol;
    }

    protected void IdleMovement(float dt)
    {
        Vector3 centerPoint = m_character != null && m_character.IsTamed() ? transform.position : m_patrolPoint;
        if (GetPatrolPoint(out Vector3 point)) centerPoint = point;
        RandomMovement(dt, centerPoint, true);
    }

    /// <summary>Every few seconds a new spot within range of centerPoint: on the ground height with snapToGround,
    /// a few metres over the ground for a flyer; then toward it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RandomMovement(float dt, Vector3 centerPoint, bool snapToGround)
    {
        m_randomMoveUpdateTimer -= dt;
        if (m_randomMoveUpdateTimer <= 0f)
        {
            m_randomMoveUpdateTimer = m_randomMoveInterval;
            double a = s_random.NextDouble() * Math.PI * 2.0, r = s_random.NextDouble() * m_randomMoveRange;
            Vector3 target = centerPoint + new Vector3((float)Math.Cos(a) * (float)r, 0f, (float)Math.Sin(a) * (float)r);
            if ((snapToGround || m_character.IsFlying()) && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(target, out float ground))
                target.y = m_character.IsFlying() ? ground + 2f + (float)s_random.NextDouble() * 4f : ground;
            m_randomMoveTarget = target;
            m_reachedRandomMoveTarget = false;
        }
        if (!m_reachedRandomMoveTarget) MoveTowards(m_randomMoveTarget, dt);
    }

    private static readonly int Solid = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");

    /// <summary>A flyer goes straight there; a walker along the floor, stopped by what stands in its way.</summary>
    protected void MoveTowards(Vector3 target, float dt)
    {
        Vector3 from = transform.position;
        Vector3 to = target - from;
        if (!m_character.IsFlying()) to.y = 0f;
        float step = m_speed * dt;
        if (to.magnitude < 0.05f)
        {
            m_reachedRandomMoveTarget = true;
            return;
        }
        Vector3 next = from + (to.magnitude <= step ? to : to.normalized * step);
        if (!m_character.IsFlying())
        {
            if (Physics.Linecast(from + Vector3.up * 0.5f, next + Vector3.up * 0.5f, Solid, QueryTriggerInteraction.Ignore))
            {
                m_reachedRandomMoveTarget = true;   // as far as it gets
                return;
            }
            if (Physics.Raycast(next + Vector3.up, Vector3.down, out RaycastHit floor, 3f, Solid, QueryTriggerInteraction.Ignore))
                next.y = floor.point.y;
        }
        transform.position = next;
    }
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeSearchRange = 5f;
    private ItemDrop m_consumeTarget;
    private GameObject m_follow;
    private Character m_targetCreature;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
    public Character GetTargetCreature() => m_targetCreature;
    public void SetTargetCreature(Character c) => m_targetCreature = c;

    private void Update()
    {
        float dt = Time.deltaTime;
        if (UpdateConsumeItem(dt)) return;
        if (m_follow != null)
        {
            if (Vector3.Distance(m_follow.transform.position, transform.position) > 3f) MoveTowards(m_follow.transform.position, dt);
            return;
        }
        IdleMovement(dt);
    }

    /// <summary>A hungry tame animal takes the nearest of its consume items lying within range and eats it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UpdateConsumeItem(float dt)
    {
        // The item is eaten at once from up to m_consumeSearchRange away, whereas the game's
        // MonsterAI first moves to the item and consumes it only when it gets there.
        if (m_consumeItems.Count == 0 || m_tamable == null || !m_tamable.IsHungry()) return false;
        m_consumeTarget = null;
        float best = m_consumeSearchRange;
        foreach (ItemDrop item in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            float d = Vector3.Distance(item.transform.position, transform.position);
            if (d <= best && m_consumeItems.Exists(c => c != null && c.name == Utils.GetPrefabName(item.gameObject)))
            {
                best = d;
                m_consumeTarget = item;
            }
        }
        if (m_consumeTarget == null) return false;
        m_tamable.OnConsumedItem(m_consumeTarget);
        UnityEngine.Object.Destroy(m_consumeTarget.gameObject);
        m_consumeTarget = null;
        return true;
    }
}

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_spawnOffset = 2f;
    public GameObject m_offspring;
    private GameObject m_myPrefab;
    private GameObject m_offspringPrefab;
    private Character m_character;
    private Tameable m_tameable;
    private float m_timer;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        if (ZNetScene.instance == null) return;
        m_myPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
        if (m_offspring != null) m_offspringPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(m_offspring));
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer = 0f;
        Procreate();
    }

    /// <summary>A fed, tamed animal breeds while its kind and its offspring within m_totalCheckRange are under
    /// m_maxCreatures and a partner stands within m_partnerCheckRange: one call, one birth, behind the mother.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        // Birth comes on the same call that passes the checks, whereas the game first makes the
        // animal pregnant, by chance, and gives birth only after a pregnancy time.
        if (m_character == null || !m_character.IsTamed() || m_myPrefab == null || m_offspring == null) return;
        if (m_tameable != null && m_tameable.IsHungry()) return;
        Vector3 pos = transform.position;
        int count = SpawnSystem.GetNrOfInstances(m_myPrefab, pos, m_totalCheckRange, false, false);
        if (m_offspringPrefab != null) count += SpawnSystem.GetNrOfInstances(m_offspringPrefab, pos, m_totalCheckRange, false, false);
        if (count >= m_maxCreatures || SpawnSystem.GetNrOfInstances(m_myPrefab, pos, m_partnerCheckRange, false, true) < 2) return;
        GameObject young = UnityEngine.Object.Instantiate<GameObject>(m_offspring, pos - transform.forward * m_spawnOffset, Quaternion.LookRotation(-transform.forward, Vector3.up));
        Character c = young.GetComponent<Character>();
        if (c != null) c.SetTamed(true);
    }
}

public static class SpawnSystem
{
    /// <summary>The live objects named after the prefab (its "(Clone)"s) within maxRange of center; with
    /// procreationOnly, the tamed ones that can breed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly, bool procreationOnly)
    {
        // eventCreaturesOnly is ignored here, whereas the game then counts only creatures spawned
        // by an event.
        string name = prefab.name + "(Clone)";
        int count = 0;
        foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            if (view.gameObject.name != name || Vector3.Distance(view.transform.position, center) > maxRange) continue;
            if (procreationOnly && (view.GetComponent<Procreation>() == null || !view.GetComponent<Character>().IsTamed())) continue;
            count++;
        }
        return count;
    }
}
