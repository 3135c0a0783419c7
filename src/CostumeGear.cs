/*
 * Publishes the local gear choice and weapon index on the wearer's ZDO, and for a marked ZDO swaps
 * its equipment rows to a rolled costume layout between BeginOutgoing and End. BeginOutgoing gets
 * the layout from Roll, which caches the last result. It then rewrites each row by the published
 * choice and records every overwritten key and value through Swap, and End writes those recorded
 * values back. The swap state is one shared slot, so a true return from BeginOutgoing must be
 * followed by End before the next ZDO.
 */
using System;
using UnityEngine;

namespace Disguise;

// While the wearer's ZDO serializes, its equipment rows carry the costume's gear, armor and
// weapons as the published choice says, and the real values are restored afterwards. The
// choice and the weapon index are published on the ZDO so the other end reads the same ones.
internal static class CostumeGear
{
    /// <summary>
    /// These are bit flags combined by Choice, and PlayerWeapons and WeaponsOff never appear
    /// together. For example, armor shown with player weapons gives 1 | 2 = 3.
    /// </summary>
    private const int GearArmor = 1;
    private const int GearPlayerWeapons = 2;
    private const int GearWeaponsOff = 4;

    private static readonly int CdGearKey = Key("cd_costumeGear");
    private static readonly int CdWeaponKey = Key("cd_whoseWeapon");

    // What each slot holds, in switch order: head, chest, legs, shoulder, left, right,
    // utility, trinket.
    private static readonly int[] s_rows =
    {
        EquipmentMask.RowHelmet, EquipmentMask.RowChest, EquipmentMask.RowLegs, EquipmentMask.RowCape,
        EquipmentMask.RowLeft, EquipmentMask.RowRight, EquipmentMask.RowUtility, EquipmentMask.RowTrinket,
    };

    /// <summary>
    /// There is room for one override write and one vanilla write per row plus the mask: 8 × 2 + 1
    /// = 17 entries, the most BeginOutgoing can record.
    /// </summary>
    private static readonly int[] s_savedKeys = new int[s_rows.Length * 2 + 1];
    private static readonly int[] s_savedValues = new int[s_rows.Length * 2 + 1];

    private static ZDO? s_activeZdo;
    private static int s_savedCount;

    private static int s_cachedPrefab;
    private static int s_cachedSeed;
    private static int s_cachedForced;
    private static GearSkin.Gear? s_cachedGear;

    private static int Key(string name) => name.GetStableHashCode();

    internal static void Publish(ZDO? zdo)
    {
        if (zdo is null || !zdo.IsValid())
        {
            return;
        }

        int choice = Choice();
        // -1 means unpublished, so the first call writes and later calls write only on change.
        if (zdo.GetInt(CdGearKey, -1) != choice)
        {
            zdo.Set(CdGearKey, choice, false);
        }

        int weapon = GearSkin.LocalWeapon();
        if (zdo.GetInt(CdWeaponKey, -1) != weapon)
        {
            zdo.Set(CdWeaponKey, weapon, false);
        }
    }

    private static int Choice()
    {
        int choice = 0;
        if (DisguiseConfig.ConfigShowArmor.Value)
        {
            choice |= GearArmor;
        }

        if (!DisguiseConfig.ConfigShowWeapons.Value)
        {
            choice |= GearWeaponsOff;
        }
        else if (DisguiseConfig.PlayerWeapons())
        {
            choice |= GearPlayerWeapons;
        }

        return choice;
    }

    private static int Published(ZDO zdo)
    {
        int published = zdo.GetInt(CdGearKey, -1);
        return published >= 0 ? published : Choice();
    }

    internal static void OnSettingChanged()
    {
        Publish(GameAccess.GetLocalPlayerZDO());
    }

