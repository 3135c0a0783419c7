/*
 * Publishes the local ally choice under the relation key and, for a marked ZDO, swaps its tamed
 * flag for that choice between BeginSerialize and End. BeginSerialize and End share one saved
 * slot, so only one ZDO can be bracketed at a time, and every true return must be followed by End.
 */
using System;

namespace Disguise;

// While the wearer's ZDO serializes, its tamed flag carries whether the costume reads as an
// ally, and the real value is restored afterwards. The choice is also published in cd_rel so
// the other end reads the same one.
internal static class AllyView
{
    private static ZDO? s_activeZdo;
    private static int s_savedValue;

    internal static int BuildRelation()
    {
        // Returns zero when disguising is off or the costume is the player prefab itself, so a
        // plain player never reads as an ally.
        if (!DisguiseConfig.ConfigEnabled.Value
            || PrefabResolver.DesiredPrefabHash() == PrefabResolver.PlayerPrefabHash)
        {
            return 0;
        }

        return DisguiseConfig.ConfigShowAsAlly.Value ? 1 : 0;
    }

    internal static void Publish(ZDO? zdo)
    {
        if (zdo is null || !zdo.IsValid())
        {
            return;
        }

        int want = BuildRelation();
        // -1 marks an unpublished key, and want is always 0 or 1, so the first call always writes
        // and later calls write only on change.
        if (zdo.GetInt(Disguise.RelationKey, -1) != want)
        {
            zdo.Set(Disguise.RelationKey, want);
        }
    }

    internal static void OnSettingChanged()
    {
        Publish(GameAccess.GetLocalPlayerZDO());
    }

    private static int Wanted(ZDO zdo)
    {
        int published = zdo.GetInt(Disguise.RelationKey, -1);
        // A published value wins and is normalized to 0 or 1. Without one, this falls back to the
        // local ShowAsAlly setting.
        if (published >= 0)
        {
            return published != 0 ? 1 : 0;
        }

        return DisguiseConfig.ConfigShowAsAlly.Value ? 1 : 0;
    }

    internal static bool BeginSerialize(ZDO zdo)
    {
        // A second call before End would overwrite the saved value, so it is refused.
        if (s_activeZdo is not null || zdo is null || !zdo.IsValid())
        {
            return false;
        }

        if (!DisguiseApplier.HasMarker(zdo))
        {
            return false;
        }

        s_activeZdo = zdo;
        try
        {
            s_savedValue = zdo.GetInt(ZDOVars.s_tamed, 0);
            GameAccess.SetZdoIntSilent(zdo, ZDOVars.s_tamed, Wanted(zdo));
        }
        catch (Exception ex)
        {
            End();
            Disguise.LogError($"AllyView serialize: {ex}");
            return false;
        }

        return true;
    }

    internal static void End()
    {
        // State is cleared before the write, so a failing restore cannot leave the slot held.
        ZDO? zdo = s_activeZdo;
        int value = s_savedValue;
        s_activeZdo = null;
        s_savedValue = 0;
        if (zdo is null)
        {
            return;
        }

        try
        {
            GameAccess.SetZdoIntSilent(zdo, ZDOVars.s_tamed, value);
        }
        catch (Exception ex)
        {
            Disguise.LogError($"AllyView restore: {ex}");
        }
    }

    internal static void ClearStored(ZDO zdo)
    {
        if (zdo.GetInt(ZDOVars.s_tamed, 0) != 0)
        {
            GameAccess.SetZdoIntSilent(zdo, ZDOVars.s_tamed, 0);
        }
    }
}
