using System;
using System.Collections.Generic;
using UnityEngine;

namespace Disguise;

/// <summary>
/// The prefab list's own side: its walk, its classification and the
/// names it hands back.
/// </summary>
internal static class PrefabCatalog
{
    /// <summary>
    /// This must match the number of PrefabKind values, because kinds index the counts array and
    /// the shown array.
    /// </summary>
    internal const int KindCount = 6;

    internal const string SyncTransformComponent = "ZSyncTransform";

    internal static PrefabKind KindOf(GameObject prefab)
    {
        // A prefab without a transform sync counts as static.
        if (prefab.GetComponent(SyncTransformComponent) == null)
            return PrefabKind.Static;
        // The first match wins. For example, a synced prefab with both Character and ItemDrop
        // counts as Creature.
        if (prefab.GetComponent<Character>() != null)
            return PrefabKind.Creature;
        if (prefab.GetComponent<ItemDrop>() != null)
            return PrefabKind.Item;
        if (prefab.GetComponent<Piece>() != null)
            return PrefabKind.Building;
        if (prefab.GetComponent<TreeBase>() != null
            || prefab.GetComponent<Plant>() != null
            || prefab.GetComponent<Pickable>() != null
            || prefab.GetComponent<Destructible>() != null
            || prefab.GetComponent<MineRock>() != null
            || prefab.GetComponent<MineRock5>() != null)
            return PrefabKind.Nature;
        return PrefabKind.Other;
    }

    /// <summary>
    /// The same classification from the name alone, looked up in the
    /// game's prefab table.
    /// </summary>
    internal static PrefabKind KindOf(string prefabName)
    {
        ZNetScene scene = ZNetScene.instance;
        GameObject prefab = scene != null ? scene.GetPrefab(prefabName) : null;
        // A name with no prefab, or with no scene loaded, counts as Other.
        return prefab != null ? KindOf(prefab) : PrefabKind.Other;
    }

    /// <summary>
    /// The names that pass the filter and the kind switches, sorted
    /// without regard to case.
    /// </summary>
    internal static List<string> Names(string filter, bool[] shown)
    {
        var names = new List<string>();
        Walk(filter, shown, names, null);
        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names;
    }

    /// <summary>
    /// Per-kind counts of the list under the filter, hidden kinds
    /// included.
    /// </summary>
    internal static int[] Counts(string filter)
    {
        var counts = new int[KindCount];
        // With no shown array every kind is counted, and with no list no names are collected.
        Walk(filter, null, null, counts);
        return counts;
    }

