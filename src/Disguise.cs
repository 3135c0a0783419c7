/*
 * Disguises the local player as another creature by rewriting the prefab hash stored on the
 * player's network ZDO. Awake binds config, applies every Harmony patch in the assembly and
 * registers console commands. Update ticks the helper systems every frame. On a throttled interval
 * it also reasserts the disguise and republishes the related per-player state. DisguiseApplier
 * does the ZDO writes and starts an observer refresh when the local player's prefab or level
 * changes. InstantiateAs creates a GameObject bound to an existing ZDO rather than a new one.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Disguise
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    public class Disguise : BaseUnityPlugin
    {
        public const string PluginGUID = "solrorio.Disguise";
        public const string PluginName = "Disguise";
        public const string PluginVersion = "0.1.0";

        public const string MarkerKey = "cd_disguise";
        public const string RefreshKey = "cd_refresh";
        public const string HideKey = "cd_hide";
        public const string RelationKey = "cd_rel";
        public const string HideListKey = "cd_offlist";
        public const string FakeKey = "cd_fake";
        public const string FakePositionKey = "cd_fpos";
        public const string FlyKey = "cd_fly";
        public const string OffsetXKey = "cd_ox";
        public const string OffsetYKey = "cd_oy";
        public const string OffsetZKey = "cd_oz";
        public const string RotationXKey = "cd_rx";
        public const string RotationYKey = "cd_ry";
        public const string RotationZKey = "cd_rz";

        /// <summary>
        /// Kept so OnDestroy can remove only the patches registered under this plugin's id.
        /// </summary>
        internal static Harmony PatchHarmony;
        /// <summary>
        /// The logging helpers go through this, so they do nothing before Awake and after
        /// OnDestroy.
        /// </summary>
        private static Disguise s_instance;
        /// <summary>
        /// Unscaled time of the next reassert pass; it starts at 0, so the first Update runs one.
        /// </summary>
        private static float s_nextReassertTime;
        /// <summary>
        /// Guards the one-time summary log; being internal, other code can reset it to log again.
        /// </summary>
        internal static bool s_loggedSummary;

        /// <summary>
        /// Debug and info output depends on the logs setting, while warnings and errors are written
        /// whenever an instance exists.
        /// </summary>
        internal static void LogDebug(string message)
        {
            if (DisguiseConfig.ConfigLogs.Value)
                s_instance?.Logger.LogDebug(message);
        }

        internal static void LogInfo(string message)
        {
            if (DisguiseConfig.ConfigLogs.Value)
                s_instance?.Logger.LogInfo(message);
        }

        internal static void LogWarning(string message)
        {
            s_instance?.Logger.LogWarning(message);
        }

        internal static void LogError(string message)
        {
            s_instance?.Logger.LogError(message);
        }

        public void Awake()
        {
            // Set first so the logging calls below already reach the logger, and Bind comes before
            // anything that reads config values.
            s_instance = this;
            DisguiseConfig.Bind(Config);

            PatchHarmony = new Harmony(PluginGUID);
            PatchHarmony.PatchAll(Assembly.GetExecutingAssembly());

            // Missing reflected members are only reported here; loading carries on either way.
            if (GameAccess.s_zdoPrefabField == null)
                Logger.LogError("ZDO.m_prefab not found: save protection is disabled.");
            if (GameAccess.s_characterNViewField == null)
                Logger.LogError("Character.m_nview not found: disguise is disabled.");
            if (GameAccess.s_increaseDataRevisionMethod == null)
                Logger.LogWarning("ZDO.IncreaseDataRevision not found: falling back to ZDO.Set().");
            if (GameAccess.s_zdoPositionField == null)
                Logger.LogWarning("ZDO.m_position not found: observer refresh disabled (ForceObserverRefresh).");

            DisguiseCommand.RegisterConsoleCommands();
            LogInfo($"{PluginName} {PluginVersion} loaded - disguise: {DisguiseConfig.ConfigEnabled.Value}, creature: \"{DisguiseConfig.ConfigCreature.Value}\"");
        }

        public void OnDestroy()
        {
            // UI and self-view are shut down before patches are removed, and the instance is
            // cleared last so their logging still works.
            DisguiseGui.Shutdown();
            SelfView.Shutdown();

            PauseMenuEntry.Cleanup();
            GroundProbe.Cleanup();
            PatchHarmony?.UnpatchSelf();
            PatchHarmony = null;
            s_instance = null;
        }

        /// <summary>
        /// Uses unscaled time, so the reassert interval is measured in real time and ignores the
        /// game's time scale.
        /// </summary>
        public void Update()
        {
            FrameMeter.Sample(Time.unscaledDeltaTime);
            ObserverRefresh.TickObserverRefresh();
            FlightControl.Tick();
            PoseControl.Tick();
            SelfView.Tick();
            DisguiseGui.Tick();

            if (Time.unscaledTime < s_nextReassertTime)
                return;
            // The interval never drops below 0.25 s: a setting of 0.1 waits 0.25 s, while 2 waits
            // 2 s.
            s_nextReassertTime = Time.unscaledTime + Mathf.Max(0.25f, DisguiseConfig.ConfigReassert.Value);

            ZDO zdo = GameAccess.GetLocalPlayerZDO();
            if (zdo == null || !zdo.IsValid())
                return;

            // The refresh flag is cleared only while no owner refresh is running, so an active
            // refresh keeps its flag. The revision bump makes the reset reach other peers.
            if (ObserverRefresh.s_ownerRefreshZdo == null && zdo.GetInt(PrefabResolver.RefreshHash, 0) == 1)
            {
                zdo.Set(PrefabResolver.RefreshHash, 0);
                GameAccess.BumpDataRevision(zdo);
                LogInfo("Cleared a stale cd_refresh flag on your player ZDO.");
            }

            if (!s_loggedSummary)
            {
                s_loggedSummary = true;
                bool hasAuthority = ZNet.instance != null && ZNet.instance.IsServer();
                LogInfo($"Local player (ZDO {zdo.m_uid}) - current prefab: {PrefabResolver.PrefabName(zdo.GetPrefab())}, " +
                        $"desired prefab: {PrefabResolver.PrefabName(PrefabResolver.DesiredPrefabHash())}" +
                        (hasAuthority ? " [local world / host]" : " [client]") +
                        $", marker: {(DisguiseApplier.HasMarker(zdo) ? "yes" : "no")}");
            }

            // The prefab is reasserted first, then each dependent piece of state is republished on
            // the same ZDO.
            DisguiseApplier.ApplyTo(zdo, "reassert");
            EquipmentMask.PublishMask(zdo);
            CostumeGear.Publish(zdo);
            AllyView.Publish(zdo);
            FakePosition.Publish(zdo);
            OffList.Publish(zdo);
        }

        public void LateUpdate()
        {
            SelfView.LateTick();
        }
    }

    internal static class DisguiseApplier
    {
        /// <summary>
        /// Null or invalid ZDOs count as unmarked; only a stored int of exactly 1 counts as marked.
        /// </summary>
        internal static bool HasMarker(ZDO zdo)
        {
            return zdo != null && zdo.IsValid() && zdo.GetInt(PrefabResolver.MarkerHash, 0) == 1;
        }

        /// <summary>
        /// Returns without writing if either prefab hash is unresolved (0). Exceptions are caught
        /// and logged so the periodic reassert in Update keeps running.
        /// </summary>
        internal static void ApplyTo(ZDO zdo, string reason)
        {
            try
            {
                if (zdo == null || !zdo.IsValid())
                    return;
                int playerHash = PrefabResolver.PlayerPrefabHash;
                if (playerHash == 0)
                    return;
                int desired = PrefabResolver.DesiredPrefabHash();
                if (desired == 0)
                    return;

                // The marker is set whenever the desired prefab is not the player prefab, and is
                // reset only when it is nonzero, which avoids a write when nothing changed.
                if (desired != playerHash)
                    zdo.Set(PrefabResolver.MarkerHash, 1);
                else if (zdo.GetInt(PrefabResolver.MarkerHash, 0) != 0)
                    zdo.Set(PrefabResolver.MarkerHash, 0);

                ZDO localZdo = GameAccess.GetLocalPlayerZDO();
                // Compared by uid, so calls with another player's ZDO skip the level writes and
                // observer refresh.
                bool isLocalPlayer = localZdo != null && localZdo.m_uid == zdo.m_uid;

                bool levelChanged = false;
                if (isLocalPlayer)
                {
                    // A disguise takes the configured creature level; undisguising sets back level 1.
                    if (desired != playerHash)
                    {
                        int level = DisguiseConfig.ConfigCreatureLevel.Value;
                        // An absent level reads as 1: with nothing stored and a configured level
                        // of 3, levelChanged is true. The level is written either way.
                        levelChanged = zdo.GetInt(PrefabResolver.LevelHash, 1) != level;
                        zdo.Set(PrefabResolver.LevelHash, level);
                    }
                    else if (zdo.GetInt(PrefabResolver.LevelHash, 1) != 1)
                    {
                        zdo.Set(PrefabResolver.LevelHash, 1);
                    }
                }

                int current = zdo.GetPrefab();
                // With the prefab already correct, the only remaining work is a refresh for a
                // level change.
                if (current == desired)
                {
                    // A level-only change still needs an observer refresh.
                    if (isLocalPlayer && levelChanged)
                        ObserverRefresh.StartObserverRefresh(zdo, false);
                    return;
                }

                zdo.SetPrefab(desired);
                Disguise.LogInfo($"[{reason}] ZDO {zdo.m_uid}: prefab {PrefabResolver.PrefabName(current)} -> {PrefabResolver.PrefabName(desired)}");

                if (isLocalPlayer)
                    ObserverRefresh.StartObserverRefresh(zdo, false);
            }
            catch (Exception e)
            {
                Disguise.LogError($"ApplyTo ({reason}): {e}");
            }
        }

        /// <summary>
        /// Returns null when ZNetScene has no prefab for the hash.
        /// </summary>
        internal static GameObject InstantiateAs(ZDO zdo, int prefabHash)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
            if (prefab == null)
            {
                Disguise.LogWarning("Prefab not found: " + PrefabResolver.PrefabName(prefabHash));
                return null;
            }

            bool previousInit = ZNetView.m_useInitZDO;
            try
            {
                // While these statics are set, the ZNetView created by Instantiate takes this ZDO
                // instead of making its own.
                ZNetView.m_useInitZDO = true;
                ZNetView.m_initZDO = zdo;
                GameObject result = UnityEngine.Object.Instantiate<GameObject>(prefab, zdo.GetPosition(), zdo.GetRotation());
                // If m_initZDO is still set, nothing took the ZDO. It is cleared so a later
                // instantiation cannot pick it up.
                if (ZNetView.m_initZDO != null)
                {
                    Disguise.LogWarning($"ZDO {zdo.m_uid} not consumed while creating {prefab.name}");
                    ZNetView.m_initZDO = null;
                }
                return result;
            }
            finally
            {
                // The previous flag is restored even if Instantiate throws.
                ZNetView.m_useInitZDO = previousInit;
            }
        }
    }
}
