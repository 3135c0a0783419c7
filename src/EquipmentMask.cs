using Jotunn.Managers;
using UnityEngine;

namespace Disguise
{
    /// <summary>
    /// Which slots of the disguise show.
    ///
    /// The vanilla item ZDO keys decide what is worn. A hidden item is moved onto its
    /// <c>cd_eq_*</c> key while the disguise's ZDO goes out, and put back afterwards.
    ///
    /// The mask is published as <c>cd_hide</c> - see <see cref="BuildMask"/>.
    /// </summary>
    internal static class EquipmentMask
    {
        // The slot options an option covers - one enum, every tier.
        private const int OptHelmet = 0;
        private const int OptChest = 1;
        private const int OptLegs = 2;
        private const int OptCape = 3;
        private const int OptHeld = 4;

        // Bits of the published mask.
        private const int BitHelmet = 1 << OptHelmet;
        private const int BitChest = 1 << OptChest;
        private const int BitLegs = 1 << OptLegs;
        private const int BitCape = 1 << OptCape;
        private const int BitHeld = 1 << OptHeld;

        internal const int RowHelmet = 0;
        internal const int RowChest = 1;
        internal const int RowLegs = 2;
        internal const int RowCape = 3;
        internal const int RowLeft = 4;
        internal const int RowRight = 5;
        internal const int RowLeftBack = 6;
        internal const int RowRightBack = 7;
        internal const int RowUtility = 8;
        internal const int RowTrinket = 9;

        internal static readonly int[] s_vanillaKeys =
        {
            ZDOVars.s_helmetItem,
            ZDOVars.s_chestItem,
            ZDOVars.s_legItem,
            ZDOVars.s_shoulderItem,
            ZDOVars.s_leftItem,
            ZDOVars.s_rightItem,
            ZDOVars.s_leftBackItem,
            ZDOVars.s_rightBackItem,
            ZDOVars.s_utilityItem,
            ZDOVars.s_trinketItem,
        };

        internal static readonly int[] s_overrideKeys =
        {
            Key("cd_eq_helmet"),
            Key("cd_eq_chest"),
            Key("cd_eq_leg"),
            Key("cd_eq_cape"),
            Key("cd_eq_left"),
            Key("cd_eq_right"),
            Key("cd_eq_leftback"),
            Key("cd_eq_rightback"),
            Key("cd_eq_utility"),
            Key("cd_eq_trinket"),
        };

        // Which option each tier belongs to: everything held in a hand is one option.
        private static readonly int[] s_option =
        {
            OptHelmet, OptChest, OptLegs, OptCape,
            OptHeld, OptHeld, OptHeld, OptHeld, OptHeld, OptHeld,
        };

        // The published answer: one bit per tier whose item was moved aside.
        internal static readonly int PublishKey = Key("cd_eq_pub");

        // The values held out of the way, so End() can put back exactly what it pulled aside:
        // two per tier and one for the published answer.
        private static readonly int[] s_savedKeys = new int[s_vanillaKeys.Length * 2 + 1];
        private static readonly int[] s_savedValues = new int[s_vanillaKeys.Length * 2 + 1];

        private static ZDO s_activeZdo;
        private static int s_savedCount;

        private static int Key(string name)
        {
            return name.GetStableHashCode();
        }

        /// <summary>
        /// Everything that decides what the disguise shows, in ONE value - <c>cd_hide</c> on the
        /// disguise ZDO. Bits 0..3 armour, 4 hands; 0 when the disguise is off or is the player itself.
        /// </summary>
        internal static int BuildMask()
        {
            // Returns 0 while the disguise is off or the chosen prefab is the player's own, so
            // nothing is hidden and BeginOutgoingMask leaves the ZDO untouched.
            if (!DisguiseConfig.ConfigEnabled.Value || PrefabResolver.DesiredPrefabHash() == PrefabResolver.PlayerPrefabHash)
            {
                return 0;
            }

            // Armour is always hidden under a disguise. For example, with weapons not shown the
            // mask is 1|2|4|8|16 = 31, and with them shown it is 15.
            int mask = BitHelmet | BitChest | BitLegs | BitCape;
            if (!DisguiseConfig.ConfigShowWeapons.Value || !DisguiseConfig.PlayerWeapons())
            {
                mask |= BitHeld;
            }

            return mask;
        }

        /// <summary>
        /// Writes the mask onto the ZDO when it differs from the one already there.
        /// </summary>
        internal static void PublishMask(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid())
            {
                return;
            }

            int mask = BuildMask();
            // The -1 default makes sure a mask of 0 is still written the first time, and later
            // calls with an unchanged mask write nothing.
            if (zdo.GetInt(Disguise.HideKey, -1) != mask)
            {
                zdo.Set(Disguise.HideKey, mask);
            }
        }

        /// <summary>
        /// The mask the owner published, or -1 when there is none.
        /// </summary>
        private static int OwnerMask(ZDO zdo)
        {
            return zdo.GetInt(Disguise.HideKey, -1);
        }

