using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PenPosts {
  // A pen parsed from one sign: where it is, how wide, what ground it keeps to,
  // and the breeding caps its words carry.
  internal sealed class Pen {
    public Sign Sign;
    public Vector3 Center;
    public Quaternion Facing = Quaternion.identity;     // where the sign is facing; a square pen's lines follow it
    public float SignRadius = -1f;      // metres as the sign asked, -1 when it didn't
    public float Radius;                // after DefaultRadius and MaxRadius
    public int Cap;
    public string Title, Rest = "";
    public int ReadAs = -1;          // which reading of the words Rest below is; -1 until read
    public int ToldAs = -1;          // the reading already reported once
    public PenText.Caps Caps;        // every breeding cap the sign wrote
    public PenForm Form;             // what the sign asked for, by its words
    public PenShape Shape;       // the ground it keeps to; null when there is none
    public string ShapeNote = "";     // why there is no shape, for the log
    public float ShapeCheckedAt = -999f;
    public float ChangedAt = -999f;
    public bool Measured;
    public List<GapMark> Gaps = new List<GapMark>();
    public bool Cave;                   // written on a sign with the pen inside a cave
    public float LevelAt = -999f;       // when the pen's level was last read
    public Vector3 LevelPos;
    public float Floor;                 // the pen's floor height
    public PenRoof Roof;                // the cave's ceiling
    public bool Square => Form == PenForm.Square
      || (Form == PenForm.Auto && PenPostsPlugin.FallbackShape != null
        && PenPostsPlugin.FallbackShape.Value == FallbackForm.Square);
    public bool Forced => Form != PenForm.Auto;  // the words say which shape
  }

  // The pens, found from the signs. A pen is anything written as
  // "pen" + metres + words; the words are read by PenText.
  internal static class PenRegistry {
    private static readonly List<Sign> Signs = new List<Sign>();
    private static readonly Dictionary<int, KeyValuePair<string, Pen>> Parsed
      = new Dictionary<int, KeyValuePair<string, Pen>>();
    private static readonly Regex Tags = new Regex("<[^>]*>",
      RegexOptions.Compiled);
    /// <summary>
    /// "pen" must not be followed by a letter, then an optional ':' or '-', and an optional number
    /// with a '.' or ',' decimal and an optional 'm'. The rest, over every line, is group 2. "Pen:
    /// 12,5m Boars 4" gives 12.5 and " Boars 4".
    /// </summary>
    private static readonly Regex PenRx = new Regex(
      @"^\s*pen(?![a-z])\s*[:\-]?\s*(?:(\d+(?:[.,]\d+)?)\s*m?\b)?(.*)$",
      RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    // which ground the sign keeps in, from its words (PenForm)
    private static readonly Regex RoundRx = new Regex(@"\b(?:round|circle)\b",
      RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex SquareRx = new Regex(@"\b(?:square|box)\b",
      RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private const float CaveDepth = 6f;

    // the loaded signs (Add below), with destroyed ones dropped
    internal static List<Sign> AllSigns() {
      Signs.RemoveAll(s => s == null);
      return Signs;
    }

    private static readonly List<Pen> s_pens = new List<Pen>();
    private static float s_pensAt = -999f;
    private static int s_pensSigns = -1;

    // The pens found, from the signs. Recomputed at most once a second, since
    // mobs ask often and each ask parses.
    internal static List<Pen> Pens() {
      // The cached list is kept for under a second, while the sign count is unchanged and the
      // clock hasn't gone back.
      if (Time.time - s_pensAt < 1f && s_pensSigns == Signs.Count && Time.time >= s_pensAt) return s_pens;
      s_pensAt = Time.time;
      s_pens.Clear();
      // The loop runs backwards so RemoveAt skips no sign, which makes the list run opposite to
      // Signs.
      for (int i = Signs.Count - 1; i >= 0; i--) {
        Sign s = Signs[i];
        if (s == null) { Signs.RemoveAt(i); continue; }
        Pen pen = null;
        // A sign whose parse throws gives no pen this round.
        try { pen = ParseSign(s); } catch { }
        if (pen != null) {
          s_pens.Add(pen);
          try { NoteShown(s); TellRead(pen); } catch { }
        }
      }
      s_pensSigns = Signs.Count;
      // The sweep runs from here every 30 s, or when the clock went back.
      if (Time.time - s_sweptAt > SweepEvery || Time.time < s_sweptAt) Sweep();
      return s_pens;
    }

    // Signs that were unloaded leave their parsed entries behind; drop them
    // every SweepEvery seconds so the table doesn't keep growing.
    private static float s_sweptAt = -999f;
    private static int s_sweepTold;
    private const float SweepEvery = 30f;

    private static void Sweep() {
      s_sweptAt = Time.time;
      HashSet<int> alive = new HashSet<int>();
      foreach (Sign s in Signs) if (s != null) alive.Add(s.GetInstanceID());
      List<int> gone = new List<int>();
      int lost = 0;
      foreach (KeyValuePair<int, KeyValuePair<string, Pen>> e in Parsed) {
        Pen pen = e.Value.Value;
        // A pen lives while its sign does. An entry that isn't a pen lives while its id is among
        // the loaded signs.
        bool live = pen != null ? pen.Sign != null : alive.Contains(e.Key);
        if (!live) { gone.Add(e.Key); if (pen != null) lost++; }
      }
      foreach (int id in gone) Parsed.Remove(id);
      if (gone.Count > 0 && s_sweepTold < 5) {
        s_sweepTold++;
        PenPostsPlugin.Log?.LogInfo($"Forgot {lost} pen(s) and {gone.Count - lost} other "
          + $"sign(s) that were unloaded; {Parsed.Count} loaded sign(s) remain known.");
      }
    }

    // Drop every read pen's shape and its clock, so the next read starts again.
    internal static void ResetShapes() {
      PenShapes.Clear();
      foreach (KeyValuePair<string, Pen> e in Parsed.Values) {
        Pen p = e.Value;
        if (p == null) continue;
        p.Shape = null;
        p.ShapeNote = "";
        p.ShapeCheckedAt = -999f;
        p.Measured = false;
        p.Gaps.Clear();
      }
    }

    // ---- feeding it, called by the hooks ----

    public static void Add(Sign s) {
      if (s != null && !Signs.Contains(s)) Signs.Add(s);
    }

    // Private fields: the ZNetView (to read the stored text) and whether the
    // sign's own filter lets it be shown. Looked up once.
    private static AccessTools.FieldRef<Sign, ZNetView> s_signView;
    private static AccessTools.FieldRef<Sign, bool> s_signViewable;
    private static bool s_signFieldsTried;

    private static void SignFields() {
      if (s_signFieldsTried) return;
      s_signFieldsTried = true;
      try { s_signView = AccessTools.FieldRefAccess<Sign, ZNetView>("m_nview"); }
      catch { s_signView = null; }
      try { s_signViewable = AccessTools.FieldRefAccess<Sign, bool>("m_isViewable"); }
      catch { s_signViewable = null; }
    }

    // What the sign holds, whether or not this PC filtered what it shows.
    internal static string Written(Sign s) {
      SignFields();
      ZNetView nv = s_signView != null ? s_signView(s) : null;
      if (nv == null) nv = s.GetComponent<ZNetView>();
      if (nv == null || !nv.IsValid()) return null;
      return nv.GetZDO().GetString(ZDOVars.s_text, s.m_defaultText);
    }

    // The sign shows its words as they're written, not hidden by a filter.
    internal static bool ShownAsWritten(Sign s) {
      if (s == null) return false;
      try {
        SignFields();
        if (s_signViewable != null && !s_signViewable(s)) return false;
        // Any difference between what shows and what's stored counts as filtered.
        return s.GetText() == Written(s);
      } catch { return false; }
    }

    // The ids whose sign has been showing something else for a while, each told
    // once; and when each was first seen like that, so a sign that only fills in
    // after its first look isn't reported.
    private static readonly Dictionary<int, float> s_shownOtherSince = new Dictionary<int, float>();
    private static readonly HashSet<int> s_shownOtherTold = new HashSet<int>();

    // Tell a sign that shows something else than what's written on it, once.
    private static void NoteShown(Sign s) {
      // At most 5 signs are reported in all.
      if (s_shownOtherTold.Count >= 5) return;
      int id = s.GetInstanceID();
      if (s_shownOtherTold.Contains(id)) return;
      if (ShownAsWritten(s)) { s_shownOtherSince.Remove(id); return; }
      float since;
      if (!s_shownOtherSince.TryGetValue(id, out since)) {
        s_shownOtherSince[id] = Time.time;
        return;
      }
      // A sign must differ for 5 s before it is told.
      if (Time.time - since < 5f) return;
      s_shownOtherTold.Add(id);
      s_shownOtherSince.Remove(id);
      SignFields();
      // When the field couldn't be found, the sign is reported as filtered.
      bool filtered = s_signViewable == null || s_signViewable(s);
      string showing = s.GetText() ?? "";
      if (showing.Length > 40) showing = showing.Substring(0, 40) + "...";
      Vector3 at = s.transform.position;
      PenPostsPlugin.Log?.LogInfo($"The pen sign at {at.x:0}, {at.z:0} shows \"{showing}\" here, not what's written on it "
        + (filtered ? "(filtered)" : "(its author's text is hidden on this PC)") + ": "
        + "the pen is read from what's written, so every PC finds the same pen; its hover text leaves out the sign's own words.");
    }

    // A pen's name for a log line: its words' title if it has one, else where its sign is.
    internal static string NameOf(Pen pen) {
      if (pen == null) return "?";
      if (!string.IsNullOrEmpty(pen.Title)) return "'" + pen.Title + "'";
      Vector3 p = pen.Sign != null ? pen.Sign.transform.position : pen.Center;
      return string.Format("at {0:0}, {1:0}", p.x, p.z);
    }

    // Cached per sign by the words written on it.
    public static Pen ParseSign(Sign s) {
      if (s == null) return null;
      string text;
      try { text = Written(s); } catch { return null; }
      // The pen is read from the stored words, so every PC reads the same pen
      // whatever its own chat filter hides.
      if (string.IsNullOrEmpty(text)) return null;
      int id = s.GetInstanceID();
      KeyValuePair<string, Pen> prev;
      // The cache is by instance id and exact text, and texts that aren't pens are cached too, as
      // null. An unchanged text keeps its pen, but the sign may have moved, so the spot and facing
      // are refreshed.
      if (Parsed.TryGetValue(id, out prev) && prev.Key == text) {
        if (prev.Value != null) {
          prev.Value.Center = s.transform.position;     // the cache keys on the words; refresh the spot
          prev.Value.Facing = FacingOf(s);
          // the cap words may name a kind whose name the game only just settled
          if (prev.Value.ReadAs != ReadStamp()) ReadCaps(prev.Value);
        }
        return prev.Value;
      }
      Pen parsed = null;
      // Rich-text tags are stripped before matching.
      string clean = Tags.Replace(text, "").Trim();
      Match m = PenRx.Match(clean);
      if (m.Success) {
        float asked = -1f;
        // A ',' becomes '.', with the invariant culture, so "2,5" is 2.5 whatever the PC's locale.
        if (m.Groups[1].Success && float.TryParse(m.Groups[1].Value.Replace(',', '.'),
          NumberStyles.Float, CultureInfo.InvariantCulture, out float r))
          asked = Mathf.Max(0f, r);
        string rest = m.Groups[2].Value;
        // Square words win when both kinds appear.
        PenForm form = SquareRx.IsMatch(rest) ? PenForm.Square
          : RoundRx.IsMatch(rest) ? PenForm.Round : PenForm.Auto;
        parsed = new Pen { Sign = s, Center = s.transform.position, Facing = FacingOf(s),
          SignRadius = asked, Radius = RadiusOf(asked), Form = form, Rest = rest };
        ReadCaps(parsed);
      }
      Parsed[id] = new KeyValuePair<string, Pen>(text, parsed);
      return parsed;
    }
    // Everything ReadCaps depends on beside the words themselves: the version of
    // the creatures' names read so far, and whether one number is shared.
    internal static int ReadStamp() {
      // The stamp is the names' version times 2, plus 1 when shared. Version 3 and shared give 7;
      // names not ready give 0 or 1. TellRead reads it back: 2 or more means names, and the low
      // bit means shared.
      int names = CreatureNames.Ready() ? CreatureNames.Version * 2 : 0;
      // A missing setting counts as shared, as in ReadCaps.
      int shared = PenPostsPlugin.ShareNumber != null && !PenPostsPlugin.ShareNumber.Value ? 0 : 1;
      return names + shared;
    }

    private static void ReadCaps(Pen pen) {
      int stamp = ReadStamp();
      bool names = CreatureNames.Ready();
      bool shared = PenPostsPlugin.ShareNumber == null || PenPostsPlugin.ShareNumber.Value;
      PenText.Caps caps;
      try {
        caps = PenText.Parse(pen.Rest, names ? CreatureNames.Is : null, shared);
      } catch (Exception e) {
        PenPostsPlugin.Log?.LogDebug("Reading a pen sign with the creatures' names failed: " + e.Message);
        // The fallback parse runs without the creatures' names.
        caps = PenText.Parse(pen.Rest);
      }
      pen.Caps = caps;
      pen.Cap = caps.Cap;
      pen.Title = caps.Title;
      pen.ReadAs = stamp;
    }

    // Once per sign and reading: shows what the words were taken to mean.
    private static readonly HashSet<string> s_readTold = new HashSet<string>();

    private static void TellRead(Pen pen) {
      // Each reading is told once, and at most 20 are told in all.
      if (pen.ToldAs == pen.ReadAs || s_readTold.Count >= 20 || pen.Sign == null) return;
      try {
        // With no caps, the reading is marked told without a line.
        if (pen.Caps == null || (pen.Caps.Kinds.Count == 0 && pen.Caps.Cap == 0)) { pen.ToldAs = pen.ReadAs; return; }
        // This isn't marked told, so a later Pens() tries again.
        if (!ShownAsWritten(pen.Sign)) return;   // this PC filtered what it shows
        pen.ToldAs = pen.ReadAs;      // only once certain — a filtered sign reads again later
        bool names = pen.ReadAs >= 2, shared = (pen.ReadAs & 1) != 0;
        string words = Tags.Replace((Written(pen.Sign) ?? ""), "").Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (words.Length > 60) words = words.Substring(0, 60) + "...";
        // The same words and reading on another sign aren't told twice.
        if (!s_readTold.Add(words + "|" + pen.ReadAs)) return;   // same words on another sign
        string caps = pen.Caps.Kinds.Count == 0 ? "none"
          : string.Join(", ", pen.Caps.Kinds.Select(k => string.Format("'{0}' {1}", k.Key, k.Value)
            + (names ? (CreatureNames.Shown(k.Key) != null ? " (" + CreatureNames.Shown(k.Key) + ")" : " (no creature has that name)") : "")));
        PenPostsPlugin.Log?.LogInfo("Pen sign \"" + words + "\" read: title '" + pen.Title + "', breeding caps by kind: " + caps
          + (pen.Caps.Cap > 0 ? (pen.Caps.Kinds.Count > 0 ? string.Format(", every other kind {0}", pen.Caps.Cap) : string.Format(", every kind {0}", pen.Caps.Cap)) : "")
          + (names ? string.Format(" (as the game names its {0} creatures", CreatureNames.Count) : " (the creatures' names aren't known yet")
          + (shared ? "; creatures named one after another before a number all take it)."
            : "; One number for several kinds is off)."));
      } catch (Exception e) { PenPostsPlugin.Log?.LogDebug("Telling how a pen sign was read failed: " + e.Message); }
    }

    /// <summary>
    /// -1 (no number asked) takes DefaultRadius, and every radius is clamped to 1..MaxRadius, so an
    /// asked 0 becomes 1.
    /// </summary>
    private static float RadiusOf(float asked) =>
      Mathf.Clamp(asked >= 0f ? asked : PenPostsPlugin.DefaultRadius.Value, 1f, PenPostsPlugin.MaxRadius.Value);

    // apply changed radius settings to pens already parsed (no re-parse needed)
    internal static void Resize() {
      foreach (KeyValuePair<string, Pen> e in Parsed.Values)
        if (e.Value != null) e.Value.Radius = RadiusOf(e.Value.SignRadius);
    }

    // The nearest pen containing this point, or null.
    public static Pen FindPen(Vector3 pos) {
      Pen best = null;
      float bestSq = float.MaxValue;
      foreach (Pen p in Pens()) {
        if (p.Sign == null) continue;
        // The pen whose sign is nearest across the ground wins.
        if (!Inside(p, pos)) continue;
        float dx = pos.x - p.Center.x, dz = pos.z - p.Center.z;
        float sq = dx * dx + dz * dz;
        if (sq < bestSq) { best = p; bestSq = sq; }
      }
      return best;
    }

    // a pen reaches this point: inside its shape, its square or its circle, on
    // its own level
    public static bool Inside(Pen pen, Vector3 pos) {
      // A measured shape answers alone, with no level check.
      if (pen.Shape != null && PenShapes.Enabled && !pen.Forced)
        return pen.Shape.Contains(pos);
      bool inside;
      if (pen.Square) {
        inside = InSquare(pen, pos);
      } else {
        float dx = pos.x - pen.Center.x, dz = pos.z - pen.Center.z;
        inside = dx * dx + dz * dz <= pen.Radius * pen.Radius;
      }
      if (!inside) return false;
      // a pen in a cave reaches only near its floor; a pen outside doesn't reach
      // down into a cave below it
      Level(pen);
      // A cave pen reaches 6 m over and under its floor, and no further.
      if (pen.Cave) return pos.y > pen.Floor - CaveDepth && pos.y < pen.Floor + CaveDepth;
      // An open pen leaves out spots more than 6 m under its floor where the cave sample finds
      // open space.
      if (pos.y < pen.Floor - CaveDepth && Caves.Sample(pos + Vector3.up, out bool solid) && !solid)
        return false;
      return true;
    }

    // A pen's floor and whether it sits in a cave, read again after SweepEvery
    // seconds or when its sign moved.
    internal static void Level(Pen pen) {
      if (pen.Sign == null) return;
      Vector3 at = pen.Sign.transform.position;
      // The level is read again after 30 s, when the clock went back, or once the sign moved 0.5 m
      // (squared, 0.25).
      if (Time.time - pen.LevelAt < SweepEvery && Time.time >= pen.LevelAt
          && (at - pen.LevelPos).sqrMagnitude < 0.25f) return;   // a pen that moved reads again
      pen.LevelAt = Time.time;
      pen.LevelPos = at;
      try { pen.Cave = PenShapes.Under(at, out pen.Floor); }
      catch { pen.Cave = false; pen.Floor = at.y - 1.2f; }
    }

    // Inside the square pen: an upright square whose lines the sign is facing.
    public static bool InSquare(Pen pen, Vector3 pos) {
      Quaternion f = pen.Facing;
      Quaternion inv = new Quaternion(-f.x, -f.y, -f.z, f.w);
      Vector3 d = inv * (pos - pen.Center);
      // The radius is half a side, so radius 5 makes a 10 m square.
      return Mathf.Abs(d.x) <= pen.Radius && Mathf.Abs(d.z) <= pen.Radius;
    }

    // the way a sign faces, flattened upright — what its edge is parallel to
    internal static Quaternion FacingOf(Sign s) {
      Vector3 f = s.transform.forward;
      f.y = 0f;
      // A sign lying flat has no level facing, so identity is used.
      return f.sqrMagnitude < 0.0001f ? Quaternion.identity : Quaternion.LookRotation(f.normalized, Vector3.up);
    }
  }

  // The creatures' names as the game shows them and as prefabs, so pen signs can
  // tell which words name a creature.
  internal static class CreatureNames {
    private static Dictionary<string, string> s_shown;
    private static ZNetScene s_from;
    private static bool s_failed;
    internal static int Version;
    internal static int Count;
    internal static readonly Func<string, bool> Is = IsName;

    internal static bool Ready() {
      ZNetScene scene = ZNetScene.instance;
      // The names are kept while the scene is unchanged or gone, and read again for a new
      // ZNetScene.
      if (s_shown != null && (scene == null || scene == s_from)) return true;
      // After a failure this is never retried, and names read earlier are kept.
      if (scene == null || s_failed) return s_shown != null;
      try {
        Dictionary<string, string> shown = new Dictionary<string, string>();
        int count = 0;
        string example = null;
        foreach (string prefabName in scene.GetPrefabNames()) {
          GameObject prefab = scene.GetPrefab(prefabName);
          Character c = prefab != null ? prefab.GetComponent<Character>() : null;
          if (c == null || c is Player) continue;
          count++;
          string local = Localize(c.m_name);
          bool named = !string.IsNullOrEmpty(local) && local.IndexOf('$') < 0;
          if (named) Put(shown, local, local);
          Put(shown, prefabName, named ? local : prefabName);
          if (example == null && named && local.IndexOf(' ') > 0 && PenText.NameKey(local) != PenText.NameKey(prefabName))
            example = local + " = " + prefabName;
        }
        s_shown = shown;
        s_from = scene;
        Count = count;
        // Version goes up on each read, which changes ReadStamp so pens read their caps again.
        Version++;
        FileLog.Info(PenPostsPlugin.Log, string.Format("Pen signs read creatures' names: {0} creatures, {1} names (as the game shows them, with or without spaces, and prefab names", count, shown.Count)
          + (example != null ? ", like " + example : "") + ").");
      } catch (Exception e) {
        s_failed = true;
        PenPostsPlugin.Log?.LogWarning("The creatures' names couldn't be read, so pen signs are read as before 1.3.14 (a number caps the word next to it): " + e.Message);
      }
      return s_shown != null;
    }

    private static void Put(Dictionary<string, string> shown, string name, string display) {
      string key = PenText.NameKey(name);
      // Empty keys are skipped, and the first display for a key is kept.
      if (key.Length > 0 && !shown.ContainsKey(key)) shown[key] = display;
    }

    private static bool IsName(string words) =>
      s_shown != null && s_shown.ContainsKey(PenText.NameKey(words));

    internal static string Shown(string words) {
      string display;
      if (s_shown == null || !s_shown.TryGetValue(PenText.NameKey(words), out display)) return null;
      return display;
    }

    internal static string Localize(string name) {
      try { return Localization.instance != null ? Localization.instance.Localize(name) : name; }
      catch { return name; }
    }
  }

  // Where a newborn goes. The game births next to the mother in a random
  // direction; here the young is kept on this side of a wall, inside the
  // mother's pen, and on a floor rather than in the air.
  internal static class BirthSpot {
    // Instantiate<GameObject>(GameObject, Vector3, Quaternion)
    private static readonly MethodInfo Instantiate3 = typeof(UnityEngine.Object).GetMethods(BindingFlags.Public | BindingFlags.Static)
      .FirstOrDefault(m => m.Name == "Instantiate" && m.IsGenericMethodDefinition
        && m.GetParameters().Length == 3
        && m.GetParameters()[1].ParameterType == typeof(Vector3)
        && m.GetParameters()[2].ParameterType == typeof(Quaternion))
      ?.MakeGenericMethod(typeof(GameObject));

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(Procreation), "Procreate")]
    private static IEnumerable<CodeInstruction> Birth(IEnumerable<CodeInstruction> code) {
      MethodInfo mine = AccessTools.Method(typeof(BirthSpot), nameof(Spawn));
      int done = 0;
      foreach (CodeInstruction c in code) {
        // The call is turned in place into ldarg_0, so labels and blocks on it still hold. The
        // stack then holds prefab, spot, rotation and the Procreation, which are Spawn's
        // arguments, and Spawn returns the GameObject the call did.
        if (Instantiate3 != null && mine != null && c.Calls(Instantiate3)) {
          // Instantiate's three arguments are on the stack: push the mother and
          // call Spawn in its place.
          c.opcode = OpCodes.Ldarg_0; c.operand = null; yield return c;
          yield return new CodeInstruction(OpCodes.Call, mine);
          done++;
        } else yield return c;
      }
      // When the call isn't found, young are born where the game puts them. When it is found more
      // than once, every one of those calls goes through Spawn.
      if (done != 1)
        PenPostsPlugin.Log?.LogWarning("Young are born where the game puts them (the birth spot was found "
          + done + " times, not once).");
    }

    internal static GameObject Spawn(GameObject prefab, Vector3 pos, Quaternion rot, Procreation mother) {
      try {
        if (PenPostsPlugin.BornBeside != null && PenPostsPlugin.BornBeside.Value && mother != null)
          pos = Safe(mother, pos, prefab);
      } catch (Exception e) { PenPostsPlugin.Log?.LogDebug("Finding a birth spot failed: " + e.Message); }
      // Instantiate always runs, at the game's spot if Safe threw.
      return UnityEngine.Object.Instantiate(prefab, pos, rot);
    }

    private static int s_mask;           // the collider layers a young can be stopped by or stand on
    private static int s_told;
    private static int s_flyTold;        // flying mothers, apart from the others' count

    private static Vector3 Safe(Procreation mother, Vector3 pos, GameObject prefab) {
      if (s_mask == 0) s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
      // the birth spot is always measured from the mother's own spot
      Vector3 from = mother.transform.position;
      Vector3 move = pos - from;
      move.y = 0f;
      float dist = move.magnitude;
      // A spot within 5 cm of her, across the ground, is left as the game gave it.
      if (dist < 0.05f) return pos;
      Vector3 dir = move / dist;
      float forward = Reach(from, dir, dist);
      Pen pen = Context.CurrentPen;
      string note = forward < dist - 0.01f ? "through a wall" : null;
      Vector3 spot = At(from, dir, forward, pos.y);
      // the young stay within their mother's pen; failing that, beside her
      for (int t = 0; t < 4 && forward > 0f && pen != null && !PenRegistry.Inside(pen, spot); t++) {
        forward = t == 3 ? 0f : forward * 0.5f;
        spot = At(from, dir, forward, pos.y);
        note = "outside her pen";
      }
      Character dam = mother.GetComponent<Character>();
      Character young = prefab != null ? prefab.GetComponent<Character>() : null;
      bool motherFlies = dam != null && dam.IsFlying();
      bool youngFlies = young != null && young.m_flying;
      float underMother = float.NaN;
      float setOn = float.NaN;
      // a walking young of a flying mother goes down to the floor under her
      if (motherFlies && !youngFlies && Physics.Raycast(from + Vector3.up * 0.3f, Vector3.down, out RaycastHit below,
          60f, s_mask, QueryTriggerInteraction.Ignore))
        underMother = below.point.y;
      float look = DropLook(motherFlies, youngFlies, spot.y, underMother, out float top);
      if (forward > 0f && look > 0f) {
        // With no floor within look, the young goes to her x and z at the game's height.
        if (!Physics.Raycast(spot + Vector3.up * top, Vector3.down, out RaycastHit ground, look, s_mask, QueryTriggerInteraction.Ignore)) {
          forward = 0f;
          spot = At(from, dir, 0f, pos.y);
          note = "over a drop";
        } else if (motherFlies) {
          setOn = ground.point.y;
          spot.y = setOn + 0.1f;
        }
      }
      // At her own spot, a walking young goes onto the floor under her.
      if (forward <= 0f && motherFlies && !youngFlies && !float.IsNaN(underMother)) {
        setOn = underMother;
        spot.y = underMother + 0.1f;
      }
      if (motherFlies) {
        if (s_flyTold < 10) {
          s_flyTold++;
          PenPostsPlugin.Log?.LogInfo(string.Format("A young {0} ({1}) was born {2:0.0} m from its flying mother ",
              Utils.GetPrefabName(mother.gameObject), youngFlies ? "it flies" : "it walks", forward)
            + (note != null ? string.Format("instead of {0:0.0} m (the game's spot was {1})", dist, note) : "where the game puts it")
            + (float.IsNaN(underMother)
              ? (youngFlies ? ", at her height" : ", with no floor found under her")
              : string.Format("; she flew {0:0.0} m over the floor", from.y - underMother))
            + (float.IsNaN(setOn) ? "" : string.Format(", and the young was set down on the floor at {0:0.0} m", setOn))
            + string.Format(" (she is at {0:0.0}, {1:0.0}, {2:0.0}).", from.x, from.y, from.z));
        }
        return spot;
      }
      if (note != null && s_told < 10) {
        s_told++;
        PenPostsPlugin.Log?.LogInfo("A young " + Utils.GetPrefabName(mother.gameObject) + " was born "
          + forward.ToString("0.0") + " m from its mother instead of " + dist.ToString("0.0")
          + " m (the game's spot was " + note + ").");
      }
      return spot;
    }

    // How far down to look for a floor under the spot, and from how high above
    // it; -1 when no look is needed or possible.
    internal static float DropLook(bool motherFlies, bool youngFlies, float spotY, float underMother, out float top) {
      top = 1f;
      if (youngFlies) return -1f;
      if (!motherFlies) return 2.5f;
      top = 0.3f;
      if (float.IsNaN(underMother)) return -1f;
      // A spot 10 m over the floor under her looks max(2.5, 0.3 + 10 + 1.5) = 11.8 m down.
      return Math.Max(2.5f, top + (spotY - underMother) + 1.5f);
    }

    // How far the young may go along dir before a wall, at two heights.
    private static float Reach(Vector3 from, Vector3 dir, float dist) {
      float reach = dist;
      foreach (float h in new float[] { 0.3f, 0.8f }) {
        // Rays at 0.3 and 0.8 m keep 0.35 m from a wall, so a wall at 1.0 m allows 0.65 m.
        if (Physics.Raycast(from + Vector3.up * h, dir, out RaycastHit hit, dist + 0.35f, s_mask, QueryTriggerInteraction.Ignore))
          reach = Mathf.Min(reach, Mathf.Max(0f, hit.distance - 0.35f));
      }
      return reach;
    }

    private static Vector3 At(Vector3 from, Vector3 dir, float along, float y) {
      Vector3 at = from + dir * along;
      // The height is always the game's; only x and z move.
      at.y = y;
      return at;
    }
  }
}
