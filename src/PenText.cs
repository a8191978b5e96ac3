using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PenPosts
{
    /// <summary>Plain-language reading of a pen's name: "spot 7 geese only" gives a title,
    /// an overall cap and caps per kind.</summary>
    internal static class PenText
    {
        internal sealed class Caps
        {
            public int Cap;
            public readonly List<KeyValuePair<string, int>> Kinds = new List<KeyValuePair<string, int>>();
            public string Title = "";
        }

        /// <summary>
        /// Matches "cap 7", "max: 12" and "CAP=3". Only the first match sets Cap, yet every match
        /// is stripped below.
        /// </summary>
        private static readonly Regex CapRx = new Regex(@"\b(?:cap|max)\s*[:=]?\s*(\d+)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex ShapeRx = new Regex(
            @"\b(?:round|circle|square|box)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex TokenRx = new Regex(
            @"[\p{L}][\p{L}'_-]*|\d+", RegexOptions.CultureInvariant);
        private static readonly HashSet<string> Skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "m", "and", "of", "the", "for", "a", "an", "only", "pen", "cap", "max", "breeding", "breed" };
        private const int NameWords = 3;   // longest name, in words, that is looked up

        internal static Caps Parse(string rest)
        {
            return Parse(rest, null, false);
        }

        // isName: known creature names; a number next to one caps that name.
        // share: several names joined by "and" take the one number together.
        internal static Caps Parse(string rest, Func<string, bool> isName, bool share)
        {
            Caps caps = new Caps();
            if (string.IsNullOrEmpty(rest)) return caps;

            Match m = CapRx.Match(rest);
            int n;
            if (m.Success && int.TryParse(m.Groups[1].Value, out n)) caps.Cap = Clamp(n);

            // Cap phrases and shape words are removed before tokenizing, so their numbers are not
            // read again and the words stay out of the title.
            string body = ShapeRx.Replace(CapRx.Replace(rest, " "), " ");
            List<string> tokens = TokenRx.Matches(body).Cast<Match>().Select(t => t.Value).ToList();
            bool[] used = new bool[tokens.Count];
            List<string> title = new List<string>();

            for (int i = 0; i < tokens.Count; i++)
            {
                if (used[i] || !IsNumber(tokens[i], out n)) continue;
                // Known names next to the number take it as their cap.
                if (isName != null && Named(tokens, used, i, n, isName, share, caps)) continue;
                // The word before a number is tried before the word after it. "geese 7 ducks" caps
                // geese and leaves ducks for the title.
                if (i > 0 && !used[i - 1] && IsKindWord(tokens[i - 1])) { Add(caps, tokens[i - 1], n); used[i - 1] = used[i] = true; continue; }
                if (i + 1 < tokens.Count && !used[i + 1] && IsKindWord(tokens[i + 1])) { Add(caps, tokens[i + 1], n); used[i] = used[i + 1] = true; continue; }
                // A bare number sets the overall cap only if no cap phrase or earlier bare number
                // did. It is used up either way.
                if (caps.Cap == 0) caps.Cap = Clamp(n);
                used[i] = true;
            }
            for (int i = 0; i < tokens.Count; i++)
            {
                // The title keeps every leftover word, stop words included, but never a number.
                if (!used[i] && !IsNumber(tokens[i], out _)) title.Add(tokens[i]);
            }
            caps.Title = string.Join(" ", title);
            // When every word went to a kind, the kinds become the title: "ducks 7" gives "duck".
            if (caps.Title.Length == 0 && caps.Kinds.Count > 0)
                caps.Title = string.Join(", ", caps.Kinds.Select(k => k.Key));
            return caps;
        }

        // A number directly next to known names: those names are the kinds it caps.
        private static bool Named(List<string> tokens, bool[] used, int i, int n, Func<string, bool> isName, bool share, Caps caps)
        {
            List<KeyValuePair<int, int>> runs = new List<KeyValuePair<int, int>>();
            // Names before the number win. Names after it are looked at only when none stand
            // before it.
            int len = NameEndingAt(tokens, used, i - 1, isName);
            if (len > 0)
            {
                // Names before the number; with share, further names joined by "and" take it too.
                int start = i - 1;
                while (len > 0)
                {
                    // Runs are found walking backwards, so inserting at the front keeps them in
                    // text order.
                    runs.Insert(0, new KeyValuePair<int, int>(start - len + 1, len));
                    if (!share) break;
                    start -= len;
                    int and = start >= 0 && !used[start] && tokens[start].Equals("and", StringComparison.OrdinalIgnoreCase) ? start : -1;
                    len = NameEndingAt(tokens, used, and >= 0 ? start - 1 : start, isName);
                    // "and" is used up only when a name stands before it, and start steps past it.
                    // With share, "geese and ducks 5" caps both at 5.
                    if (len > 0 && and >= 0) { used[and] = true; start--; }
                }
            }
            else
            {
                // "22 curious geese": names may stand after the number too.
                int start = i + 1;
                List<int> ands = new List<int>();
                len = NameStartingAt(tokens, used, start, isName);
                while (len > 0)
                {
                    runs.Add(new KeyValuePair<int, int>(start, len));
                    if (!share) break;
                    start += len;
                    int and = start < tokens.Count && !used[start] && tokens[start].Equals("and", StringComparison.OrdinalIgnoreCase) ? start : -1;
                    len = NameStartingAt(tokens, used, and >= 0 ? start + 1 : start, isName);
                    if (len > 0 && and >= 0) { ands.Add(and); start++; }
                }
                // A number right after those names is theirs, not this one's.
                if (runs.Count > 0 && NumberAt(tokens, runs[runs.Count - 1].Key + runs[runs.Count - 1].Value)) return false;
                foreach (int a in ands) used[a] = true;
            }
            if (runs.Count == 0) return false;
            foreach (KeyValuePair<int, int> run in runs)
            {
                Add(caps, string.Join(" ", tokens.Skip(run.Key).Take(run.Value)), n);
                for (int j = run.Key; j < run.Key + run.Value; j++) used[j] = true;
            }
            used[i] = true;
            return true;
        }

        // Length of the longest known name of unused, non-number tokens ending at `end`, or 0.
        private static int NameEndingAt(List<string> tokens, bool[] used, int end, Func<string, bool> isName)
        {
            // Longest first, up to NameWords words, so a three-word name wins over its last word
            // alone. With end at -1 every start is negative and the result is 0.
            for (int len = NameWords; len >= 1; len--)
            {
                int start = end - len + 1;
                if (start < 0 || !Unused(tokens, used, start, len)) continue;
                if (isName(string.Join(" ", tokens.Skip(start).Take(len)))) return len;
            }
            return 0;
        }

        // Longest known name that begins right at `start`, or 0.
        private static int NameStartingAt(List<string> tokens, bool[] used, int start, Func<string, bool> isName)
        {
            for (int len = NameWords; len >= 1; len--)
            {
                if (start < 0 || start + len > tokens.Count || !Unused(tokens, used, start, len)) continue;
                if (isName(string.Join(" ", tokens.Skip(start).Take(len)))) return len;
            }
            return 0;
        }

        private static bool NumberAt(List<string> tokens, int k)
        {
            return k < tokens.Count && IsNumber(tokens[k], out _);
        }

        private static bool Unused(List<string> tokens, bool[] used, int start, int len)
        {
            for (int j = start; j < start + len; j++)
            {
                // A name never spans a token already taken, or a number.
                if (used[j] || IsNumber(tokens[j], out _)) return false;
            }
            return true;
        }

        // The last cap for a kind stands.
        private static void Add(Caps caps, string words, int n)
        {
            string kind = Kind(words);
            // One entry per kind: a repeated kind drops its earlier cap and moves to the end.
            caps.Kinds.RemoveAll(k => k.Key == kind);
            caps.Kinds.Add(new KeyValuePair<string, int>(kind, Clamp(n)));
        }

        internal static string Kind(string words)
        {
            string[] parts = (words ?? "").Trim().ToLowerInvariant()
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Blank or null input gives an empty kind. Only the last word is made singular:
            // "timber wolves" gives "timber wolf".
            if (parts.Length == 0) return "";
            parts[parts.Length - 1] = Singular(parts[parts.Length - 1]);
            return string.Join(" ", parts);
        }

        private static int Clamp(int n)
        {
            // Caps stay within 1..999, so "cap 0" becomes 1 and a Cap of 0 always means none was
            // given.
            return Math.Max(1, Math.Min(999, n));
        }

        private static bool IsNumber(string s, out int n)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
        }

        // A word that can name a kind: two letters or more, not a number and not a stop word.
        private static bool IsKindWord(string s)
        {
            return s.Length >= 2 && !IsNumber(s, out _) && !Skip.Contains(s);
        }

        /// <summary>"wolves" -> "wolf"; "boxes" -> "box". Words like "boss" and "class" keep their ss.</summary>
        internal static string Singular(string word)
        {
            string w = (word ?? "").Trim().ToLowerInvariant();
            // "wolves" gives "wolf". The length test leaves four-letter words alone.
            if (w.Length > 4 && w.EndsWith("ves")) return w.Substring(0, w.Length - 3) + "f";
            // Only -xes, -ches, -shes and -sses drop "es". Other -es words just lose the s below,
            // so "horses" gives "horse".
            if (w.Length > 4 && w.EndsWith("es") && (w.EndsWith("xes") || w.EndsWith("ches") || w.EndsWith("shes") || w.EndsWith("sses")))
                return w.Substring(0, w.Length - 2);
            // Words of three letters or fewer, and any ending in "ss", stay as they are.
            if (w.Length > 3 && w.EndsWith("s") && !w.EndsWith("ss")) return w.Substring(0, w.Length - 1);
            return w;
        }

        /// <summary>The cap given for any of these names, or 0.</summary>
        internal static int KindCap(Caps caps, params string[] names)
        {
            return KindCap(caps, null, names, null);
        }

        // Whole matches on the names come first, then whole matches on the young words,
        // then word matches on kinds that are not themselves known names.
        internal static int KindCap(Caps caps, Func<string, bool> isName, string[] names, string[] young)
        {
            if (caps == null || caps.Kinds.Count == 0 || names == null) return 0;
            // All whole matches on names are tried before any young-word or part match. Kinds
            // order only decides among matches of the same sort.
            foreach (KeyValuePair<string, int> k in caps.Kinds)
                foreach (string name in names)
                    if (Whole(k.Key, name)) return k.Value;
            if (young != null)
                foreach (KeyValuePair<string, int> k in caps.Kinds)
                    foreach (string word in young)
                        if (Whole(k.Key, word)) return k.Value;
            foreach (KeyValuePair<string, int> k in caps.Kinds)
                if (isName == null || !isName(k.Key))
                    foreach (string name in names)
                        if (Part(k.Key, name)) return k.Value;
            return 0;
        }

        /// <summary>Does this kind phrase name the creature?</summary>
        internal static bool Names(string key, string raw)
        {
            return Names(key, raw, null);
        }

        /// <summary>Does this kind phrase name the creature? A kind that is a known name only
        /// matches whole.</summary>
        internal static bool Names(string key, string raw, Func<string, bool> isName)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(raw)) return false;
            if (Whole(key, raw)) return true;           // typing the name gets the name
            if (isName != null && isName(key)) return false; // a known name does not match a word of another
            return Part(key, raw);                      // otherwise a whole word of the name will do
        }

        internal static bool Whole(string key, string raw)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(raw)) return false;
            string r = raw.ToLowerInvariant();
            // raw is folded to lower case and tried singular. key is compared as given.
            if (r == key || Singular(r) == key) return true;
            string joined = Joined(r);
            string wanted = Joined(key);
            // The second try ignores spaces, _, - and ', so "snow_goose" matches "snow goose".
            // Keys that shrink below three letters never match this way.
            return wanted.Length >= 3 && (joined == wanted || Singular(joined) == wanted);
        }

        // The key as a whole word of the name: "wolf" is part of "timber wolf".
        internal static bool Part(string key, string raw)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(raw) || key.Length < 3) return false;
            string r = raw.ToLowerInvariant();
            // Keys under three letters never match. Underscores count as word breaks only in the
            // split, so "wolf" is found in "timber_wolf".
            return r.StartsWith(key + " ") || r.EndsWith(" " + key) ||
                   r.Replace("_", " ").Split(' ').Contains(key);
        }

        internal static string NameKey(string s)
        {
            // "Timber Wolves" gives "timberwolf".
            return Singular(Joined((s ?? "").ToLowerInvariant()));
        }

        internal static string Joined(string s)
        {
            return new string((s ?? "").Where(ch => !char.IsWhiteSpace(ch) &&
                ch != '_' && ch != '-' && ch != '\'').ToArray());
        }
    }

    public enum PenForm { Auto, Round, Square }
}
