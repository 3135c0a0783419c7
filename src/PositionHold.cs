using UnityEngine;

namespace Disguise;

/// <summary>
/// Keeps the host from sending small position changes of a disguised
/// object: while a new position stays within 0.01 of the last one held,
/// the held position is sent instead.
/// </summary>
internal static class PositionHold
{
    private const float Band = 0.01f;

    /// <summary>
    /// Set while the host is serializing outgoing data.
    /// </summary>
    private static bool s_sending;

    internal static void BeginSend()
    {
        s_sending = ZNet.instance != null && ZNet.instance.IsServer();
    }

    internal static void EndSend()
    {
        s_sending = false;
    }

    private static readonly System.Collections.Generic.Dictionary<ZDOID, Vector3> s_held =
        new System.Collections.Generic.Dictionary<ZDOID, Vector3>();

    internal static void Hold(ZDO zdo, ref Vector3 position)
    {
        if (!s_sending)
            return;
        try
        {
            // Only marked, non-player ZDOs outside a refresh are held. Every other ZDO is sent
            // unchanged.
            if (zdo.GetPrefab() == PrefabResolver.PlayerPrefabHash)
                return;
            if (ObserverRefresh.s_refreshZdo == zdo)
                return;
            if (!DisguiseApplier.HasMarker(zdo))
                return;
            ZDOID uid = zdo.m_uid;
            if (!s_held.TryGetValue(uid, out Vector3 last))
            {
                // On first sight the position is recorded and sent as it is.
                s_held[uid] = position;
                return;
            }
            // 0.0001 is the 0.01 band squared, compared with the squared distance.
            if ((position - last).sqrMagnitude > 0.0001f)
            {
                s_held[uid] = position;
                return;
            }
            // Small moves are measured against the held point, not the last one sent. Drift
            // therefore adds up until it passes 0.01, and then the new position is sent and held.
            position = last;
        }
        catch (System.Exception ex)
        {
            Disguise.LogError($"Position hold (outgoing position): {ex}");
        }
    }

}
