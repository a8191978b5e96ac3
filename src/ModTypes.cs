/*
 * Searches the current AppDomain's loaded assemblies in order for one full type name, returns the
 * first match or null, and logs the result through FileLog, with the shared s_told set keeping
 * that log to one entry per mod label.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PenPosts;

// Finds another mod's type by its full name, asking each loaded assembly for
// that one name instead of reading every assembly's types. Each mod is
// reported once.
internal static class ModTypes
{
    internal static Type Find(string fullName, string mod)
    {
        Type found = null;
        string assemblyName = null;
        int asked = 0;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            asked++;
            Type type = null;
            try
            {
                // With throwOnError false a miss gives null; the catch also skips any assembly
                // that throws, so one bad assembly doesn't end the search.
                type = assembly.GetType(fullName, false);
            }
            catch
            {
            }
            if (type == null)
            {
                continue;
            }
            found = type;
            try
            {
                assemblyName = assembly.GetName().Name;
            }
            catch
            {
                assemblyName = "?";
            }
            // The first match wins, so asked counts assemblies checked up to it: a match in the
            // third gives 3.
            break;
        }
        // Keyed by mod label, not type name, so Herd Bell's two lookups log only the first result.
        if (s_told.Add(mod))
        {
            FileLog.Info(PenPostsPlugin.Log, found != null
                ? string.Format("{0} looked up by name: {1} is in {2} ({3} of the loaded assemblies asked, without reading every mod's types).",
                    mod, fullName, assemblyName, asked)
                : string.Format("{0} isn't loaded: no {1} in the {2} loaded assemblies (asked by name only), so PenPosts works without it.",
                    mod, fullName, asked));
        }
        return found;
    }

    private static readonly HashSet<string> s_told = new HashSet<string>();
}
