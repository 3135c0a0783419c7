using UnityEngine;

namespace Disguise;

/// <summary>
/// The pose set from the menu's sliders: an offset and a turn, clamped,
/// published on the local player's ZDO in hundredths and applied by the
/// host to the position and rotation it sends out.
/// </summary>
internal static class PoseControl
{
    /// <summary>
    /// Clamps keep the hundredths within int range. For example, 1000 becomes 100000 and 3600
    /// becomes 360000.
    /// </summary>
    private const float MaxOffset = 1000f;
    private const float MaxTurn = 3600f;
    private const float PublishInterval = 0.1f;
    /// <summary>
    /// Values travel in hundredths: an offset of 1.234 is sent as 123 and read back as 1.23.
    /// </summary>
    private const float Precision = 100f;

    private static Vector3 s_offset;
    private static Vector3 s_euler;
    private static float s_nextPublishTime;

    /// <summary>
    /// Set while the host is serializing outgoing data.
    /// </summary>
    private static bool s_sending;

    internal static Vector3 ViewOffset => s_offset;

    internal static Quaternion ViewRotation => Quaternion.Euler(s_euler);

    internal static Vector3 Offset => s_offset;

    internal static Vector3 Euler => s_euler;

    internal static void SetOffset(float x, float y, float z)
    {
        s_offset = new Vector3(ClampOffset(x), ClampOffset(y), ClampOffset(z));
        // A zero time makes the next Tick publish at once instead of up to 0.1 s later.
        s_nextPublishTime = 0f;
    }

    internal static void SetRotation(float x, float y, float z)
    {
        s_euler = new Vector3(ClampTurn(x), ClampTurn(y), ClampTurn(z));
        s_nextPublishTime = 0f;
    }

    internal static void Tick()
    {
        try
        {
            Publish();
        }
        catch (System.Exception ex)
        {
            Disguise.LogError($"Pose publish: {ex}");
        }
    }

    private static void Publish()
    {
        // Unscaled time keeps publishing going while the game's time scale is zero.
        if (Time.unscaledTime < s_nextPublishTime)
            return;
        s_nextPublishTime = Time.unscaledTime + PublishInterval;

        ZDO zdo = GameAccess.GetLocalPlayerZDO();
        if (zdo == null || !zdo.IsValid())
            return;
        SetIfChanged(zdo, Disguise.OffsetXKey, Mathf.RoundToInt(s_offset.x * Precision));
        SetIfChanged(zdo, Disguise.OffsetYKey, Mathf.RoundToInt(s_offset.y * Precision));
        SetIfChanged(zdo, Disguise.OffsetZKey, Mathf.RoundToInt(s_offset.z * Precision));
        SetIfChanged(zdo, Disguise.RotationXKey, Mathf.RoundToInt(s_euler.x * Precision));
        SetIfChanged(zdo, Disguise.RotationYKey, Mathf.RoundToInt(s_euler.y * Precision));
        SetIfChanged(zdo, Disguise.RotationZKey, Mathf.RoundToInt(s_euler.z * Precision));
    }

    private static void SetIfChanged(ZDO zdo, string key, int value)
    {
        // Values that are unchanged are not written again.
        if (zdo.GetInt(key, 0) == value)
            return;
        zdo.Set(key, value);
    }

    /// <summary>
    /// Brackets the host's outgoing sync; only then is a position raised.
    /// </summary>
    internal static void BeginSend()
    {
        s_sending = ZNet.instance != null && ZNet.instance.IsServer();
    }

    internal static void EndSend()
    {
        s_sending = false;
    }

    /// <summary>
    /// Raises the position being sent for a non-player ZDO by the offset
    /// stored on it.
    /// </summary>
    internal static void RaiseSentPosition(ZDO zdo, ref Vector3 position)
    {
        if (!s_sending)
            return;
        try
        {
            // Player ZDOs, and the ZDO being refreshed, keep their real position.
            if (zdo.GetPrefab() == PrefabResolver.PlayerPrefabHash
                || ObserverRefresh.s_refreshZdo == zdo)
                return;
            int offsetX = zdo.GetInt(Disguise.OffsetXKey, 0);
            int offsetY = zdo.GetInt(Disguise.OffsetYKey, 0);
            int offsetZ = zdo.GetInt(Disguise.OffsetZKey, 0);
            if (offsetX == 0 && offsetY == 0 && offsetZ == 0)
                return;
            // Each axis adds its stored hundredths back as units. For example, 150 adds 1.5.
            position.x += offsetX / Precision;
            position.y += offsetY / Precision;
            position.z += offsetZ / Precision;
        }
        catch (System.Exception ex)
        {
            Disguise.LogError($"Pose raise (outgoing position): {ex}");
        }
    }

    private static ZDO s_activeZdo;
    private static Vector3 s_savedRotation;

    /// <summary>
    /// On the host, turns a non-player ZDO's stored rotation by the turn
    /// stored on it, keeping the original so EndOutgoingRotation can put
    /// it back. Returns whether a turn was applied.
    /// </summary>
    internal static bool BeginOutgoingRotation(ZDO zdo)
    {
        // Only one rotation is held at a time. If a Begin has no matching End yet, this refuses,
        // so its saved rotation is not overwritten.
        if (s_activeZdo != null || zdo == null || !zdo.IsValid()
            || GameAccess.s_zdoRotationField == null)
            return false;
        if (ZNet.instance == null || !ZNet.instance.IsServer())
            return false;
        if (zdo.GetPrefab() == PrefabResolver.PlayerPrefabHash)
            return false;
        int turnX = zdo.GetInt(Disguise.RotationXKey, 0);
        int turnY = zdo.GetInt(Disguise.RotationYKey, 0);
        int turnZ = zdo.GetInt(Disguise.RotationZKey, 0);
        if (turnX == 0 && turnY == 0 && turnZ == 0)
            return false;
        // This is the ZDO's raw stored rotation, reached through the reflected field.
        Vector3 stored = (Vector3)GameAccess.s_zdoRotationField.GetValue(zdo);
        Quaternion inner = Quaternion.Euler(stored);
        Quaternion turn = Quaternion.Euler(new Vector3(
            turnX / Precision, turnY / Precision, turnZ / Precision));
        s_activeZdo = zdo;
        s_savedRotation = stored;
        // The turn is multiplied on the right, so it is applied in the object's own frame after
        // its stored rotation.
        GameAccess.s_zdoRotationField.SetValue(zdo, (inner * turn).eulerAngles);
        return true;
    }

    internal static void EndOutgoingRotation()
    {
        ZDO zdo = s_activeZdo;
        Vector3 saved = s_savedRotation;
        // The slot is freed before the restore, so a throw there still lets the next Begin run.
        // With nothing active, calling this does nothing.
        s_activeZdo = null;
        if (zdo == null || GameAccess.s_zdoRotationField == null)
            return;
        try
        {
            GameAccess.s_zdoRotationField.SetValue(zdo, saved);
        }
        catch (System.Exception ex)
        {
            Disguise.LogError($"Pose rotation (restore): {ex}");
        }
    }

    private static float ClampOffset(float value)
    {
        return Mathf.Clamp(value, -MaxOffset, MaxOffset);
    }

    private static float ClampTurn(float value)
    {
        return Mathf.Clamp(value, -MaxTurn, MaxTurn);
    }
}
