using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Disguise.Tests
{
    /// <summary>
    /// The one stand-in world the tests share, booted as the example boots it: the plugin loaded
    /// once (its own config binding and Harmony patches), the local player spawned.
    /// </summary>
    internal static class World
    {
        internal static readonly List<string> Log = new List<string>();
        /// <summary>The log lines written while the plugin loaded.</summary>
        internal static List<string> AwakeLog;
        internal static string Folder;
        private static bool s_started;

        internal static string ConfigPath => Path.Combine(Folder, "BepInEx", "config", Disguise.PluginGUID + ".cfg");

        internal static void Start()
        {
            if (s_started)
            {
                Defaults();
                return;
            }
            s_started = true;
            Folder = Path.Combine(Path.GetTempPath(), "disguise-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            BepInEx.Logging.Logger.LineWritten += Log.Add;
            ValheimHost.Boot();
            ValheimHost.LoadPlugin<Disguise>();
            AwakeLog = Log.ToList();
            ValheimHost.EnterWorld("Tester");
            PlayerLoop.Run(0.5f);
        }

        /// <summary>The settings the tests start from: the defaults the plugin binds.</summary>
        private static void Defaults()
        {
            DisguiseConfig.ConfigEnabled.Value = true;
            DisguiseConfig.ConfigCreature.Value = "Greydwarf";
            DisguiseConfig.ConfigCreatureLevel.Value = 1;
            DisguiseConfig.ConfigLogs.Value = false;
            DisguiseConfig.ConfigFavorites.Value = string.Empty;
            DisguiseConfig.ConfigWhoseWeapons.Value = DisguiseConfig.WeaponsCreature;
            DisguiseConfig.ConfigShowWeapons.Value = true;
            DisguiseConfig.ConfigShowArmor.Value = true;
            DisguiseConfig.ConfigShowAsAlly.Value = false;
            DisguiseConfig.ConfigForceRefresh.Value = true;
            DisguiseConfig.ConfigHideFromPlayerList.Value = false;
            DisguiseConfig.ConfigProtectSave.Value = true;
            FakePosition.Clear();
            FlightControl.Disable();
            PoseControl.SetOffset(0f, 0f, 0f);
            PoseControl.SetRotation(0f, 0f, 0f);
            Player.m_localPlayer.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            PlayerLoop.Run(2.5f);
            Seen?.m_received.Clear();
        }

        /// <summary>Types the line into the console; returns the reply lines.</summary>
        internal static List<string> Run(string line)
        {
            List<string> buffer = ValheimHost.Terminal.m_chatBuffer;
            int from = buffer.Count + 1;
            ValheimHost.Terminal.TryRunCommand(line);
            List<string> reply = buffer.Skip(from).ToList();
            PlayerLoop.Run(0.5f);
            return reply;
        }

        internal static ZDO Body => GameAccess.GetLocalPlayerZDO();

        /// <summary>Our body as the other game holds it.</summary>
        internal static PeerGame.Seen Seen => ValheimHost.PeerGame.Get(Body.m_uid);

        internal static string Name(int hash) => hash == 0 ? "-" : PrefabResolver.PrefabName(hash);

        internal static string PrefabOf(ZDO zdo) => PrefabResolver.PrefabName(zdo.GetPrefab());

        /// <summary>A second start: the config file read back by a new ConfigFile and bound again.</summary>
        internal static void Restart(Action<ConfigFile> check)
        {
            try
            {
                var file = new ConfigFile(ConfigPath, false);
                DisguiseConfig.Bind(file);
                check(file);
            }
            finally
            {
                DisguiseConfig.Bind(new ConfigFile(ConfigPath, false));
            }
        }
    }
}
