/*
 * Collects attack candidates from every item a creature's Humanoid can spawn with and picks up to
 * three attack animation names from them. Pool yields the items in a fixed order, and Visit turns
 * each item's primary then secondary attack into at most one candidate per animation name. Read
 * then ranks the candidates twice to choose. Only animations in the caller's trigger set count,
 * and all three results are null when nothing qualifies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Disguise;

// The attacks a creature can perform, read off the items it spawns with or can roll:
// default items, random weapons, random items, random sets and the unarmed weapon. Among
// the attack animations the given trigger set contains, Read picks a primary one, a
// secondary one and a third one from the middle of the rest.
internal static class CreatureAttacks
{
    // One attack animation: whether it came from a secondary attack, whether it is a
    // projectile attack, the AI attack interval and the order it was first seen in.
    private sealed class Candidate
    {
        internal bool Secondary;
        internal bool Projectile;
        internal float Interval;
        internal int First;
    }

    internal static (string? Primary, string? Secondary, string? Block) Read(int prefabHash, HashSet<string> triggers)
    {
        if (triggers.Count == 0)
        {
            return (null, null, null);
        }

        GameObject? prefab = GhostFactory.Prefab(prefabHash);
        if (prefab == null)
        {
            return (null, null, null);
        }

        // The true argument includes inactive children in the search.
        Humanoid? humanoid = prefab.GetComponentInChildren<Humanoid>(true);
        if (humanoid == null)
        {
            return (null, null, null);
        }

        List<(string Name, Candidate Candidate)> candidates = new List<(string Name, Candidate Candidate)>();
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        // Counts candidates as they are added, giving the first-seen order that breaks ties.
        int order = 0;
        foreach (GameObject item in Pool(humanoid))
        {
            ItemDrop.ItemData? data = ItemDataOf(item);
            if (data is null)
            {
                continue;
            }

            Visit(data, secondary: false, triggers, seen, candidates, ref order);
            Visit(data, secondary: true, triggers, seen, candidates, ref order);
        }

        if (candidates.Count == 0)
        {
            return (null, null, null);
        }

        List<(string Name, Candidate Candidate)> ranked = candidates;
        // Sorts the candidates in place: primary attacks before secondary ones, then
        // non-projectile before projectile, then shorter AI interval, then first seen. First is
        // unique, so the result is fully determined.
        ranked.Sort((a, b) =>
        {
            int bySecondary = a.Candidate.Secondary.CompareTo(b.Candidate.Secondary);
            if (bySecondary != 0) return bySecondary;
            int byProjectile = a.Candidate.Projectile.CompareTo(b.Candidate.Projectile);
            if (byProjectile != 0) return byProjectile;
            int byInterval = a.Candidate.Interval.CompareTo(b.Candidate.Interval);
            return byInterval != 0 ? byInterval : a.Candidate.First.CompareTo(b.Candidate.First);
        });
        string primary = ranked[0].Name;

        List<(string Name, Candidate Candidate)> secondaryRanked = new List<(string Name, Candidate Candidate)>(ranked);
        // A copy ranked the other way: secondary attacks first, then longer interval, then first
        // seen. Projectile type plays no part here.
        secondaryRanked.Sort((a, b) =>
        {
            int bySecondary = b.Candidate.Secondary.CompareTo(a.Candidate.Secondary);
            if (bySecondary != 0) return bySecondary;
            int byInterval = b.Candidate.Interval.CompareTo(a.Candidate.Interval);
            return byInterval != 0 ? byInterval : a.Candidate.First.CompareTo(b.Candidate.First);
        });
        string? secondary = null;
        // Takes the best entry that is not the primary. With a single candidate, secondary stays
        // null.
        foreach ((string name, _) in secondaryRanked)
        {
            if (name != primary)
            {
                secondary = name;
                break;
            }
        }

        // The middle one of the remaining candidates, in ranked order.
        List<string> others = new List<string>();
        for (int i = 0; i < ranked.Count; i++)
        {
            string name = ranked[i].Name;
            if (name != primary && name != secondary)
            {
                others.Add(name);
            }
        }
        // (Count - 1) / 2 takes the lower middle: 3 others give index 1, 4 others give index 1 and
        // 1 gives 0. With none, block is null.
        string? block = others.Count > 0 ? others[(others.Count - 1) / 2] : null;
        return (primary, secondary, block);
    }

    // Defaults first, then the random picks, then the unarmed weapon.
    private static IEnumerable<GameObject> Pool(Humanoid humanoid)
    {
        // Null arrays count as empty and null entries are skipped. An item listed twice is yielded
        // twice and left to Visit's duplicate check.
        foreach (GameObject? item in humanoid.m_defaultItems ?? Array.Empty<GameObject?>())
        {
            if (item != null)
            {
                yield return item;
            }
        }

        foreach (GameObject? item in humanoid.m_randomWeapon ?? Array.Empty<GameObject?>())
        {
            if (item != null)
            {
                yield return item;
            }
        }

        foreach (Humanoid.RandomItem? item in humanoid.m_randomItems ?? Array.Empty<Humanoid.RandomItem?>())
        {
            if (item is not null && item.m_prefab != null)
            {
                yield return item.m_prefab;
            }
        }

        foreach (Humanoid.ItemSet? set in humanoid.m_randomSets ?? Array.Empty<Humanoid.ItemSet?>())
        {
            if (set?.m_items is null)
            {
                continue;
            }

            foreach (GameObject? item in set.m_items)
            {
                if (item != null)
                {
                    yield return item;
                }
            }
        }

        // The unarmed weapon comes last, so its attacks lose first-seen ties to every listed item.
        if (humanoid.m_unarmedWeapon != null)
        {
            yield return humanoid.m_unarmedWeapon.gameObject;
        }
    }

    private static ItemDrop.ItemData? ItemDataOf(GameObject item)
    {
        // Looks on the object first, then in its children, including inactive ones.
        ItemDrop itemDrop = item.GetComponent<ItemDrop>() ?? item.GetComponentInChildren<ItemDrop>(true);
        return itemDrop != null ? itemDrop.m_itemData : null;
    }

    private static void Visit(
        ItemDrop.ItemData data,
        bool secondary,
        HashSet<string> triggers,
        HashSet<string> seen,
        List<(string Name, Candidate Candidate)> candidates,
        ref int order)
    {
        Attack? attack = secondary ? data.m_shared.m_secondaryAttack : data.m_shared.m_attack;
        if (attack is null || string.IsNullOrEmpty(attack.m_attackAnimation))
        {
            return;
        }

        string trigger = attack.m_attackAnimation;
        // seen is filled before the trigger test, so the first item to use an animation name
        // decides its candidate and later uses are dropped.
        if (!seen.Add(trigger) || !triggers.Contains(trigger))
        {
            return;
        }

        // order advances only for added candidates. TriggerProjectile counts as a projectile along
        // with Projectile, and the interval comes from the item's shared data, so both attacks of
        // one item share it.
        candidates.Add((trigger, new Candidate
        {
            Secondary = secondary,
            Projectile = attack.m_attackType is Attack.AttackType.Projectile or Attack.AttackType.TriggerProjectile,
            Interval = data.m_shared.m_aiAttackInterval,
            First = order++,
        }));
    }
}