    internal static bool BeginOutgoing(ZDO zdo)
    {
        if (s_activeZdo is not null || zdo is null || !zdo.IsValid())
        {
            return false;
        }

        if (!DisguiseApplier.HasMarker(zdo))
        {
            return false;
        }

        GearSkin.Gear? layout = Roll(zdo);
        if (layout is null)
        {
            return false;
        }

        int choice = Published(zdo);
        bool armor = (choice & GearArmor) != 0;
        bool wield = (choice & GearPlayerWeapons) != 0;
        bool off = (choice & GearWeaponsOff) != 0;

        s_activeZdo = zdo;
        bool wrote = false;
        // The mask holds a bit for each row whose real value already sits in its override key.
        // savedMask shows whether any bit was added.
        int mask = zdo.GetInt(EquipmentMask.PublishKey, 0);
        int savedMask = mask;
        try
        {
            for (int i = 0; i < s_rows.Length; i++)
            {
                int row = s_rows[i];
                bool weapon = row == EquipmentMask.RowLeft || row == EquipmentMask.RowRight;
                // When player weapons are chosen, the left and right rows keep their real values.
                if (weapon && wield)
                {
                    continue;
                }

                int vanillaKey = EquipmentMask.s_vanillaKeys[row];
                int saved = zdo.GetInt(vanillaKey, 0);
                int want;
                // Weapons and a wielded utility follow the weapons-off flag, and every other row
                // follows the armor flag. For example, with armor off, a chest row wants 0.
                if (weapon || row == EquipmentMask.RowUtility && layout.UtilityWielded)
                {
                    want = off ? 0 : Value(layout, i);
                }
                else
                {
                    want = armor ? Value(layout, i) : 0;
                }

                if (saved == want)
                {
                    continue;
                }

                // The real value is copied to the override key only when the row's bit is not yet
                // set, so an earlier copy is never replaced by a costume value.
                if ((mask & 1 << row) == 0)
                {
                    Swap(zdo, EquipmentMask.s_overrideKeys[row], saved);
                    mask |= 1 << row;
                }

                Swap(zdo, vanillaKey, want);
                wrote = true;
            }

            if (mask != savedMask)
            {
                Swap(zdo, EquipmentMask.PublishKey, mask);
                wrote = true;
            }
        }
        catch (Exception ex)
        {
            // End undoes whatever Swap recorded before the failure.
            End();
            Disguise.LogError($"CostumeGear outgoing: {ex}");
            return false;
        }

        // Nothing was recorded, so the slot is released here and false is returned.
        if (!wrote)
        {
            s_activeZdo = null;
        }

        return wrote;
    }

    internal static void End()
    {
        // State is cleared first so a failing restore still frees the slot. Values are then
        // written back in recording order.
        ZDO? zdo = s_activeZdo;
        int count = s_savedCount;
        s_activeZdo = null;
        s_savedCount = 0;
        if (zdo is null || count == 0)
        {
            return;
        }

        try
        {
            for (int i = 0; i < count; i++)
            {
                GameAccess.SetZdoIntSilent(zdo, s_savedKeys[i], s_savedValues[i]);
            }
        }
        catch (Exception ex)
        {
            Disguise.LogError($"CostumeGear restore: {ex}");
        }
    }

    private static void Swap(ZDO zdo, int key, int value)
    {
        // Records the key's current value before overwriting it. s_savedCount stays within the
        // arrays only because each row is swapped at most twice.
        s_savedKeys[s_savedCount] = key;
        s_savedValues[s_savedCount] = zdo.GetInt(key, 0);
        s_savedCount++;
        GameAccess.SetZdoIntSilent(zdo, key, value);
    }

    private static GearSkin.Gear? Roll(ZDO zdo)
    {
        int prefabHash = zdo.GetPrefab();
        int seed = GearSkin.Seed(zdo);
        ZNetScene? scene = ZNetScene.instance;
        GameObject? prefab = scene != null ? scene.GetPrefab(prefabHash) : null;
        // With no scene or an unknown prefab the result is null, and BeginOutgoing then writes
        // nothing.
        if (prefab == null)
        {
            return null;
        }

        int forced = Forced(zdo, prefab);
        // This is a single-entry cache: the layout is recomputed only when the prefab, seed or
        // forced weapon hash changes.
        if (prefabHash == s_cachedPrefab && seed == s_cachedSeed && forced == s_cachedForced)
        {
            return s_cachedGear;
        }

        s_cachedPrefab = prefabHash;
        s_cachedSeed = seed;
        s_cachedForced = forced;
        s_cachedGear = GearSkin.Compute(prefab, seed, forced);
        return s_cachedGear;
    }

    // A published weapon index picks that weapon of the prefab; without one the local
    // weapon decides.
    private static int Forced(ZDO zdo, GameObject prefab)
    {
        int weapon = zdo.GetInt(CdWeaponKey, -1);
        return weapon >= 0 ? GearSkin.WeaponHash(prefab, weapon) : GearSkin.LocalWeaponHash(prefab);
    }

    /// <summary>
    /// The index follows s_rows order, not the row number, so the two must stay aligned. Any index
    /// past 6 gives the trinket.
    /// </summary>
    private static int Value(GearSkin.Gear gear, int index) => index switch
    {
        0 => gear.Helmet,
        1 => gear.Chest,
        2 => gear.Leg,
        3 => gear.Shoulder,
        4 => gear.Left,
        5 => gear.Right,
        6 => gear.Utility,
        _ => gear.TrinketHash,
    };
}
