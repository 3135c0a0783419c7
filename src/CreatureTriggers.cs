using System;
using System.Collections.Generic;
using UnityEngine;

namespace Disguise
{
    // Bridges the local player's animator triggers to the creature the player
    // is disguised as. A trigger the creature shares passes as it is. An
    // attack trigger the creature lacks is sent again as the creature's own
    // special or normal attack, or as a creature trigger that holds the same
    // attack word. Blocks are sent again as the creature's block attack.
    internal static class CreatureTriggers
    {
        /// <summary>
        /// The creature the cached triggers and attacks belong to. Zero means nothing is cached.
        /// </summary>
        private static int s_creatureHash;
        private static string s_normalAttack;
        private static string s_specialAttack;
        private static string s_blockAttack;
        /// <summary>
        /// Trigger names are matched by ordinal comparison, so case counts.
        /// </summary>
        private static HashSet<string> s_creatureTriggers = new HashSet<string>(StringComparer.Ordinal);
        private static HashSet<string> s_playerTriggers = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The player's triggers are read once and kept from then on.
        /// </summary>
        private static bool s_playerTriggersRead;

        internal static void Trace(string name, bool mine, string resolved, string kind)
        {
            // The local player's routine triggers that found nothing and do
            // not look like attacks stay silent.
            if (mine && resolved == null && !LooksLikeAttack(name))
            {
                return;
            }

            string outcome;
            if (!mine)
            {
                outcome = "skipped: the component is not the local player's";
            }
            else if (resolved == null)
            {
                outcome = $"no creature equivalent (player {s_playerTriggers.Count}, creature {s_creatureTriggers.Count} triggers)";
            }
            else if (resolved == name)
            {
                outcome = "shared with the creature: nothing extra to send";
            }
            else
            {
                outcome = kind != null ? $"sent again as {resolved} ({kind})" : $"sent again as {resolved}";
            }

            Report(name, outcome);
        }

        internal static void TraceBlock(string resolved)
        {
            Report("block",
                resolved != null
                    ? $"sent again as {resolved} (block attack)"
                    : "no third attack (one or two attacks in the weapon pool, or none readable)");
        }

        private static void Report(string name, string outcome)
        {
            // Each trigger is logged again only when its outcome changes.
            if (s_traced.TryGetValue(name, out string seen) && seen == outcome)
            {
                return;
            }

            s_traced[name] = outcome;
            Disguise.LogInfo($"Attack bridge: {name} -> {outcome}");
        }

        // Nothing is resolved for a player prefab, before the local player's
        // triggers can be read, or for a trigger that is not an attack and
        // the creature lacks.
        internal static (string trigger, string kind) Resolve(ZDO zdo, string name)
        {
            if (zdo == null || string.IsNullOrEmpty(name))
            {
                return (null, null);
            }

            int creatureHash = zdo.GetPrefab();

            if (creatureHash == 0 || creatureHash == PrefabResolver.PlayerPrefabHash)
            {
                return (null, null);
            }

            if (!ReadPlayerTriggers())
            {
                return (null, null);
            }

            ReadCreatureTriggers(creatureHash);

            // A trigger the creature shares returns unchanged, before any attack matching.
            if (s_creatureTriggers.Contains(name))
            {
                return (name, null);
            }

            // Only attack-like triggers are mapped. Everything else the creature lacks is dropped.
            if (!LooksLikeAttack(name))
            {
                return (null, null);
            }

            // The held weapon's secondary swing maps to the creature's special
            // attack, any other swing to its normal attack, and without those
            // a creature trigger holding the same attack word is picked.
            if (IsSecondaryAttack(name) && s_specialAttack != null)
            {
                return (s_specialAttack, "special attack");
            }

            if (s_normalAttack != null)
            {
                return (s_normalAttack, "normal attack");
            }

            string fallback = PickCompanion(name);
            return (fallback, fallback != null ? "word match" : null);
        }

        internal static string ResolveBlock(ZDO zdo)
        {
            if (zdo == null)
            {
                return null;
            }

            int creatureHash = zdo.GetPrefab();

            if (creatureHash == 0 || creatureHash == PrefabResolver.PlayerPrefabHash)
            {
                return null;
            }

            // Blocks do not wait for the player's triggers to be read.
            ReadCreatureTriggers(creatureHash);
            return s_blockAttack;
        }

        // Whether the trigger, less its trailing digits, is the animation of
        // the held weapon's secondary attack.
        private static bool IsSecondaryAttack(string name)
        {
            Player player = Player.m_localPlayer;

            ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;

            if (weapon == null || !weapon.HaveSecondaryAttack())
            {
                return false;
            }

            string secondaryAnimation = weapon.m_shared.m_secondaryAttack.m_attackAnimation;

            if (string.IsNullOrEmpty(secondaryAnimation))
            {
                return false;
            }

            // A secondary that shares the primary's animation cannot be told
            // apart from it.
            if (weapon.HavePrimaryAttack()
                && weapon.m_shared.m_attack.m_attackAnimation == secondaryAnimation)
            {
                return false;
            }

            int stem = name.Length;

            // Trailing digits are stripped: "swing3" keeps "swing". A name made only of digits
            // leaves an empty stem, which never matches, because an empty animation name returned
            // false above.
            while (stem > 0 && char.IsDigit(name[stem - 1]))
            {
                stem--;
            }

            // The stem must equal the whole animation name, with case counting. "swing3" matches
            // "swing", but "swingfast2" does not.
            return stem == secondaryAnimation.Length
                   && string.CompareOrdinal(name, 0, secondaryAnimation, 0, stem) == 0;
        }

