using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Disguise
{
    /// <summary>
    /// Makes other loaded clients re-create a disguised player's object.
    /// The owner sets a refresh flag on its ZDO and bumps the data revision.
    /// When the server sees the flag, it sends that ZDO at a far fake position
    /// during ZDOMan.SendZDOs. The owner clears the flag after the hold time,
    /// and the real position is sent again.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
    internal static class Patch_CreateDestroyObjects
    {
        // True only while ZNetScene.CreateDestroyObjects runs.
        internal static bool s_inCreateDestroy;

        private static void Prefix() { s_inCreateDestroy = true; }
        private static void Postfix() { s_inCreateDestroy = false; }

        /// <summary>
        /// Runs even when the original throws, so the flag can't stay true. Returning the exception
        /// rethrows it unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            s_inCreateDestroy = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ZDOMan), "FindSectorObjects")]
    internal static class Patch_FindSectorObjects
    {
        private static void Postfix(List<ZDO> sectorObjects)
        {
            try
            {
                // Keeps the local player's own ZDO in the set that
                // CreateDestroyObjects works on.
                if (!Patch_CreateDestroyObjects.s_inCreateDestroy || sectorObjects == null) return;
                ZDO self = GameAccess.GetLocalPlayerZDO();
                // The Contains check keeps the ZDO from being added twice when its own sector was
                // already searched.
                if (self == null || !self.IsValid() || sectorObjects.Contains(self)) return;
                sectorObjects.Add(self);
            }
            catch (Exception ex) { Disguise.LogError(string.Format("Patch FindSectorObjects: {0}", ex)); }
        }
    }

    internal static class ObserverRefresh
    {
        internal static ZDO s_refreshZdo;          // ZDO the server relays at the far position
        private static float s_refreshStart;       // when the current arming started
        internal static Vector3 s_refreshFarPos;
        /// <summary>
        /// Holds a value only between the SendZDOs prefix and RestoreRealPosition.
        /// </summary>
        internal static Vector3? s_savedPosition;
        internal static ZDO s_savedZdo;
        /// <summary>
        /// Owner side. s_ownerRefreshZdo and s_refreshEnd are set together, and an s_refreshEnd of
        /// 0 means no hold is pending.
        /// </summary>
        internal static ZDO s_ownerRefreshZdo;
        private static float s_refreshEnd;

        /// <summary>
        /// The far position is this many metres along X from the ZDO's position at the time of
        /// arming.
        /// </summary>
        private const float RefreshFarOffset = 4096f;
        // Safety cap for a flag that stayed set; the owner normally clears it
        // when its hold (at most 3 s) ends.
        private const float RefreshMaxHoldSeconds = 5f;

        /// <summary>
        /// Owner entry point. It sets the refresh flag on the local body's ZDO,
        /// bumps the data revision, and holds the flag for the configured time.
        /// Runs only when forced or when enabled in the config.
        /// </summary>
        internal static void StartObserverRefresh(ZDO zdo, bool force)
        {
            try
            {
                if (!force)
                {
                    if (DisguiseConfig.ConfigForceRefresh == null || !DisguiseConfig.ConfigForceRefresh.Value) return;
                }
                if (zdo == null || !zdo.IsValid() || ZNet.instance == null) return;
                // Without the position field the send patch can't swap positions, so the flag is
                // not set at all.
                if (GameAccess.s_zdoPositionField == null) return;
                // A setting of 10 becomes 3 s, and 0 becomes 0.2 s. The hold therefore always ends
                // before RefreshMaxHoldSeconds.
                float hold = Mathf.Clamp(DisguiseConfig.ConfigRefreshHold.Value, 0.2f, 3f);
                zdo.Set(PrefabResolver.RefreshHash, 1);
                GameAccess.BumpDataRevision(zdo);
                s_ownerRefreshZdo = zdo;                       // owner clears at the end
                s_refreshEnd = Time.unscaledTime + hold;
                // On a client this returns at once and the server arms from Deserialize. On a host
                // it arms the relay directly.
                ArmObserverRefresh(zdo);
                Disguise.LogInfo(string.Format(
                    "Observer refresh for ZDO {0}: other players re-create your object in ~{1:0.0} s",
                    zdo.m_uid, hold));
            }
            catch (Exception ex) { Disguise.LogError(string.Format("StartObserverRefresh: {0}", ex)); }
        }

        /// <summary>
        /// Server arming. Only a server with connected peers arms, and it
        /// relays the ZDO at a position RefreshFarOffset metres away on X.
        /// </summary>
        internal static void ArmObserverRefresh(ZDO zdo)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                List<ZNetPeer> peers = ZNet.instance.GetPeers();
                // With no peers there is nobody to relay to.
                if (peers == null || peers.Count == 0) return;
                Vector3 p = zdo.GetPosition();
                // Example: a position of (100, 30, -50) gives a far position of (4196, 30, -50).
                // It is recomputed on every arming.
                s_refreshFarPos = new Vector3(p.x + RefreshFarOffset, p.y, p.z);
                // Re-arming the same ZDO keeps the first start time, so the 5 s cap counts from
                // the first arming, not the latest.
                if (!ReferenceEquals(s_refreshZdo, zdo))
                {
                    s_refreshZdo = zdo;
                    s_refreshStart = Time.unscaledTime;
                    Disguise.LogInfo(
                        string.Format("Observer refresh armed for ZDO {0}: relaying a fake position (+", zdo.m_uid)
                      + string.Format("{0:0} m on X) to other clients.", RefreshFarOffset));
                }
            }
            catch (Exception ex) { Disguise.LogError(string.Format("ArmObserverRefresh: {0}", ex)); }
        }

        /// <summary>
        /// Stops only the server relay. The owner's hold fields are left alone.
        /// </summary>
        internal static void DisarmObserverRefresh()
        {
            s_refreshZdo = null;
        }

        /// <summary>
        /// Tick. When the owner's hold ends, it clears the flag and bumps the
        /// revision again. It also stops a relay whose flag stayed set longer
        /// than RefreshMaxHoldSeconds.
        /// </summary>
        internal static void TickObserverRefresh()
        {
            try
            {
                // With no network session, all relay and hold state is dropped.
                if (ZNet.instance == null) { DisarmObserverRefresh(); s_ownerRefreshZdo = null; s_refreshEnd = 0f; return; }
                float now = Time.unscaledTime;
                if (s_ownerRefreshZdo != null && s_refreshEnd > 0f && now >= s_refreshEnd)
                {
                    s_refreshEnd = 0f;
                    ZDO refreshZdo = s_ownerRefreshZdo;
                    s_ownerRefreshZdo = null;
                    // If the ZDO is gone, only the local state is cleared.
                    if (refreshZdo.IsValid())
                    {
                        refreshZdo.Set(PrefabResolver.RefreshHash, 0);
                        GameAccess.BumpDataRevision(refreshZdo);
                    }
                    // Covers the host, whose relay was armed directly and gets no Deserialize to
                    // disarm it.
                    if (ReferenceEquals(s_refreshZdo, refreshZdo)) DisarmObserverRefresh();
                    Disguise.LogInfo("Observer refresh done: your new look is now visible to every loaded player.");
                }
                // Example: a relay armed at t = 10 s is stopped at the first tick after t = 15 s.
                if (s_refreshZdo != null && now - s_refreshStart > RefreshMaxHoldSeconds)
                {
                    ZDO refreshZdo = s_refreshZdo;
                    DisarmObserverRefresh();   // relay off either way
                    // The warning is logged only when RemoveInt reports that a value was removed.
                    if (refreshZdo != null && refreshZdo.IsValid() && refreshZdo.RemoveInt(Disguise.RefreshKey))
                        Disguise.LogWarning(string.Format(
                            "Observer refresh flag still set after {0:0} s on ZDO {1} "
                          + "(owner never cleared it): fake position relay stopped.",
                            RefreshMaxHoldSeconds, refreshZdo.m_uid));
                }
            }
            catch (Exception ex) { Disguise.LogError(string.Format("TickObserverRefresh: {0}", ex)); }
        }
    }

    /// <summary>
    /// Runs the send-time position overrides, and while a refresh is armed,
    /// swaps in the far position for the duration of the send.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
    internal static class Patch_SendZDOs
    {
        /// <summary>
        /// On a normal return both Postfix and Finalizer run. Every EndSend and RestoreRealPosition
        /// therefore runs twice and must do nothing the second time.
        /// </summary>
        private static void Prefix()
        {
            try
            {
                FlightControl.BeginSend();
                PoseControl.BeginSend();
                PositionHold.BeginSend();
                RestOffset.BeginSend();
                // A saved position that is still pending is not overwritten, because that would
                // lose the real position.
                if (ObserverRefresh.s_savedPosition.HasValue) return;
                ZDO zdo = ObserverRefresh.s_refreshZdo;
                if (zdo == null || GameAccess.s_zdoPositionField == null) return;
                ObserverRefresh.s_savedPosition = (Vector3?)GameAccess.s_zdoPositionField.GetValue(zdo);
                ObserverRefresh.s_savedZdo = zdo;
                GameAccess.s_zdoPositionField.SetValue(zdo, ObserverRefresh.s_refreshFarPos);
            }
            catch (Exception ex)
            {
                // After a failed swap the saved value is forgotten, so the restore writes nothing.
                ObserverRefresh.s_savedPosition = null;
                ObserverRefresh.s_savedZdo = null;
                Disguise.LogError(string.Format("Patch SendZDOs (prefix): {0}", ex));
            }
        }

        private static void Postfix()
        {
            FlightControl.EndSend();
            PoseControl.EndSend();
            PositionHold.EndSend();
            RestOffset.EndSend();
            RestoreRealPosition();
        }

        private static Exception Finalizer(Exception __exception)
        {
            FlightControl.EndSend();
            PoseControl.EndSend();
            PositionHold.EndSend();
            RestOffset.EndSend();
            RestoreRealPosition();
            return __exception;
        }

        private static void RestoreRealPosition()
        {
            // The saved state is cleared before the write, so the repeated call and any failed
            // write leave nothing to retry.
            Vector3? saved = ObserverRefresh.s_savedPosition;
            if (!saved.HasValue) return;
            Vector3 realPos = saved.GetValueOrDefault();
            ObserverRefresh.s_savedPosition = null;
            ZDO zdo = ObserverRefresh.s_savedZdo;
            ObserverRefresh.s_savedZdo = null;
            if (zdo == null || GameAccess.s_zdoPositionField == null) return;
            try
            {
                GameAccess.s_zdoPositionField.SetValue(zdo, realPos);
            }
            catch (Exception ex) { Disguise.LogError(string.Format("Patch SendZDOs (restore): {0}", ex)); }
        }
    }

    /// <summary>
    /// Server side: arms the relay when a received ZDO carries the refresh
    /// flag, and disarms it once the flag is cleared.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), "Deserialize")]
    internal static class Patch_ZDODeserialize
    {
        private static void Postfix(ZDO __instance)
        {
            try
            {
                if (__instance == null || !__instance.IsValid()) return;
                // Runs on every peer, before the server check.
                if (DisguiseApplier.HasMarker(__instance)) AllyView.ClearStored(__instance);
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                // Each incoming copy with the flag re-arms the relay, which moves the far position
                // along with the body.
                if (__instance.GetInt(PrefabResolver.RefreshHash, 0) == 1)
                {
                    ObserverRefresh.ArmObserverRefresh(__instance);
                }
                else if (ReferenceEquals(ObserverRefresh.s_refreshZdo, __instance))
                {
                    ObserverRefresh.DisarmObserverRefresh();
                    Disguise.LogInfo(string.Format(
                        "Observer refresh flag cleared on ZDO {0}: relaying the real position again.",
                        __instance.m_uid));
                }
            }
            catch (Exception ex) { Disguise.LogError(string.Format("Patch ZDO.Deserialize: {0}", ex)); }
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    internal static class Patch_VisEquipment
    {
        /// <summary>
        /// Always returns true, so the original always runs. __state is true only when a mask was
        /// begun.
        /// </summary>
        private static bool Prefix(VisEquipment __instance, out bool __state)
        {
            __state = false;
            try
            {
                if (__instance == null || !__instance.m_isPlayer) return true;
                ZDO zdo = GameAccess.GetZDO(__instance);
                if (zdo == null) return true;
                __state = EquipmentMask.BeginVisibleValues(zdo);
            }
            catch (Exception ex) { Disguise.LogError(string.Format("Patch VisEquipment (prefix): {0}", ex)); }
            return true;
        }

        /// <summary>
        /// Ends the mask in a finalizer, so it is also undone when the original throws.
        /// </summary>
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) { EquipmentMask.End(); }
            return __exception;
        }
    }
}
