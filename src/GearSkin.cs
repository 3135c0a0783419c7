/*
 * Works out which armor and hand items a copied creature shows, from the starting-item tables on
 * the donor prefab's Humanoid component, and writes them into the copy's VisEquipment fields.
 * Compute seeds Unity's global random state, rolls the tables in a fixed order into a Gear record
 * of item-name hashes, then puts the previous random state back. Options and Look turn the config
 * into bit flags, and Dress joins those flags with Compute and Write. Weapons lists and caches the
 * hand items a creature can carry; WeaponHash and WeaponName check a configured weapon against
 * that list. Game fields are reached only through FieldInfo objects from GameAccess and components
 * found by type name, so a field that is absent reads as null or as a fallback value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Disguise
{
    /// <summary>
    /// What a copied creature looks like - armor always, weapons per config - resolved from the
    /// humanoid's own tables of starting items.
    /// </summary>
    internal static class GearSkin
    {
        // The gear lists of a Humanoid prefab: tables the spawner draws one item from.
        private static readonly FieldInfo[] s_gearLists = new[]
        {
            GameAccess.s_defaultItemsField, GameAccess.s_randomShieldField, GameAccess.s_randomWeaponField,
            GameAccess.s_randomArmorField, GameAccess.s_randomSetsField, GameAccess.s_randomItemsField,
        };

        /// <summary>
        /// Flags combined into one look value, e.g. armor shown with the player's weapons is 1 | 2
        /// = 3; Options never sets LookPlayerWeapons and LookNoWeapons together.
        /// </summary>
        internal const int LookArmor = 1;
        internal const int LookPlayerWeapons = 2;
        internal const int LookNoWeapons = 4;
        /// <summary>
        /// Sentinel from ItemType and TypeOf for a type that could not be resolved; Give and
        /// GiveListed skip items whose type reads as this.
        /// </summary>
        private const int Missing = int.MinValue;

        // The configured options, without armor when the donor has no gear to copy.
        internal static int Look(GameObject prefab)
        {
            // Example: armor on and weapons on without player weapons gives 1; if every gear table
            // on the prefab is empty or unreadable, the armor bit is cleared and 0 is returned.
            int look = Options();
            if ((look & LookArmor) != 0 && !HasGear(prefab))
            {
                look &= ~LookArmor;
            }
            return look;
        }
        internal static int Look(int prefabHash)
        {
            // With no ZNetScene the prefab is null, HasGear returns false, and the armor bit is
            // dropped.
            return Look(ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null);
        }
        internal static int Look(string prefabName)
        {
            return Look(ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null);
        }

        /// <summary>
        /// True as soon as any of the six tables on the Humanoid holds at least one entry; the
        /// entries themselves are not checked to be real items.
        /// </summary>
        private static bool HasGear(GameObject prefab)
        {
            // Named matches the exact runtime type name, so a component whose type has another
            // name is not found.
            Component humanoid = prefab != null ? Named(prefab, "Humanoid") : null;
            if (humanoid == null)
            {
                return false;
            }
            foreach (FieldInfo field in s_gearLists)
            {
                Array list = Read(field, humanoid) as Array;
                if (list != null && list.Length > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads only the config, never a prefab; when weapons are hidden, the player-weapons
        /// setting is not consulted at all.
        /// </summary>
        internal static int Options()
        {
            int look = 0;
            if (DisguiseConfig.ConfigShowArmor.Value)
            {
                look |= LookArmor;
            }
            if (!DisguiseConfig.ConfigShowWeapons.Value)
            {
                look |= LookNoWeapons;
            }
            else if (DisguiseConfig.PlayerWeapons())
            {
                look |= LookPlayerWeapons;
            }
            return look;
        }

        /// <summary>
        /// Entry point for a fresh copy: the roll is seeded, a configured fixed weapon may replace
        /// the rolled hands, and any exception is logged as a warning instead of thrown.
        /// </summary>
        internal static void Dress(GameObject clone, GameObject prefab, int seed)
        {
            try
            {
                Component visEquipment = Named(clone, "VisEquipment");
                Gear gear = Compute(prefab, seed, LocalWeaponHash(prefab));
                // Options, not Look, is used here, so the armor flag is cleared only when Compute
                // returns null, which happens with no Humanoid or no item-type enum.
                int look = Options();
                bool weaponsOff = (look & LookNoWeapons) != 0;
                bool armor = (look & LookArmor) != 0 && gear != null;
                bool playerWeapons = (look & LookPlayerWeapons) != 0;
                // With player weapons on, dressing goes ahead even without gear, because the hands
                // then come from the local player's ZDO.
                if (visEquipment == null || (gear == null && !playerWeapons))
                {
                    return;
                }
                Write(visEquipment, gear, armor, playerWeapons, weaponsOff);
                if (DisguiseConfig.ConfigLogs.Value && gear != null)
                {
                    // The logged hand part follows the same precedence as Write: weapons off, then
                    // player hands, then the rolled hands.
                    Disguise.LogInfo("Gear: " + prefab.name + " (seed " + seed + ") -> "
                        + (weaponsOff ? "no weapon, "
                        : playerWeapons ? "hands of the player, "
                        : "right " + gear.Right + " (q" + gear.RightQuality + "), left " + gear.Left + ", ")
                        + (armor
                            ? "chest " + gear.Chest + ", legs " + gear.Leg + ", helmet " + gear.Helmet + ", "
                              + "shoulder " + gear.Shoulder + ", utility " + gear.Utility + ", "
                              + "trinket " + (gear.Trinket ?? "-")
                            : "no armor"));
                }
            }
            catch (Exception e)
            {
                Disguise.LogWarning("Gear: cannot dress the copy of " + prefab.name + ": " + e.Message);
            }
        }

        // ---- resolution ----------------------------------------------------------------

        // Deterministic per (seed, prefab): the global random state is restored afterwards.
        internal static Gear Compute(GameObject prefab, int seed, int forcedWeapon)
        {
            // Without the item-type enum no item could be placed in a slot, so there is nothing to
            // resolve.
            if (prefab == null || !s_haveTypes)
            {
                return null;
            }
            Component humanoid = Named(prefab, "Humanoid");
            if (humanoid == null)
            {
                return null;
            }
            Gear gear = new Gear();
            Random.State keep = Random.state;
            // A zero seed falls back to the stable hash of the prefab name, so every unseeded copy
            // of one prefab rolls the same gear.
            Random.InitState(seed != 0 ? seed : prefab.name.GetStableHashCode());
            try
            {
                // Order matters twice: each Give overwrites its slot, so later tables beat default
                // items in the same slot, and each step's random draws shift the sequence seen by
                // the steps after it.
                GiveAll(gear, Read<GameObject[]>(GameAccess.s_defaultItemsField, humanoid));
                GiveOne(gear, Read<GameObject[]>(GameAccess.s_randomShieldField, humanoid));
                GiveOne(gear, Read<GameObject[]>(GameAccess.s_randomWeaponField, humanoid));
                GiveOne(gear, Read<GameObject[]>(GameAccess.s_randomArmorField, humanoid));
                GiveSet(gear, Read<object[]>(GameAccess.s_randomSetsField, humanoid));
                GiveListed(gear, humanoid);
            }
            finally
            {
                // Restored in finally, so an exception during the roll still leaves the global
                // random state as callers had it.
                Random.state = keep;
            }
            // The forced weapon is applied after the state is restored and draws no random
            // numbers, so the armor roll is the same with or without it.
            if (forcedWeapon != 0)
            {
                ForceHands(gear, forcedWeapon);
            }
            return gear;
        }

        // The picked weapon replaces whatever the hands rolled; the armor roll is kept.
        private static void ForceHands(Gear gear, int itemHash)
        {
            ZNetScene scene = ZNetScene.instance;
            // A hash that names no prefab keeps the rolled hands unchanged.
            GameObject prefab = scene != null ? scene.GetPrefab(itemHash) : null;
            if (prefab == null)
            {
                return;
            }
            // Both hands are cleared because Give fills only one of them; e.g. a rolled sword and
            // shield with a forced bow ends as right empty, left bow.
            gear.Right = 0;
            gear.RightQuality = 0;
            gear.RightType = 0;
            gear.Left = 0;
            gear.LeftVariant = 0;
            gear.LeftQuality = 0;
            Give(gear, prefab);
        }
        internal static int Seed(ZDO zdo)
        {
            // A null or invalid ZDO gives 0, which Compute then turns into the prefab-name seed.
            if (zdo == null || !zdo.IsValid())
            {
                return 0;
            }
            int seed = zdo.GetInt(ZDOVars.s_seed, 0);
            // A ZDO with no stored seed uses its uid hash, so each network object keeps one stable
            // look.
            return seed != 0 ? seed : zdo.m_uid.GetHashCode();
        }

        private static void GiveAll(Gear gear, GameObject[] prefabs)
        {
            if (prefabs == null)
            {
                return;
            }
            foreach (GameObject prefab in prefabs)
            {
                Give(gear, prefab);
            }
        }

        private static void GiveOne(Gear gear, GameObject[] prefabs)
        {
            if (prefabs == null || prefabs.Length == 0)
            {
                return;
            }
            // Random.Range with int bounds excludes the upper one, so the index runs from 0 to
            // Length - 1, and exactly one draw is used.
            Give(gear, prefabs[Random.Range(0, prefabs.Length)]);
        }

        private static void GiveSet(Gear gear, object[] sets)
        {
            if (sets == null || sets.Length == 0)
            {
                return;
            }
            // One set is picked at random and all of its items are given; a set whose items cannot
            // be read gives nothing.
            GiveAll(gear, Read<GameObject[]>(GameAccess.s_itemSetItemsField, sets[Random.Range(0, sets.Length)]));
        }

        // Each item has its own chance: the chance is to CARRY it. Only the first item of each type is given.
        private static void GiveListed(Gear gear, Component humanoid)
        {
            // A random draw is made only for entries that have a prefab, since a null prefab skips
            // the check before Random.value is read.
            object[] list = Read<object[]>(GameAccess.s_randomItemsField, humanoid);
            if (list == null || list.Length == 0)
            {
                return;
            }
            HashSet<int> held = new HashSet<int>();
            foreach (object entry in list)
            {
                GameObject prefab = Read<GameObject>(GameAccess.s_randomItemPrefabField, entry);
                // An entry whose chance cannot be read counts as 0.5; the item is carried when the
                // draw is at most the chance, e.g. chance 0.3 with draw 0.25 carries it.
                float chance = Read<float>(GameAccess.s_randomItemChanceField, entry, 0.5f);
                if (prefab == null || Random.value > chance)
                {
                    continue;
                }
                int type = TypeOf(Read(GameAccess.s_itemDropItemDataField, Named(prefab, "ItemDrop")));
                // The held set keeps the first carried item of each type; a later one of the same
                // type is skipped, though its draw has already been spent.
                if (type != Missing && held.Add(type))
                {
                    Give(gear, prefab);
                }
            }
        }

        // The names of the hand items the creature can carry, cached per prefab name.
        internal static IReadOnlyList<string> Weapons(GameObject prefab)
        {
            // An unavailable item-type enum gives an empty list that is not cached.
            if (prefab == null || !s_haveTypes)
            {
                return Array.Empty<string>();
            }
            string name = prefab.name;
            // The cache is keyed by prefab name and never cleared, and the stored list is returned
            // directly, so callers share one instance.
            if (s_weapons.TryGetValue(name, out List<string> have))
            {
                return have;
            }
            List<string> list = new List<string>();
            Component humanoid = Named(prefab, "Humanoid");
            if (humanoid != null)
            {
                // Shared across all tables so each name appears once, in the order first met; the
                // armor table is not read, since armor never lands in a hand.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                Take(humanoid, GameAccess.s_defaultItemsField, seen, list);
                Take(humanoid, GameAccess.s_randomShieldField, seen, list);
                Take(humanoid, GameAccess.s_randomWeaponField, seen, list);
                TakeSets(humanoid, seen, list);
                TakeItems(humanoid, seen, list);
            }
            s_weapons[name] = list;
            return list;
        }

        private static readonly Dictionary<string, List<string>> s_weapons = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        /// <summary>
        /// A table that cannot be read counts as empty.
        /// </summary>
        private static void Take(Component humanoid, FieldInfo field, HashSet<string> seen, List<string> into)
        {
            foreach (GameObject prefab in Read<GameObject[]>(field, humanoid) ?? Array.Empty<GameObject>())
            {
                Take(prefab, seen, into);
            }
        }

        /// <summary>
        /// Must stay above the ItemType fields: static initializers run in text order and ItemType
        /// reads this flag, so placed below them it would still read false and every type would
        /// become Missing.
        /// </summary>
        private static readonly bool s_haveTypes = GameAccess.s_itemTypeEnum != null && GameAccess.s_itemTypeEnum.IsEnum;
        /// <summary>
        /// Each type is parsed by name once; a name the enum lacks logs a warning and becomes
        /// Missing, so that slot is never filled.
        /// </summary>
        private static readonly int s_oneHanded = ItemType("OneHandedWeapon");
        private static readonly int s_twoHanded = ItemType("TwoHandedWeapon");
        private static readonly int s_twoHandedLeft = ItemType("TwoHandedWeaponLeft");
        private static readonly int s_bow = ItemType("Bow");
        private static readonly int s_torch = ItemType("Torch");
        private static readonly int s_tool = ItemType("Tool");
        private static readonly int s_shield = ItemType("Shield");

        private static readonly int s_helmet = ItemType("Helmet");
        private static readonly int s_chest = ItemType("Chest");
        private static readonly int s_legs = ItemType("Legs");
        private static readonly int s_shoulder = ItemType("Shoulder");
        private static readonly int s_utility = ItemType("Utility");
        private static readonly int s_trinket = ItemType("Trinket");
        /// <summary>
        /// Unlike GiveSet, which picks one set, this walks the items of every set.
        /// </summary>
        private static void TakeSets(Component humanoid, HashSet<string> seen, List<string> into)
        {
            object[] sets = Read<object[]>(GameAccess.s_randomSetsField, humanoid);
            if (sets == null)
            {
                return;
            }
            foreach (object set in sets)
            {
                foreach (GameObject prefab in Read<GameObject[]>(GameAccess.s_itemSetItemsField, set) ?? Array.Empty<GameObject>())
                {
                    Take(prefab, seen, into);
                }
            }
        }

        /// <summary>
        /// Every listed item is taken whatever its chance, since the list describes what the
        /// creature could carry.
        /// </summary>
        private static void TakeItems(Component humanoid, HashSet<string> seen, List<string> into)
        {
            object[] list = Read<object[]>(GameAccess.s_randomItemsField, humanoid);
            if (list == null)
            {
                return;
            }
            foreach (object entry in list)
            {
                Take(Read<GameObject>(GameAccess.s_randomItemPrefabField, entry), seen, into);
            }
        }

        private static void Take(GameObject item, HashSet<string> seen, List<string> into)
        {
            // An item is kept only if it lands in a hand slot, has an attach child, carries a name
            // and description, and has a name not met before.
            if (item == null || !IsHeld(item) || !DrawnInHand(item) || !IsRealItem(item) || !seen.Add(item.name))
            {
                return;
            }
            // Compared case-blind, so any casing of these two names is left out.
            if (String.Equals(item.name, "Creature", StringComparison.OrdinalIgnoreCase)
                || String.Equals(item.name, "Player", StringComparison.OrdinalIgnoreCase))
            {
                return; // not a usable weapon
            }
            into.Add(item.name);
        }
        private static bool IsHeld(GameObject item)
        {
            if (item == null || !s_haveTypes)
            {
                return false;
            }
            Gear gear = new Gear();
            Give(gear, item);
            // Runs Give on a scratch Gear, so shields, bows, torches and tools count as held too;
            // armor and utility items do not.
            return gear.Right != 0 || gear.Left != 0;
        }
        // An item with an "attach" or "attach_skin" child can be drawn in the hand.
        private static bool DrawnInHand(GameObject item)
        {
            // Only direct children are checked, not deeper ones.
            Transform itemTransform = item.transform;
            for (int i = 0; i < itemTransform.childCount; i++)
            {
                string part = itemTransform.GetChild(i).gameObject.name;
                if (string.Equals(part, "attach", StringComparison.Ordinal))
                {
                    return true;
                }
                if (string.Equals(part, "attach_skin", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
        // An "attach_" child whose name mentions the hand, on either side.
        private static bool BindsToHand(GameObject item)
        {
            // Example: a child named "attach_RightHand" matches, since "hand" is found case-blind,
            // while a child named only "attach" does not.
            Transform itemTransform = item.transform;
            for (int i = 0; i < itemTransform.childCount; i++)
            {
                string part = itemTransform.GetChild(i).gameObject.name;
                if (part.StartsWith("attach_", StringComparison.Ordinal) && part.IndexOf("hand", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
        // A prefab is an item only when its drop data has both a name and a description.
        private static bool IsRealItem(GameObject item)
        {
            if (!s_haveTypes)
            {
                return false;
            }
            // Any missing link in the chain reads as null and then as an empty string, so the item
            // is rejected.
            Component drop = Named(item, "ItemDrop");
            object data = Read(GameAccess.s_itemDropItemDataField, drop);
            object shared = Read(GameAccess.s_itemDataSharedField, data);
            string name = Read<string>(GameAccess.s_sharedNameField, shared) ?? "";
            string description = Read<string>(GameAccess.s_sharedDescriptionField, shared) ?? "";
            return name.Length > 0 && description.Length > 0;
        }

        internal static int WeaponHash(GameObject prefab, int hash)
        {
            // Zero means no forced weapon; a hash the creature cannot carry also yields 0, so the
            // creature keeps its own roll.
            if (hash == 0)
            {
                return 0;
            }
            IReadOnlyList<string> list = Weapons(prefab);
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].GetStableHashCode() == hash)
                {
                    return hash;
                }
            }
            return 0;
        }

        internal static int WeaponHash(GameObject prefab, string name)
        {
            // The stable hash is taken from the listed spelling, so a config name written in other
            // casing still gives the item's hash.
            string match = WeaponName(prefab, name);
            return match == null ? 0 : match.GetStableHashCode();
        }

        // The listed name a config name selects, case-blind; null => whatever the creature's own roll gives.
        internal static string WeaponName(GameObject prefab, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            IReadOnlyList<string> list = Weapons(prefab);
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return list[i];
                }
            }
            return null;
        }

        /// <summary>
        /// The raw config value, without checking it against the creature's weapon list.
        /// </summary>
        internal static string FixedChoice => DisguiseConfig.ConfigWhoseWeapons.Value;

        // Zero unless the creature's weapons are shown and a fixed weapon is configured.
        internal static int LocalWeaponHash(GameObject prefab)
        {
            // Example: weapons shown, player weapons off, and a fixed weapon this creature cannot
            // carry yields 0, so Compute keeps the rolled hands.
            return !DisguiseConfig.ConfigShowWeapons.Value || DisguiseConfig.PlayerWeapons() ? 0 : WeaponHash(prefab, DisguiseConfig.FixedWeapon());
        }

        internal static int LocalWeapon()
        {
            // Resolves against the prefab PrefabResolver reports for the creature.
            return LocalWeaponHash(PrefabResolver.CreaturePrefab());
        }

        // Puts one item into the slot its type belongs to.
        private static void Give(Gear gear, GameObject itemPrefab)
        {
            if (itemPrefab == null)
            {
                return;
            }
            // A prefab without an ItemDrop reads as type Missing and changes nothing.
            Component drop = Named(itemPrefab, "ItemDrop");
            object data = Read(GameAccess.s_itemDropItemDataField, drop);
            int type = TypeOf(data);
            if (type == Missing)
            {
                return;
            }
            int hash = itemPrefab.name.GetStableHashCode();
            // A missing variant reads as 0 and a missing quality as 1.
            int variant = Read<int>(GameAccess.s_itemDataVariantField, data, 0);
            int quality = Read<int>(GameAccess.s_itemDataQualityField, data, 1);
            if (type == s_oneHanded || type == s_twoHanded || type == s_tool)
            {
                gear.Right = hash;
                gear.RightQuality = quality;
                gear.RightType = type;
                return;
            }
            if (type == s_twoHandedLeft || type == s_bow || type == s_shield)
            {
                gear.Left = hash;
                gear.LeftVariant = variant;
                gear.LeftQuality = quality;
                return;
            }
            // A torch goes to the left hand only when the right already holds a one-handed weapon:
            // sword then torch gives sword right, torch left, while torch then sword leaves the
            // sword alone in the right hand.
            if (type == s_torch)
            {
                if (gear.RightType == s_oneHanded)
                {
                    gear.Left = hash;
                    gear.LeftVariant = variant;
                    gear.LeftQuality = quality;
                    return;
                }
                gear.Right = hash;
                gear.RightQuality = quality;
                gear.RightType = type;
                return;
            }
            // Armor slots store only the item hash.
            if (type == s_chest)
            {
                gear.Chest = hash;
                return;
            }
            if (type == s_legs)
            {
                gear.Leg = hash;
                return;
            }
            if (type == s_helmet)
            {
                gear.Helmet = hash;
                return;
            }
            if (type == s_shoulder)
            {
                gear.Shoulder = hash;
                gear.ShoulderVariant = variant;
                gear.ShoulderQuality = quality;
                return;
            }
            if (type == s_utility)
            {
                gear.Utility = hash;
                // Stored so Write can decide whether the utility item follows the weapon setting
                // or the armor setting.
                gear.UtilityWielded = BindsToHand(itemPrefab);
                return;
            }
            if (type == s_trinket)
            {
                // The trinket is kept by name because Write sets it through the string overload.
                gear.Trinket = itemPrefab.name;
                gear.TrinketHash = hash;
            }
        }

        // Writes the resolved gear into the copy's VisEquipment fields.
        private static void Write(Component visEquipment, Gear gear, bool armor, bool playerWeapons, bool weaponsOff)
        {
            if (armor && gear != null)
            {
                // Zero hashes are written as well, which empties slots the roll did not fill; the
                // trinket alone is written only when one was rolled.
                Set(GameAccess.s_visChestItemField, visEquipment, gear.Chest);
                Set(GameAccess.s_visLegItemField, visEquipment, gear.Leg);
                Set(GameAccess.s_visHelmetItemField, visEquipment, gear.Helmet);
                Set(GameAccess.s_visShoulderItemField, visEquipment, gear.Shoulder);
                Set(GameAccess.s_visShoulderItemVariantField, visEquipment, gear.ShoulderVariant);
                Set(GameAccess.s_visShoulderItemQualityField, visEquipment, gear.ShoulderQuality);
                if (gear.Trinket != null)
                {
                    Set(GameAccess.s_visTrinketItemField, visEquipment, gear.Trinket);
                }
            }
            // A utility item held in the hand counts as a weapon, otherwise as armor.
            if (gear != null && (gear.UtilityWielded ? !weaponsOff : armor))
            {
                Set(GameAccess.s_visUtilityItemField, visEquipment, gear.Utility);
            }
            // With weapons hidden, the copy's hand fields are not written here.
            if (weaponsOff)
            {
                return;
            }
            if (playerWeapons)
            {
                // The player's hands replace the rolled ones, so gear may be null on this path.
                WritePlayerHands(visEquipment);
                return;
            }
            if (gear != null)
            {
                Set(GameAccess.s_visRightItemField, visEquipment, gear.Right);
                Set(GameAccess.s_visRightItemQualityField, visEquipment, gear.RightQuality);
                Set(GameAccess.s_visLeftItemField, visEquipment, gear.Left);
                Set(GameAccess.s_visLeftItemVariantField, visEquipment, gear.LeftVariant);
                Set(GameAccess.s_visLeftItemQualityField, visEquipment, gear.LeftQuality);
            }
        }

        // The hands of the local player, as their ZDO shows them.
        private static void WritePlayerHands(Component visEquipment)
        {
            ZDO zdo = GameAccess.GetLocalPlayerZDO();
            // With no valid local player ZDO the hands are left as they are.
            if (zdo == null || !zdo.IsValid())
            {
                return;
            }
            Set(GameAccess.s_visRightItemField, visEquipment, zdo.GetInt(ZDOVars.s_rightItem, 0));
            Set(GameAccess.s_visRightItemQualityField, visEquipment, zdo.GetInt(ZDOVars.s_rightItemQuality, 0));
            Set(GameAccess.s_visLeftItemField, visEquipment, zdo.GetInt(ZDOVars.s_leftItem, 0));
            Set(GameAccess.s_visLeftItemVariantField, visEquipment, zdo.GetInt(ZDOVars.s_leftItemVariant, 0));
            Set(GameAccess.s_visLeftItemQualityField, visEquipment, zdo.GetInt(ZDOVars.s_leftItemQuality, 0));
        }

        private static int ItemType(string name)
        {
            try
            {
                // Enum.Parse matches case-sensitively and throws ArgumentException for a name the
                // enum lacks.
                return s_haveTypes ? (int)Enum.Parse(GameAccess.s_itemTypeEnum, name) : Missing;
            }
            catch (ArgumentException)
            {
                Disguise.LogWarning("Gear: no ItemType named \"" + name + "\".");
                return Missing;
            }
        }

        private static int TypeOf(object itemData)
        {
            // Either an int or an enum value is turned into an int; anything else, including a
            // null anywhere in the chain, becomes Missing.
            object shared = Read(GameAccess.s_itemDataSharedField, itemData);
            object type = Read(GameAccess.s_sharedItemTypeField, shared);
            if (type is int value)
            {
                return value;
            }
            if (!(type is Enum))
            {
                return Missing;
            }
            return Convert.ToInt32(type);
        }

        private static Component Named(GameObject gameObject, string name)
        {
            // Returns the first component with that exact type name; null entries are skipped.
            foreach (Component component in gameObject.GetComponents<Component>())
            {
                if (component != null && string.Equals(component.GetType().Name, name, StringComparison.Ordinal))
                {
                    return component;
                }
            }
            return null;
        }
        private static object Read(FieldInfo field, object host)
        {
            // A null field or host gives null, so chained reads fold into null instead of
            // throwing.
            return field == null || host == null ? null : field.GetValue(host);
        }
        /// <summary>
        /// Returns the value when it is already a T, otherwise the fallback for a null or other
        /// value unless T is an enum; e.g. Give reads a missing quality as 1.
        /// </summary>
        private static T Read<T>(FieldInfo field, object host, T fallback = default(T))
        {
            object value = Read(field, host);
            if (value is T typed)
            {
                return typed;
            }
            return value != null && typeof(T).IsEnum ? (T)Convert.ChangeType(value, typeof(T)) : fallback;
        }
        private static void Set(FieldInfo field, object host, int value)
        {
            // A field that could not be found is skipped, so that slot is not written.
            field?.SetValue(host, value);
        }
        private static void Set(FieldInfo field, object host, string value)
        {
            field?.SetValue(host, value);
        }

        /// <summary>
        /// Hand and armor slots hold stable hashes of item prefab names, 0 meaning empty; RightType
        /// is kept so a later torch knows whether the right hand has a one-handed weapon.
        /// </summary>
        internal sealed class Gear
        {
            internal int Right, RightQuality, RightType;
            internal int Left, LeftVariant, LeftQuality;
            internal int Chest, Leg, Helmet, Shoulder, ShoulderVariant, ShoulderQuality, Utility;
            internal bool UtilityWielded;
            internal string Trinket;
            internal int TrinketHash;
        }
    }
}
