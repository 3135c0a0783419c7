/*
 * Drives the plugin through its console command and checks the reply lines, the body's prefab,
 * marker and level, the config entries and the written config file. Each test types lines with
 * World.Run. Several tests rely on the defaults present right after start, Greydwarf at level 1.
 * Restart, PlayerLoop.Run and destroying and reloading the plugin let a test check a second start,
 * timed reassertion and the removal and return of the patches.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Disguise.Tests
{
    /// <summary>The console jobs, typed into the F5 console of the stand-in game.</summary>
    public class ConsoleTests
    {
        /// <summary>
        /// xUnit builds a new instance for every Fact, so World.Start runs before each test. The
        /// tests below expect its defaults, such as Greydwarf as the prefab.
        /// </summary>
        public ConsoleTests()
        {
            World.Start();
        }

        [Fact]
        public void StartWritesTheConfigAndRegistersTheCommandWithoutComplaint()
        {
            string file = File.ReadAllText(World.ConfigPath);
            // Only the bracketed section headers are matched here; the keys inside each section
            // are not checked.
            foreach (string section in new[] { "1 - General", "2 - Multiplayer", "3 - Display", "4 - Own view", "5 - Flight", "6 - GUI" })
                Assert.Contains("[" + section + "]", file);
            Assert.Contains("CreaturePrefab = Greydwarf", file);
            Assert.Contains("disguise", Terminal.commands.Keys);
            // Any start-up line beginning with [Error or [Warning fails the test, tagged or not.
            Assert.DoesNotContain(World.AwakeLog, l => l.StartsWith("[Error") || l.StartsWith("[Warning"));
        }

        [Fact]
        public void SecondStartReadsTheFileBackClampedAndLegacy()
        {
            // Saving Boar first means the restart can show the prefab was read back from the file
            // rather than taken from the default.
            World.Run("disguise set Boar");
            // Three edits: a level above the range, WhoseWeapons removed entirely, and ShowWeapons
            // given the non-boolean value Player.
            string text = File.ReadAllText(World.ConfigPath)
                .Replace("CreatureLevel = 1", "CreatureLevel = 12")
                .Replace("WhoseWeapons = Creature", string.Empty)
                .Replace("ShowWeapons = true", "ShowWeapons = Player");
            File.WriteAllText(World.ConfigPath, text);
            // The asserts are handed to Restart as a callback, so they check the values read from
            // the edited file.
            World.Restart(_ =>
            {
                Assert.Equal("Boar", DisguiseConfig.ConfigCreature.Value);
                // 12 is clamped to 9, the top of the 1 to 9 range named in the level error
                // message.
                Assert.Equal(9, DisguiseConfig.ConfigCreatureLevel.Value);
                // With the WhoseWeapons line gone, the Player value from the ShowWeapons line is
                // expected to carry over into WhoseWeapons.
                Assert.Equal("Player", DisguiseConfig.ConfigWhoseWeapons.Value);
            });
        }

        [Fact]
        public void StatusShowsTheAppliedDisguise()
        {
            var reply = World.Run("disguise");
            // The status line compares the prefab on the body, the configured one and the marker;
            // all three agree right after start.
            Assert.Contains(reply, l => l.Contains("current prefab = Greydwarf, desired = Greydwarf, marker = yes"));
            Assert.Contains("  State: OK, your disguise is applied.", reply);
            // A bare disguise and disguise status must give the identical list of reply lines.
            Assert.Equal(reply, World.Run("disguise status"));
        }

        [Fact]
        public void HelpAndUnknownSubcommand()
        {
            Assert.Equal("[Disguise] Available commands:", World.Run("disguise help")[0]);
            var reply = World.Run("disguise bogus");
            // An unknown word gets its own error line first, and the help listing follows from the
            // second line.
            Assert.Equal("[Disguise] Unknown subcommand \"bogus\".", reply[0]);
            Assert.Equal("[Disguise] Available commands:", reply[1]);
        }

        [Fact]
        public void ListCountsKindsAndLeavesOutEffectsAndNonVanilla()
        {
            var reply = World.Run("disguise list");
            // 16 is the count after the vfx_ effects and ModdedTroll are left out; the kinds on
            // the next line add to the same total (1+4+8+1+1+1).
            Assert.Equal("[Disguise] 16 prefab(s):", reply[0]);
            Assert.Equal("  kinds: static 1, creatures 4, items 8, buildings 1, nature 1, other 1", reply[1]);
            // Four comma-separated pieces on the third line means names are listed four to a line.
            Assert.Equal(4, reply[2].Split(',').Length);
            Assert.DoesNotContain(reply, l => l.Contains("vfx_") || l.Contains("ModdedTroll"));
            // Lowercase gob is expected to match Goblin and its gear, so the filter ignores case;
            // with five matches, the fifth falls past this line.
            var filtered = World.Run("disguise list gob");
            Assert.Equal("[Disguise] 5 prefab(s) containing \"gob\":", filtered[0]);
            Assert.Equal("  Goblin, GoblinClub, GoblinHelmet, GoblinLegband", filtered[2]);
        }

        [Fact]
        public void SetChangesPrefabMarkerAndLevel()
        {
            // The optional number after the name sets the level in the same command.
            World.Run("disguise set Boar 3");
            Assert.Equal("Boar", World.PrefabOf(World.Body));
            Assert.True(DisguiseApplier.HasMarker(World.Body));
            Assert.Equal(3, World.Body.GetInt(ZDOVars.s_level));

            // A bad level rejects the whole command, so the prefab stays Boar.
            Assert.Equal("[Disguise] \"x\" is not a level: a whole number from 1 to 9.", World.Run("disguise set Greydwarf x")[0]);
            Assert.Equal("Boar", World.PrefabOf(World.Body));
            // An unknown name is answered with a warning line in the reply.
            Assert.Contains("Warning: this prefab does not exist here (see disguise list).", World.Run("disguise set NoSuchThing"));
            Assert.StartsWith("Usage: disguise set", World.Run("disguise set")[0]);
        }

        [Fact]
        public void LevelIsParsedAndClamped()
        {
            // An in-range level reaches the body's ZDO directly.
            World.Run("disguise level 2");
            Assert.Equal(2, World.Body.GetInt(ZDOVars.s_level));
            // 12 and 0 land on 9 and 1, the two ends of the range, in the config entry.
            World.Run("disguise level 12");
            Assert.Equal(9, DisguiseConfig.ConfigCreatureLevel.Value);
            World.Run("disguise level 0");
            Assert.Equal(1, DisguiseConfig.ConfigCreatureLevel.Value);
            Assert.Equal("[Disguise] Current level: 1.", World.Run("disguise level")[0]);
        }

        [Fact]
        public void DisableAndEnable()
        {
            World.Run("disguise disable");
            Assert.Equal("Player", World.PrefabOf(World.Body));
            Assert.False(DisguiseApplier.HasMarker(World.Body));
            // The default of 1 in GetInt means an unset level also passes, so disabling may either
            // clear the level or reset it.
            Assert.Equal(1, World.Body.GetInt(ZDOVars.s_level, 1));
            // Enabling puts back the configured Greydwarf, not the last prefab set.
            World.Run("disguise enable");
            Assert.Equal("Greydwarf", World.PrefabOf(World.Body));
            Assert.True(DisguiseApplier.HasMarker(World.Body));
        }

        [Fact]
        public void ReassertPutsThePrefabBackAndClearsAStaleRefreshFlag()
        {
            // A leftover refresh flag is planted on the body's ZDO.
            World.Body.Set(PrefabResolver.RefreshHash, 1);
            // Running half a second past one reassert interval guarantees at least one reassert
            // pass, which must clear the flag.
            PlayerLoop.Run(DisguiseConfig.ConfigReassert.Value + 0.5f);
            Assert.Equal(0, World.Body.GetInt(PrefabResolver.RefreshHash));
            // Setting the body back to the player prefab from outside; after another interval the
            // disguise must be back.
            World.Body.SetPrefab(PrefabResolver.PlayerPrefabHash);
            PlayerLoop.Run(DisguiseConfig.ConfigReassert.Value + 0.5f);
            Assert.Equal("Greydwarf", World.PrefabOf(World.Body));
        }

        [Fact]
        public void LogsSwitchInfoLinesAndAreWrittenBack()
        {
            World.Run("disguise logs on");
            // Switching logs on is written to the file at once, not only kept in memory.
            Assert.Contains("Logs = true", File.ReadAllText(World.ConfigPath));
            // Only the log lines added after this count are searched.
            int before = World.Log.Count;
            World.Run("disguise set Boar");
            Assert.Contains(World.Log.Skip(before), l => l.StartsWith("[Info:Disguise]"));
            World.Run("disguise logs off");
            before = World.Log.Count;
            World.Run("disguise set Greydwarf");
            Assert.DoesNotContain(World.Log.Skip(before), l => l.StartsWith("[Info:Disguise]"));
            Assert.Equal("Usage: disguise logs [on|off]", World.Run("disguise logs bogus")[0]);
        }

        [Fact]
        public void PerfReportsAndResetsTheWindow()
        {
            // One second of frames gives the perf window something to report.
            PlayerLoop.Run(1f);
            Assert.StartsWith("[Disguise] Frame time: ", World.Run("disguise perf")[0]);
            // The reset notice is checked on the first line of a second perf call.
            Assert.EndsWith(" - window reset.", World.Run("disguise perf")[0]);
        }

        [Fact]
        public void FavoriteTogglesTheConfiguredLine()
        {
            Assert.Equal("[Disguise] \"Boar\" added to favorites.", World.Run("disguise favorite Boar")[0]);
            // With no name, the configured prefab, Greydwarf, is toggled.
            Assert.Equal("[Disguise] \"Greydwarf\" added to favorites.", World.Run("disguise favorite")[0]);
            // Names are stored comma-joined without spaces, in the order they were added.
            Assert.Contains("Favorites = Boar,Greydwarf", File.ReadAllText(World.ConfigPath));
            // Toggling Boar a second time removes it and leaves only Greydwarf.
            Assert.Equal("[Disguise] \"Boar\" taken off the favorites.", World.Run("disguise favorite Boar")[0]);
            Assert.Equal("Greydwarf", DisguiseConfig.ConfigFavorites.Value);
        }

        [Fact]
        public void TabOffersTheSubcommandsWithTheConfiguredPrefab()
        {
            var all = ValheimHost.Terminal.TabOptions("disguise ");
            // The first three options after the command word are status, the configured prefab and
            // help, in that order.
            Assert.Equal(new[] { "status", "Greydwarf", "help" }, all.Take(3));
            // Once s is typed, only subcommands beginning with s remain, with status listed before
            // setFakePosition.
            Assert.Equal(new[] { "status", "setFakePosition" }, ValheimHost.Terminal.TabOptions("disguise s"));
        }

        [Fact]
        public void QuitRemovesThePatchesAndLoadingAgainRestoresThem()
        {
            var createObject = AccessTools.Method(typeof(ZNetScene), "CreateObject");
            // Destroying the plugin component models quitting; its patches must go with it.
            Object.DestroyImmediate(ValheimHost.Plugin);
            // GetPatchInfo returns null once a method has no patches, so the null case is turned
            // into an empty collection before the check.
            Assert.Empty(Harmony.GetPatchInfo(createObject)?.Prefixes ?? new System.Collections.ObjectModel.ReadOnlyCollection<Patch>(new Patch[0]));
            ValheimHost.LoadPlugin<Disguise>();
            // Exactly one prefix after reloading shows the patch is back and was not applied
            // twice.
            Assert.Single(Harmony.GetPatchInfo(createObject).Prefixes);
        }
    }
}