        /// <summary>
        /// Moves each hidden slot's item onto its override key, and returns whether anything changed.
        /// </summary>
        internal static bool BeginOutgoingMask(ZDO zdo)
        {
            // Only one ZDO can be swapped at a time, because the saved stacks are shared. End()
            // must run before the next Begin call, or that call returns false.
            if (s_activeZdo != null || zdo == null || !zdo.IsValid())
            {
                return false;
            }

            if (!DisguiseApplier.HasMarker(zdo))
            {
                return false;
            }

            // A value below 0 means the owner has not published a mask, so the local config
            // decides instead.
            int mask = OwnerMask(zdo);
            if (mask < 0)
            {
                mask = BuildMask();
            }

            // A mask of 0 hides nothing, so the ZDO is left as it is and s_activeZdo stays null.
            if (mask == 0)
            {
                return false;
            }

            s_activeZdo = zdo;
            bool changed = false;
            int published = zdo.GetInt(PublishKey, 0);
            int before = published;
            try
            {
                for (int i = 0; i < s_vanillaKeys.Length; i++)
                {
                    // Tiers 4 to 9 all map to OptHeld, so one bit hides every hand, back and
                    // utility slot together.
                    if ((mask & (1 << s_option[i])) == 0)
                    {
                        continue;
                    }

                    int item = zdo.GetInt(s_vanillaKeys[i], 0);
                    // An item that already sits on the override key while the vanilla key is empty
                    // still counts, so its tier is published again.
                    if (item == 0)
                    {
                        // Fall back to the override key when the vanilla key is empty.
                        item = zdo.GetInt(s_overrideKeys[i], 0);
                    }

                    if (item == 0)
                    {
                        continue;
                    }

                    // Both keys go through Swap, so End() can put back the vanilla item and the
                    // earlier override value.
                    Swap(zdo, s_vanillaKeys[i], 0);
                    Swap(zdo, s_overrideKeys[i], item);
                    // cd_eq_pub uses one bit per tier (bits 0 to 9). cd_hide uses one bit per
                    // option (bits 0 to 4).
                    published |= 1 << i;
                    changed = true;
                }

                // The answer belongs to this apply, so End() puts it back like every swapped item.
                if (published != before)
                {
                    Swap(zdo, PublishKey, published);
                    changed = true;
                }
            }
            catch (System.Exception exception)
            {
                // End() puts back whatever was swapped before the failure and releases
                // s_activeZdo.
                End();
                Disguise.LogError($"EquipmentMask outgoing: {exception}");
                return false;
            }

            if (!changed)
            {
                // Nothing was swapped, so the ZDO is released here and the caller need not call
                // End().
                s_activeZdo = null;
            }

            return changed;
        }

        /// <summary>
        /// Puts each published slot's true item back on its vanilla key, and returns whether anything changed.
        /// </summary>
        internal static bool BeginVisibleValues(ZDO zdo)
        {
            if (s_activeZdo != null || zdo == null || !zdo.IsValid())
            {
                return false;
            }

            if (!DisguiseApplier.HasMarker(zdo))
            {
                return false;
            }

            s_activeZdo = zdo;
            bool changed = false;
            int published = zdo.GetInt(PublishKey, 0);
            try
            {
                for (int i = 0; i < s_vanillaKeys.Length; i++)
                {
                    // Only tiers listed in cd_eq_pub hold a true item on their override key.
                    if ((published & (1 << i)) == 0)
                    {
                        continue;
                    }

                    int trueItem = zdo.GetInt(s_overrideKeys[i], 0);
                    if (trueItem != zdo.GetInt(s_vanillaKeys[i], 0))
                    {
                        // Swapped rather than set, so End() brings back the hidden value once the
                        // caller is done.
                        Swap(zdo, s_vanillaKeys[i], trueItem);
                        changed = true;
                    }
                }
            }
            catch (System.Exception exception)
            {
                End();
                Disguise.LogError($"EquipmentMask visible: {exception}");
                return false;
            }

            if (!changed)
            {
                s_activeZdo = null;
            }

            return changed;
        }

        /// <summary>
        /// Restores the ZDO - safe when nothing was swapped.
        /// </summary>
        internal static void End()
        {
            ZDO zdo = s_activeZdo;
            // State is cleared before restoring. If a restore throws, the next Begin call can
            // still run.
            int count = s_savedCount;
            s_activeZdo = null;
            s_savedCount = 0;

            if (zdo == null || count == 0)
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
            catch (System.Exception exception)
            {
                Disguise.LogError($"EquipmentMask restore: {exception}");
            }
        }

        /// <summary>
        /// Writes the true item of every published slot back onto its vanilla key for saving.
        /// </summary>
        internal static void UnhideForSave(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid() || !DisguiseApplier.HasMarker(zdo))
            {
                return;
            }

            int published = zdo.GetInt(PublishKey, 0);
            for (int i = 0; i < s_vanillaKeys.Length; i++)
            {
                if ((published & (1 << i)) != 0)
                {
                    // Written as the save value and not through Swap, so End() never undoes it.
                    GameAccess.SetSaveInt(zdo, s_vanillaKeys[i], zdo.GetInt(s_overrideKeys[i], 0));
                }
            }
        }

        /// <summary>
        /// Live update when a config value changes.
        /// </summary>
        internal static void OnSettingChanged()
        {
            PublishMask(GameAccess.GetLocalPlayerZDO());
        }

        private static void Swap(ZDO zdo, int key, int value)
        {
            // The old value is stored before the write. End() replays these pairs in the order
            // they were pushed.
            s_savedKeys[s_savedCount] = key;
            s_savedValues[s_savedCount] = zdo.GetInt(key, 0);
            s_savedCount++;
            GameAccess.SetZdoIntSilent(zdo, key, value);
        }
    }
}
