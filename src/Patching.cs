/*
 * Harmony hooks that let a player whose ZDO carries the disguise marker be created, stepped,
 * animated, saved and sent to peers with the disguise's overrides. Patches that act on a player
 * check the marker with DisguiseApplier.HasMarker, and fall through to the game's code when it is
 * absent or when the player prefab hash is still 0. Paired work is split between a prefix that
 * begins an override and a finalizer that ends it, with __state carrying whether or what to undo.
 * Harmony runs finalizers after the original whether it returns or throws, so every override is
 * undone on both paths.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Disguise
{
    /// <summary>
    /// Replaces creation of a marked ZDO's object with one built by DisguiseApplier.InstantiateAs
    /// from the player prefab hash.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class Patch_CreateObject
    {
        private static bool Prefix(ZDO zdo, ref GameObject __result)
        {
            try
            {
                if (!DisguiseApplier.HasMarker(zdo)) return true;
                int playerHash = PrefabResolver.PlayerPrefabHash;
                // A hash of 0 means the player prefab is not resolved yet, and a ZDO already on
                // the player prefab needs no swap; both fall through to the game's own
                // CreateObject.
                if (playerHash == 0 || zdo.GetPrefab() == playerHash) return true;
                __result = DisguiseApplier.InstantiateAs(zdo, playerHash);
                return false;
            }
            catch (Exception ex)
            {
                Disguise.LogError(string.Format("Patch CreateObject: {0}", ex));
                // On any exception the game's normal creation runs, so the object still appears
                // without the swap.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(FootStep), "FindBestStepEffect")]
    internal static class Patch_FootStepFindBestStepEffect
    {
        /// <summary>
        /// For marked bodies the result comes from the creature's footstep table, and the call's
        /// own arguments are forwarded unchanged; returning false skips the game's lookup.
        /// </summary>
        private static bool Prefix(FootStep __instance, object[] __args, ref int __result)
        {
            try
            {
                if (IsDisguised(__instance))
                {
                    __result = GameAccess.FindBestStepEffect(PrefabResolver.CreatureFootStep(), __args);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Disguise.LogError(string.Format("Patch FootStep.FindBestStepEffect (prefix): {0}", ex));
            }
            return true;
        }

        private static bool IsDisguised(FootStep step)
        {
            ZNetView nview = step.GetComponent<ZNetView>();
            return nview != null && nview.IsValid() && DisguiseApplier.HasMarker(nview.GetZDO());
        }
    }

    [HarmonyPatch(typeof(FootStep), "RPC_Step")]
    internal static class Patch_FootStepRPCStep
    {
        private static bool Prefix(FootStep __instance, int effectIndex)
        {
            // Drops a step whose effect index does not fit this FootStep's list. For example,
            // index 5 with 3 effects returns false and nothing plays, because an index picked from
            // another table may not fit here.
            return effectIndex >= 0 && effectIndex < __instance.m_effects.Count;
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    internal static class Patch_GetMouseScrollWheel
    {
        private static void Postfix(ref float __result)
        {
            // While FlightControl.ZoomSuspended is true, every caller reads the wheel as 0,
            // including the camera update bracketed by Patch_UpdateCamera.
            if (FlightControl.ZoomSuspended) __result = 0f;
        }
    }

    [HarmonyPatch(typeof(Menu), "UpdateNavigation")]
    internal static class Patch_MenuNavigation
    {
        private static void Postfix()
        {
            // Runs after every navigation update, so the added pause-menu entry is rewired each
            // time.
            PauseMenuEntry.WireNavigation();
        }
    }

    [HarmonyPatch(typeof(Menu), "Show")]
    internal static class Patch_MenuShow
    {
        private static bool Prefix()
        {
            // Returning false skips Menu.Show while the disguise GUI is open or saw Escape this
            // frame. Harmony still runs the postfix below when a prefix skips the original.
            return !DisguiseGui.IsOpen && !DisguiseGui.EscapedThisFrame;
        }

        private static void Postfix(Menu __instance)
        {
            PauseMenuEntry.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Patch_PlayerOnSpawned
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                // Only the local player's own spawn applies the disguise, tagged "spawn"; remote
                // players are handled through Patch_ZDOLoad.
                if (__instance == null || __instance != Player.m_localPlayer) return;
                ZNetView nview = GameAccess.GetNView(__instance);
                if (nview == null) return;
                DisguiseApplier.ApplyTo(nview.GetZDO(), "spawn");
            }
            catch (Exception ex) { Disguise.LogError(string.Format("Patch Player.OnSpawned: {0}", ex)); }
        }
    }

    [HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
    internal static class Patch_RPC_SetTrigger
    {
        private static bool Prefix()
        {
            // Skips the local handler only while Send below is inside its InvokeRPC to Everybody.
            // The local ghost already got that trigger from GhostAnimation.SetTrigger, and other
            // peers handle the RPC normally.
            return !Patch_SetTrigger.s_applyingCompanion;
        }
    }

    [HarmonyPatch(typeof(ZSyncAnimation), "SetBool", new Type[] { typeof(int), typeof(bool) })]
    internal static class Patch_SetBool
    {
        // Hashed once, because SetBool receives hashes rather than names.
        private static readonly int s_blockingHash = Animator.StringToHash("blocking");

        private static void Postfix(ZSyncAnimation __instance, int hash, bool value)
        {
            try
            {
                // Reacts only when blocking turns on; turning it off or setting other bools is
                // ignored.
                if (!value || hash != s_blockingHash) return;
                if (Player.m_localPlayer == null) return;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                ZDO zdo = nview != null ? nview.GetZDO() : null;
                if (!DisguiseApplier.HasMarker(zdo)) return;
                if (__instance.GetComponent<Player>() != Player.m_localPlayer) return;
                string block = CreatureTriggers.ResolveBlock(zdo);
                // The trace runs even when no creature block is found, before the null check.
                CreatureTriggers.TraceBlock(block);
                if (block == null) return;
                Patch_SetTrigger.Send(nview, block, true);
            }
            catch (Exception ex)
            {
                Disguise.LogError(string.Format("Patch ZSyncAnimation.SetBool (postfix): {0}", ex));
            }
        }
    }

    [HarmonyPatch(typeof(Player), "SetMouseLook")]
    internal static class Patch_SetMouseLook
    {
        private static void Prefix(ref Vector2 mouseLook)
        {
            if (DisguiseGui.BlocksInput) mouseLook = Vector2.zero;
        }
    }

    [HarmonyPatch(typeof(ZSyncAnimation), "SetTrigger")]
    internal static class Patch_SetTrigger
    {
        // Set while our own SetTrigger RPC is sent, so the local handler skips it.
        internal static bool s_applyingCompanion;

        private static void Postfix(ZSyncAnimation __instance, string name)
        {
            try
            {
                if (Player.m_localPlayer == null) return;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                ZDO zdo = nview != null ? nview.GetZDO() : null;
                if (!DisguiseApplier.HasMarker(zdo)) return;
                bool isLocal = __instance.GetComponent<Player>() == Player.m_localPlayer;
                string creatureName = null;
                string detail = null;
                if (isLocal)
                {
                    // Item1 is the creature trigger name, or null if none maps. Item2 is only a
                    // detail string for the trace.
                    var resolved = CreatureTriggers.Resolve(zdo, name);
                    creatureName = resolved.Item1;
                    detail = resolved.Item2;
                }
                CreatureTriggers.Trace(name, isLocal, creatureName, detail);
                if (!isLocal || creatureName == null) return;
                // Broadcast only when the name changed. For example, a trigger that resolves to
                // itself drives only the local ghost, while a different creature name is also sent
                // to every peer.
                Send(nview, creatureName, creatureName != name);
            }
            catch (Exception ex)
            {
                Disguise.LogError(string.Format("Patch ZSyncAnimation.SetTrigger (postfix): {0}", ex));
            }
        }

        /// <summary>
        /// The ghost always gets the trigger locally first. The flag is reset in finally, so a null
        /// view or a throwing RPC cannot leave remote-trigger handling blocked.
        /// </summary>
        internal static void Send(ZNetView nview, string creatureName, bool broadcast)
        {
            GhostAnimation.SetTrigger(creatureName);
            if (!broadcast) return;
            s_applyingCompanion = true;
            try
            {
                if (nview == null) return;
                nview.InvokeRPC(ZNetView.Everybody, "SetTrigger", new object[] { creatureName });
            }
            finally
            {
                s_applyingCompanion = false;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class Patch_TakeInput
    {
        private static void Postfix(ref bool __result)
        {
            if (DisguiseGui.BlocksInput) __result = false;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class Patch_UpdateCamera
    {
        private static void Prefix()
        {
            try
            {
                FlightControl.SuspendZoom();
            }
            catch (Exception ex) { Disguise.LogError(string.Format("Patch UpdateCamera (prefix): {0}", ex)); }
        }

        /// <summary>
        /// The finalizer runs even if UpdateCamera throws, so ResumeZoom always follows
        /// SuspendZoom.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            try
            {
                FlightControl.ResumeZoom();
            }
            catch (Exception ex) { Disguise.LogError(string.Format("Patch UpdateCamera (finalizer): {0}", ex)); }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ZNet), "WritePlayerInfo")]
    internal static class Patch_WritePlayerInfo
    {
        /// <summary>
        /// __0 is the outgoing player list. OffList removes hidden entries first, so FakePosition
        /// only sees the entries that will actually be written.
        /// </summary>
        private static void Prefix(List<ZNet.PlayerInfo> __0)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                OffList.ApplyTo(__0);
                FakePosition.ApplyTo(__0);
            }
            catch (Exception ex)
            {
                // Restores run in reverse order of the applies, so OffList reinserts its removed
                // entries at their old indexes only after FakePosition has undone its changes.
                FakePosition.Restore();
                OffList.Restore();
                Disguise.LogError(string.Format("Patch WritePlayerInfo (prefix): {0}", ex));
            }
        }

        private static void Postfix()
        {
            FakePosition.Restore();
            OffList.Restore();
        }

        /// <summary>
        /// After a normal return this runs after the postfix, so each Restore is called twice.
        /// OffList.Restore does nothing the second time because it has already nulled its list and
        /// cleared its saved entries.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            FakePosition.Restore();
            OffList.Restore();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ZDO), "GetPosition")]
    internal static class Patch_ZDOGetPosition
    {
        private static void Postfix(ZDO __instance, ref Vector3 __result)
        {
            // Each adjuster receives the result left by the one before it, so this order decides
            // how held, rest, pose and flight offsets combine. Their BeginSend and EndSend calls
            // in Patch_SendZDOs bracket each send.
            PositionHold.Hold(__instance, ref __result);
            RestOffset.Raise(__instance, ref __result);
            PoseControl.RaiseSentPosition(__instance, ref __result);
            FlightControl.RaiseSentPosition(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(ZDO), "Load")]
    internal static class Patch_ZDOLoad
    {
        private static void Postfix(ZDO __instance)
        {
            try
            {
                if (ZNetScene.instance == null || __instance == null || !__instance.IsValid()) return;
                // Any refresh flag saved during a hold is dropped on load, so it cannot reach
                // Patch_ZDODeserialize on the server and arm the relay again.
                __instance.RemoveInt(Disguise.RefreshKey);
                if (DisguiseApplier.HasMarker(__instance))
                {
                    DisguiseApplier.ApplyTo(__instance, "load");
                    return;
                }
                int playerHash = PrefabResolver.PlayerPrefabHash;
                if (playerHash == 0 || __instance.GetPrefab() == playerHash) return;
                // A ZDO without the marker that uses the creature prefab but has a nonzero player
                // ID is disguised again, tagged "load-legacy".
                if (__instance.GetPrefab() == PrefabResolver.CreaturePrefabHash
                    && __instance.GetLong(ZDOVars.s_playerID, 0L) != 0L)
                    DisguiseApplier.ApplyTo(__instance, "load-legacy");
            }
            catch (Exception ex) { Disguise.LogError(string.Format("Patch ZDO.Load: {0}", ex)); }
        }
    }

    /// <summary>
    /// Saves a disguised player's ZDO with the player prefab, and puts the
    /// disguise prefab back afterwards.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), "Save")]
    internal static class Patch_ZDOSave
    {
        /// <summary>
        /// __state keeps the original prefab hash while the player hash is written for the save; 0
        /// means nothing was swapped and the finalizer leaves the prefab alone.
        /// </summary>
        private static bool Prefix(ZDO __instance, out int __state)
        {
            __state = 0;
            try
            {
                // With save protection off, marked players are saved under their disguise prefab.
                if (!DisguiseConfig.ConfigProtectSave.Value) return true;
                if (__instance == null || !__instance.IsValid() || !DisguiseApplier.HasMarker(__instance)) return true;
                int playerHash = PrefabResolver.PlayerPrefabHash;
                int prefab = __instance.GetPrefab();
                if (playerHash == 0 || prefab == playerHash) return true;
                if (GameAccess.s_zdoPrefabField == null) return true;
                __state = prefab;
                GameAccess.s_zdoPrefabField.SetValue(__instance, playerHash);
            }
            catch (Exception ex)
            {
                Disguise.LogError(string.Format("Patch ZDO.Save (prefix): {0}", ex));
                __state = 0;
            }
            return true;
        }

        private static Exception Finalizer(Exception __exception, ZDO __instance, int __state)
        {
            // Runs even if the save throws, so the live ZDO goes back to its disguise prefab right
            // after writing.
            if (__state != 0 && __instance != null && GameAccess.s_zdoPrefabField != null)
                GameAccess.s_zdoPrefabField.SetValue(__instance, __state);
            return __exception;
        }
    }

    /// <summary>
    /// A second patch on ZDO.Save with its own try, so a failure here is logged separately from the
    /// prefab swap above.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), "Save")]
    internal static class Patch_ZDOSaveEquipment
    {
        private static void Prefix(ZDO __instance)
        {
            try
            {
                EquipmentMask.UnhideForSave(__instance);
            }
            catch (Exception ex) { Disguise.LogError(string.Format("Patch ZDO.Save (prefix): {0}", ex)); }
        }
    }

    [HarmonyPatch(typeof(ZDO), "Serialize")]
    internal static class Patch_ZDOSerialize
    {
        private static bool Prefix(ZDO __instance, out bool __state)
        {
            __state = false;
            try
            {
                // Only EquipmentMask's begin result is kept in __state. The other four begin calls
                // are not tracked.
                __state = EquipmentMask.BeginOutgoingMask(__instance);
                CostumeGear.BeginOutgoing(__instance);
                HealthMask.BeginOutgoingHealth(__instance);
                RestOffset.BeginOutgoingRotation(__instance);
                PoseControl.BeginOutgoingRotation(__instance);
            }
            catch (Exception ex) { Disguise.LogError(string.Format("Patch ZDO.Serialize (prefix): {0}", ex)); }
            return true;
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            // These four end calls run on every Serialize, even if the prefix threw before
            // reaching their begin call, so they must cope with having nothing to undo.
            CostumeGear.End();
            if (__state) EquipmentMask.End();
            HealthMask.End();
            PoseControl.EndOutgoingRotation();
            RestOffset.EndRotation();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ZDO), "Serialize")]
    internal static class Patch_ZDOSerializeRelation
    {
        private static bool Prefix(ZDO __instance, out bool __state)
        {
            __state = false;
            try
            {
                // AllyView.End runs only when BeginSerialize reported that it started something.
                __state = AllyView.BeginSerialize(__instance);
            }
            catch (Exception ex) { Disguise.LogError(string.Format("Patch ZDO.Serialize relation (prefix): {0}", ex)); }
            return true;
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) AllyView.End();
            return __exception;
        }
    }
}