        private static void ReadCreatureTriggers(int hash)
        {
            if (s_creatureHash == hash)
            {
                return;
            }

            // An empty read is not kept, so the next call probes again.
            s_creatureHash = hash;
            HashSet<string> found = Probe(hash);
            s_creatureTriggers = found;

            if (found.Count == 0)
            {
                s_normalAttack = null;
                s_specialAttack = null;
                s_blockAttack = null;
                s_creatureHash = 0;
                return;
            }

            (string normal, string special, string block) = CreatureAttacks.Read(hash, found);

            s_normalAttack = normal;
            s_specialAttack = special;
            s_blockAttack = block;
        }

        // An inert clone's Animator parameter list is the creature's trigger
        // vocabulary.
        private static HashSet<string> Probe(int hash)
        {
            // A new inert clone is built each time the creature changes.
            GameObject clone = GhostFactory.BuildInert(hash, false, 0);

            if (clone == null)
            {
                return new HashSet<string>(StringComparer.Ordinal);
            }

            // The finally block destroys the clone even when reading its animator throws.
            try
            {
                clone.SetActive(true);
                return ReadTriggers(clone.GetComponentInChildren<Animator>(true));
            }
            finally
            {
                clone.SetActive(false);
                UnityEngine.Object.Destroy(clone);
            }
        }

        private static bool ReadPlayerTriggers()
        {
            if (s_playerTriggersRead)
            {
                return true;
            }

            HashSet<string> read = ReadTriggers(Player.m_localPlayer != null
                ? Player.m_localPlayer.GetComponentInChildren<Animator>(true)
                : null);

            if (read.Count == 0)
            {
                // No local player animator yet; try again next attack.
                return false;
            }

            s_playerTriggers = read;
            s_playerTriggersRead = true;
            return true;
        }

        private static HashSet<string> ReadTriggers(Animator animator)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);

            if (animator == null)
            {
                return names;
            }

            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                // Only trigger parameters with a name count. A null animator gives an empty set.
                if (parameter.type == AnimatorControllerParameterType.Trigger
                    && !string.IsNullOrEmpty(parameter.name))
                {
                    names.Add(parameter.name);
                }
            }

            return names;
        }

        // Among the creature's attack-like triggers the player does not have,
        // prefer one holding the same attack word as the source, then the
        // ordinally first.
        private static string PickCompanion(string source)
        {
            // With no attack word, every candidate scores 1, and the ordinally first one wins.
            string word = FirstAttackWord(source) ?? string.Empty;
            string pick = null;
            int rank = int.MaxValue;

            foreach (string candidate in s_creatureTriggers)
            {
                // Triggers the player also has are never picked.
                if (s_playerTriggers.Contains(candidate) || !LooksLikeAttack(candidate))
                {
                    continue;
                }

                // A candidate holding the source's word scores 0, and any other candidate scores
                // 1. With "CustomSlash" as the source, "SlashRight" beats "Bite".
                int score = word.Length > 0
                            && candidate.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0
                            ? 0 : 1;

                if (pick == null
                    || score < rank
                    || (score == rank && string.CompareOrdinal(candidate, pick) < 0))
                {
                    pick = candidate;
                    rank = score;
                }
            }

            return pick;
        }

        // Substring matching on purpose: content-mod names carry prefixes,
        // so "CustomMeleeAttack" has to qualify as an attack. Any deny word
        // outweighs the attack words.
        private static bool LooksLikeAttack(string name)
        {
            // The deny words are checked first. "AttackAbort" fails on "abort".
            foreach (string denial in s_notAttackWords)
            {
                if (name.IndexOf(denial, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }
            }

            return FirstAttackWord(name) != null;
        }

        private static string FirstAttackWord(string name)
        {
            foreach (string word in s_attackWords)
            {
                if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return word;
                }
            }

            return null;
        }

        private static readonly Dictionary<string, string> s_traced = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Order matters, because FirstAttackWord returns the earliest word in this list, not the
        /// earliest in the name. "attack_swing" yields "swing", and "attack" is tried last.
        /// </summary>
        private static readonly string[] s_attackWords =
        {
            "swing", "slash", "stab", "poke", "thrust", "cleave",
            "smash", "bash", "punch", "kick", "slam", "swipe",
            "bite", "claw", "sword", "axe", "mace", "spear",
            "knife", "dual", "atgeir", "unarmed", "hit", "strike", "attack",
        };

        private static readonly string[] s_notAttackWords =
        {
            "abort", "throw", "shoot", "bow", "fire",
            "bolt", "cast", "staff", "spit", "hammer", "hoe",
        };
    }
}