    /// <summary>
    /// Walks the game's prefabs, keeping those that match the filter
    /// (case-insensitive), are on the vanilla list, are not effects and
    /// carry a mesh.
    /// </summary>
    private static void Walk(string filter, bool[] shown, List<string> names, int[] counts)
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null)
            return;
        foreach (string prefabName in scene.GetPrefabNames())
        {
            // A null filter matches everything. An empty filter does too, since IndexOf finds an
            // empty string at 0.
            if (filter != null
                && prefabName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            // Cheap name tests run before the prefab lookup and the renderer search.
            if (!VanillaPrefabs.Contains(prefabName))
                continue;
            if (IsEffect(prefabName))
                continue;
            GameObject prefab = scene.GetPrefab(prefabName);
            if (prefab == null || !HasMesh(prefab))
                continue;
            // Classification is only done when something asks for it.
            if (counts == null && shown == null)
            {
                names?.Add(prefabName);
                continue;
            }
            PrefabKind kind = KindOf(prefab);
            if (counts != null)
                counts[(int)kind]++;
            // The shown array is indexed by kind and needs at least KindCount entries.
            if (shown == null || shown[(int)kind])
                names?.Add(prefabName);
        }
    }

    /// <summary>
    /// The kind's display word.
    /// </summary>
    internal static string Label(PrefabKind kind)
    {
        switch (kind)
        {
            case PrefabKind.Static: return "static";
            case PrefabKind.Creature: return "creatures";
            case PrefabKind.Item: return "items";
            case PrefabKind.Building: return "buildings";
            case PrefabKind.Nature: return "nature";
            default: return "other";
        }
    }

    private static bool IsEffect(string name)
    {
        return name.StartsWith("fx_", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("vfx_", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasMesh(GameObject prefab)
    {
        // The true argument means inactive children count too.
        return prefab.GetComponentInChildren<MeshRenderer>(true) != null
            || prefab.GetComponentInChildren<SkinnedMeshRenderer>(true) != null;
    }
}

/// <summary>
/// Favourite prefab names, kept in the config as one comma-separated
/// line in the order they were added and compared without regard to case.
/// </summary>
internal static class PrefabFavorites
{
    private const char Separator = ',';

    /// <summary>
    /// This is the config line last parsed. Parse only rebuilds the lists when the config text
    /// differs from it.
    /// </summary>
    private static string s_line = string.Empty;
    private static readonly List<string> s_order = new List<string>();
    private static readonly HashSet<string> s_set =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    internal static bool Contains(string name)
    {
        if (name.Length == 0)
            return false;
        Parse();
        return s_set.Contains(name);
    }

    /// <summary>
    /// Adds or removes the name and writes the line back; returns whether
    /// it is now a favourite.
    /// </summary>
    internal static bool Toggle(string name)
    {
        if (name.Length == 0)
            return false;
        Parse();
        bool added;
        // Removal clears every case-insensitive copy from the order, including duplicates left in
        // a hand-edited line.
        if (s_set.Remove(name))
        {
            added = false;
            // The loop runs backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = s_order.Count - 1; i >= 0; i--)
            {
                if (string.Equals(s_order[i], name, StringComparison.OrdinalIgnoreCase))
                    s_order.RemoveAt(i);
            }
        }
        else
        {
            added = true;
            // The name is kept in the casing it was given.
            s_order.Add(name);
            s_set.Add(name);
        }
        string line = string.Join(Separator.ToString(), s_order);
        // Set before the config write so the next Parse sees the same text and keeps the lists.
        s_line = line;
        DisguiseConfig.ConfigFavorites.Value = line;
        return added;
    }

    private static void Parse()
    {
        string line = DisguiseConfig.ConfigFavorites.Value ?? string.Empty;
        if (string.Equals(line, s_line, StringComparison.Ordinal))
            return;
        s_line = line;
        s_order.Clear();
        s_set.Clear();
        // Spaces around names are trimmed and empty parts dropped. For example, "a, ,b" gives a
        // and b.
        foreach (string part in line.Split(new[] { Separator }))
        {
            string name = part.Trim();
            if (name.Length == 0)
                continue;
            s_order.Add(name);
            s_set.Add(name);
        }
    }
}

/// <summary>
/// Resolves and caches the prefab hashes the plugin works with: the
/// player's, the configured creature's and the ZDO keys it uses.
/// </summary>
internal static class PrefabResolver
{
    /// <summary>
    /// A cached hash of zero means unresolved, so these are looked up again on the next read.
    /// </summary>
    private static int s_playerPrefabHash;
    private static int s_creaturePrefabHash;
    private static int s_markerHash;
    private static int s_refreshHash;
    private static int s_levelHash;
    private static bool s_creatureWarningLogged;

    // Cached per creature prefab hash; cleared by InvalidateCreatureHash.
    private static FootStep s_creatureFootStep;
    private static int s_creatureFootStepHash;
    private static int s_creatureSizeHash;
    private static Vector3 s_creatureSize;
    private static bool s_creatureSizeMeasured;

    internal static int MarkerHash
    {
        get
        {
            if (s_markerHash == 0)
                s_markerHash = Disguise.MarkerKey.GetStableHashCode();
            return s_markerHash;
        }
    }

    internal static int RefreshHash
    {
        get
        {
            if (s_refreshHash == 0)
                s_refreshHash = Disguise.RefreshKey.GetStableHashCode();
            return s_refreshHash;
        }
    }

    internal static int LevelHash
    {
        get
        {
            if (s_levelHash == 0)
                s_levelHash = "level".GetStableHashCode();
            return s_levelHash;
        }
    }

    internal static int PlayerPrefabHash
    {
        get
        {
            if (s_playerPrefabHash != 0)
                return s_playerPrefabHash;
            ZNetScene scene = ZNetScene.instance;
            // With no scene, zero is returned and nothing is cached, so a later call retries.
            if (scene == null)
                return 0;
            // The game's own player prefab is preferred, and the name is only a fallback.
            GameObject player = Game.instance != null ? Game.instance.m_playerPrefab : null;
            if (player == null)
                player = scene.GetPrefab("Player");
            if (player == null)
                return 0;
            s_playerPrefabHash = scene.GetPrefabHash(player);
            return s_playerPrefabHash;
        }
    }

    internal static int CreaturePrefabHash
    {
        get
        {
            if (s_creaturePrefabHash != 0)
                return s_creaturePrefabHash;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
                return 0;
            string name = (DisguiseConfig.ConfigCreature.Value ?? string.Empty).Trim();
            if (name.Length == 0)
                return 0;
            GameObject prefab = scene.GetPrefab(name);
            // An exact name lookup comes first, then a scan that ignores case.
            if (prefab == null)
            {
                foreach (string candidate in scene.GetPrefabNames())
                {
                    if (string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase))
                    {
                        prefab = scene.GetPrefab(candidate);
                        break;
                    }
                }
            }
            if (prefab == null)
            {
                // The warning is logged once until InvalidateCreatureHash allows it again.
                if (!s_creatureWarningLogged)
                {
                    s_creatureWarningLogged = true;
                    Disguise.LogWarning($"Creature prefab not found: \"{name}\". Console command: disguise list");
                }
                return 0;
            }
            s_creaturePrefabHash = scene.GetPrefabHash(prefab);
            return s_creaturePrefabHash;
        }
    }

    internal static GameObject CreaturePrefab()
    {
        int hash = CreaturePrefabHash;
        if (hash == 0)
            return null;
        ZNetScene scene = ZNetScene.instance;
        return scene != null ? scene.GetPrefab(hash) : null;
    }

    /// <summary>
    /// Must run when the configured creature changes. It clears the hash and everything measured
    /// from it.
    /// </summary>
    internal static void InvalidateCreatureHash()
    {
        s_creaturePrefabHash = 0;
        s_creatureFootStepHash = 0;
        s_creatureFootStep = null;
        s_creatureSizeHash = 0;
        s_creatureSize = Vector3.zero;
        s_creatureSizeMeasured = false;
        s_creatureWarningLogged = false;
        Disguise.s_loggedSummary = false;
        Disguise.LogInfo($"Configured prefab: \"{DisguiseConfig.ConfigCreature.Value}\"");
    }

    /// <summary>
    /// The creature prefab's own FootStep, or null when it has none.
    /// </summary>
    internal static FootStep CreatureFootStep()
    {
        int hash = CreaturePrefabHash;
        if (hash == 0)
            return null;
        // Keyed by hash, so a different creature is fetched again. A missing FootStep is cached as
        // null.
        if (s_creatureFootStepHash == hash)
            return s_creatureFootStep;
        ZNetScene scene = ZNetScene.instance;
        GameObject prefab = scene != null ? scene.GetPrefab(hash) : null;
        if (prefab == null)
            return null;
        s_creatureFootStepHash = hash;
        s_creatureFootStep = prefab.GetComponentInChildren<FootStep>(true);
        return s_creatureFootStep;
    }

    /// <summary>
    /// The creature prefab's size, measured from the bounds of the
    /// renderers that draw a mesh, taken into the prefab root's frame.
    /// </summary>
    internal static Vector3 CreatureSize()
    {
        int hash = CreaturePrefabHash;
        if (hash == 0)
            return Vector3.zero;
        if (s_creatureSizeMeasured && hash == s_creatureSizeHash)
            return s_creatureSize;
        // Marked as measured up front. A creature without any mesh then stays cached at zero size.
        s_creatureSizeHash = hash;
        s_creatureSize = Vector3.zero;
        s_creatureSizeMeasured = true;
        ZNetScene scene = ZNetScene.instance;
        GameObject prefab = scene != null ? scene.GetPrefab(hash) : null;
        if (prefab == null)
        {
            // A prefab that is not found is not cached, so the next call measures again.
            s_creatureSizeMeasured = false;
            return Vector3.zero;
        }
        var renderers = prefab.GetComponentsInChildren<Renderer>(true);
        Transform root = prefab.transform;
        // worldToLocalMatrix also undoes the root's scale, and the Scale factor puts it back.
        // Sizes therefore keep the prefab's own scale, without its rotation or position.
        var toRoot = Matrix4x4.Scale(root.localScale) * root.worldToLocalMatrix;
        var bounds = new Bounds();
        bool have = false;
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (!CreaturePreview.DrawsMesh(renderer))
                continue;
            // After a rotation a box is no longer axis-aligned, so Push maps all eight corners and
            // encloses them.
            Bounds pushed = Push(toRoot, CreaturePreview.DrawnBounds(renderer, out _));
            if (!have)
            {
                bounds = pushed;
                have = true;
            }
            else
            {
                bounds.Encapsulate(pushed);
            }
        }
        if (have)
            s_creatureSize = bounds.size;
        return s_creatureSize;
    }

    private static Bounds Push(Matrix4x4 matrix, Bounds bounds)
    {
        Vector3 lo = bounds.min;
        Vector3 hi = bounds.max;
        var pushed = new Bounds();
        // Bits 0, 1 and 2 of i pick min or max for x, y and z. For example, i = 5 (binary 101)
        // gives (hi.x, lo.y, hi.z).
        for (int i = 0; i < 8; i++)
        {
            Vector3 point = matrix.MultiplyPoint3x4(new Vector3(
                (i & 1) == 0 ? lo.x : hi.x,
                (i & 2) == 0 ? lo.y : hi.y,
                (i & 4) == 0 ? lo.z : hi.z));
            if (i == 0)
                pushed = new Bounds(point, Vector3.zero);
            else
                pushed.Encapsulate(point);
        }
        return pushed;
    }

    /// <summary>
    /// The creature's hash when the disguise is enabled and the creature
    /// resolves, the player's otherwise.
    /// </summary>
    internal static int DesiredPrefabHash()
    {
        // If the disguise is off or the creature cannot be resolved, the player's hash is used.
        // That hash is zero while no scene is loaded.
        if (DisguiseConfig.ConfigEnabled.Value)
        {
            int creature = CreaturePrefabHash;
            if (creature != 0)
                return creature;
        }
        return PlayerPrefabHash;
    }

    /// <summary>
    /// Name for a hash in log lines, falling back to the hash itself so
    /// the value is never lost when the prefab cannot be resolved.
    /// </summary>
    internal static string PrefabName(int hash)
    {
        if (hash == 0)
            return "<none>";
        ZNetScene scene = ZNetScene.instance;
        if (scene == null)
            return $"#{hash}";
        GameObject prefab = scene.GetPrefab(hash);
        return prefab != null ? prefab.name : $"#{hash}";
    }
}
