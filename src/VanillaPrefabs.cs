using System;
using System.Collections.Generic;
using System.IO;

namespace Disguise;

/// <summary>
/// Vanilla gating for the free prefab picker: the set of prefab names the game's content may name.
/// Read from the soft-ref manifests in StreamingAssets/SoftRef — one line per referenced asset,
/// "name @ path in bundle: Assets/.../name.prefab". Names from manifest_extended and manifest are
/// combined. Manifests unavailable => no filtering.
/// </summary>
internal static class VanillaPrefabs
{
    private const string PathToken      = "path in bundle: ";
    private const string PrefabExtension = ".prefab";

    private static HashSet<string> s_names;
    /// <summary>
    /// Set even when Load returns null, so the manifests are read once and a failure is not
    /// retried.
    /// </summary>
    private static bool            s_loaded;

    /// <summary>True when the prefab is vanilla content, and always when the manifests are unavailable
    /// (no filtering rather than an emptied list).</summary>
    internal static bool Contains(string prefabName)
    {
        if (!s_loaded)
        {
            s_names  = Load();
            s_loaded = true;
            if (s_names == null)
                Disguise.LogWarning("Vanilla prefab manifests unavailable: the prefab lists are not filtered.");
            else
                Disguise.LogInfo($"Vanilla prefab set: {s_names.Count} name(s).");
        }
        return s_names == null || s_names.Contains(prefabName);
    }

    private static HashSet<string> Load()
    {
        var dir = Path.Combine(UnityEngine.Application.dataPath, "StreamingAssets", "SoftRef");
        var paths = new[] { Path.Combine(dir, "manifest_extended"), Path.Combine(dir, "manifest") };
        // Names match regardless of case.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool any = false;
        foreach (var path in paths)
        {
            if (ReadNames(path, names))
                any = true;
        }
        // An empty set would hide every prefab, so no readable names means null, which means no
        // filtering.
        return any && names.Count > 0 ? names : null;
    }

    private static bool ReadNames(string path, HashSet<string> names)
    {
        if (!File.Exists(path)) return false;
        try
        {
            foreach (var line in File.ReadLines(path))
            {
                // "X @ path in bundle: Assets/a/Boar.prefab" gives "Boar": text after the last '/'
                // past the token, minus ".prefab"; with no such slash the name starts right after
                // the token.
                int tokenAt = line.IndexOf(PathToken, StringComparison.Ordinal);
                if (tokenAt < 0) continue;
                int start = tokenAt + PathToken.Length;
                if (!line.EndsWith(PrefabExtension, StringComparison.OrdinalIgnoreCase)) continue;
                int end  = line.Length - PrefabExtension.Length;
                int slash = line.LastIndexOf('/');
                int from  = slash >= 0 && slash >= start ? slash + 1 : start;
                if (end > from) names.Add(line.Substring(from, end - from));
            }
            // A file read without error counts as available even when it adds no name.
            return true;
        }
        catch (Exception ex)
        {
            Disguise.LogWarning($"Vanilla prefab manifest unreadable ({path}): {ex.Message}");
            return false;
        }
    }
}
