/*
 * Tests what the peer game receives for our body: its prefab, level, position, rotation, items,
 * tamed state and health, the player list, and the saved world record. Each test drives the
 * console through World.Run and advances time with PlayerLoop. It then reads World.Seen, which is
 * the peer's copy of our body, or the peer's player list. The constructor resets the shared
 * settings before each test. The fly test unbinds its keys in a finally block because those
 * settings outlive the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Disguise.Tests
{
    /// <summary>What the other game receives, through the patches as the stand-in game calls them.</summary>
    public class PeerTests
    {
        /// <summary>
        /// Restores the default settings, our position and the peer's received positions before
        /// each test.
        /// </summary>
        public PeerTests()
        {
            World.Start();
        }

        /// <summary>
        /// True when any position the peer received lies beyond x = 4000. The tests use this as the
        /// sign that an observer refresh was sent.
        /// </summary>
        private static bool ReceivedFar() => World.Seen.m_received.Any(p => p.x > 4000f);

        [Fact]
        public void ThePeerSeesTheCreatureThenThePlayer()
        {
            // With the default costume the peer already sees a Greydwarf before any command.
            Assert.Equal("Greydwarf", World.Name(World.Seen.m_prefab));
            World.Run("disguise set Boar 2");
            // Two seconds lets the new prefab and level reach the peer.
            PlayerLoop.Run(2f);
            Assert.Equal("Boar", World.Name(World.Seen.m_prefab));
            Assert.Equal(2, World.Seen.Level);
            World.Run("disguise disable");
            PlayerLoop.Run(2f);
            Assert.Equal("Player", World.Name(World.Seen.m_prefab));
        }

        [Fact]
        public void ObserverRefreshRelaysTheFarPositionForTheHoldThenTheRealOne()
        {
            // A costume change starts a refresh: the far position is sent first. After
            // ConfigRefreshHold plus half a second, the real x of 0 has replaced it.
            World.Run("disguise set Goblin");
            Assert.True(ReceivedFar());
            PlayerLoop.Run(DisguiseConfig.ConfigRefreshHold.Value + 0.5f);
            Assert.Equal(0f, World.Seen.m_position.x);

            // With ForceObserverRefresh off, a costume change sends no far position. The refresh
            // command forces one anyway and says so in its reply.
            DisguiseConfig.ConfigForceRefresh.Value = false;
            // Received positions are cleared so the far position from the first costume change
            // cannot satisfy the checks below.
            World.Seen.m_received.Clear();
            World.Run("disguise set Boar");
            Assert.False(ReceivedFar());
            Assert.Contains("Note: ForceObserverRefresh is false, so this refresh was forced manually.", World.Run("disguise refresh"));
            Assert.True(ReceivedFar());
        }

        [Fact]
        public void OffListLeavesOurNameOutOfTheNextList()
        {
            // Waiting one list interval lets the next list go out. With offlist on it holds only
            // the peer's own Ragnar. Turning offlist off puts Tester back first.
            World.Run("disguise offlist on");
            PlayerLoop.Run(ZNet.PlayerListInterval);
            Assert.Equal(new[] { "Ragnar" }, ValheimHost.PeerGame.m_playerList.Select(p => p.m_name));
            World.Run("disguise offlist off");
            PlayerLoop.Run(ZNet.PlayerListInterval);
            Assert.Equal(new[] { "Tester", "Ragnar" }, ValheimHost.PeerGame.m_playerList.Select(p => p.m_name));
        }

        [Fact]
        public void FakePositionShowsOnTheList()
        {
            // The two values are x and z; the listed position has y = 0.
            World.Run("disguise setFakePosition 100 -50");
            PlayerLoop.Run(ZNet.PlayerListInterval);
            // Entry 0 is our own entry on the peer's list.
            Assert.Equal(new Vector3(100f, 0f, -50f), ValheimHost.PeerGame.m_playerList[0].m_position);
            Player.m_localPlayer.transform.position = new Vector3(3f, 0f, 2f);
            // With no values, the fake position is taken from where we stand at that moment.
            World.Run("disguise setFakePosition");
            Assert.Equal(new Vector3(3f, 0f, 2f), FakePosition.Current);
            // Clearing the fake position makes the next list carry our real position again.
            World.Run("disguise setFakePosition off");
            Player.m_localPlayer.transform.position = new Vector3(1f, 0f, 1f);
            PlayerLoop.Run(ZNet.PlayerListInterval);
            Assert.Equal(new Vector3(1f, 0f, 1f), ValheimHost.PeerGame.m_playerList[0].m_position);
            // A word instead of a number gets the usage text as the first reply line.
            Assert.StartsWith("Usage: disguise setFakePosition", World.Run("disguise setFakePosition abc")[0]);
        }

        [Fact]
        public void FlightRaisesTheBodyByKeysAndWheelWithinItsBounds()
        {
            // The fly keys are bound only for this test. The finally block unbinds them, because
            // World.Start's defaults do not reset them.
            DisguiseConfig.ConfigFlyUpKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.U);
            DisguiseConfig.ConfigFlyDownKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.J);
            try
            {
                World.Run("disguise fly on");
                // Turning flight on sends the body at FlightControl.Height, compared to two
                // decimals.
                Assert.Equal(FlightControl.Height, World.Seen.m_position.y, 2);
                float start = World.Seen.m_position.y;
                Input.Press(KeyCode.U);
                PlayerLoop.Run(2f);
                Input.Release(KeyCode.U);
                PlayerLoop.Run(0.1f);
                // Holding up for two seconds raises the body by about 2 × ConfigFlySpeed.
                // Precision 0 absorbs frame timing, and the 0.1 s after release lets the last
                // height be sent.
                Assert.Equal(start + 2f * DisguiseConfig.ConfigFlySpeed.Value, World.Seen.m_position.y, 0);
                Input.Press(KeyCode.J);
                PlayerLoop.Run(10f);
                Input.Release(KeyCode.J);
                PlayerLoop.Run(0.1f);
                // Ten seconds down is long enough to reach the lower bound, which this check puts
                // at 0.
                Assert.Equal(0f, World.Seen.m_position.y, 2);

                float zoom = ValheimHost.Camera.m_distance;
                // Five wheel notches from height 0 give 5 × ConfigFlyScrollStep. The camera
                // distance stays unchanged, so while flying the wheel moves the body and does not
                // zoom.
                Input.mouseScrollDelta = new Vector2(0f, 5f);
                PlayerLoop.Run(0.5f);
                Assert.Equal(5f * DisguiseConfig.ConfigFlyScrollStep.Value, World.Seen.m_position.y, 2);
                Assert.Equal(zoom, ValheimHost.Camera.m_distance);
                World.Run("disguise fly off");
                // Leaving flight sends the body at ground height again.
                Assert.Equal(0f, World.Seen.m_position.y, 2);
            }
            finally
            {
                DisguiseConfig.ConfigFlyUpKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.None);
                DisguiseConfig.ConfigFlyDownKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.None);
            }
        }

        [Fact]
        public void OffsetAndRotationMoveWhatIsSentNotUs()
        {
            // Offset and rotation change only what is sent: our body at the origin is sent at (1,
            // 2, 3) turned 90° in y, while our own transform stays at zero.
            World.Run("disguise offset 1 2 3");
            World.Run("disguise rotation 0 90 0");
            PlayerLoop.Run(0.5f);
            Assert.Equal(new Vector3(1f, 2f, 3f), World.Seen.m_position);
            Assert.Equal(90f, World.Seen.m_rotation.y, 1);
            Assert.Equal(Vector3.zero, Player.m_localPlayer.transform.position);
            // A non-number among the three values is refused with this message.
            Assert.Equal("[Disguise] The three values must be numbers (e.g. 0 1.5 -45).", World.Run("disguise offset 1 x 3")[0]);
            // With no values, the command reports the current offset.
            Assert.Equal("[Disguise] Offset: (1.0, 2.0, 3.0)", World.Run("disguise offset")[0]);
        }

        [Fact]
        public void GoblinCostumeSendsItsRolledGearNeverOurArmor()
        {
            // every slot worn under the Greydwarf: the mask hides all ten, the back ones too
            int[] empty = EquipmentMask.s_vanillaKeys.Where(key => World.Body.GetInt(key) == 0).ToArray();
            // Filling every empty slot with AxeStone means the peer's empty left back slot can
            // only come from the mask.
            foreach (int key in empty)
                World.Body.Set(key, "AxeStone".GetStableHashCode());
            PlayerLoop.Run(0.5f);
            Assert.Equal("-", World.Name(World.Seen.Item(ZDOVars.s_leftBackItem)));
            // The slots are emptied again so the Goblin checks start from the body's real gear.
            foreach (int key in empty)
                World.Body.Set(key, 0);
            World.Run("disguise set Goblin");
            PlayerLoop.Run(0.5f);
            var seen = World.Seen;
            // As a Goblin the peer gets the costume's helmet and no chest, though we wear one. The
            // right hand holds a weapon rolled from the Goblin's two, so either passes.
            Assert.Equal("GoblinHelmet", World.Name(seen.Item(ZDOVars.s_helmetItem)));
            Assert.Equal("-", World.Name(seen.Item(ZDOVars.s_chestItem)));
            Assert.Contains(World.Name(seen.Item(ZDOVars.s_rightItem)), new[] { "GoblinSpear", "GoblinClub" });
            World.Run("disguise armor off");
            Assert.Equal("-", World.Name(World.Seen.Item(ZDOVars.s_helmetItem)));
            World.Run("disguise weapons player");
            Assert.Equal("AxeStone", World.Name(World.Seen.Item(ZDOVars.s_rightItem)));
            // A lowercase name is stored with the creature's own casing, GoblinClub.
            World.Run("disguise weapons goblinclub");
            Assert.Equal("GoblinClub", DisguiseConfig.ConfigWhoseWeapons.Value);
            Assert.Equal("GoblinClub", World.Name(World.Seen.Item(ZDOVars.s_rightItem)));
            World.Run("disguise weapons off");
            Assert.Equal("-", World.Name(World.Seen.Item(ZDOVars.s_rightItem)));
            // The second reply line lists the weapons the current creature can hold.
            Assert.Equal("  Weapons Goblin can hold: GoblinSpear, GoblinClub", World.Run("disguise weapons")[1]);
            Assert.Equal("[Disguise] Goblin cannot hold \"Bogus\".", World.Run("disguise weapons Bogus")[0]);
        }

        [Fact]
        public void AllyAndHealthAreTheCreaturesAtOurLevel()
        {
            // ShowAsAlly makes the peer see a tamed body. The peer gets the creature's 350 health
            // at level 2, while our own body keeps 25.
            DisguiseConfig.ConfigShowAsAlly.Value = true;
            World.Run("disguise set Goblin 2");
            Assert.True(World.Seen.Tamed);
            Assert.Equal(350f, World.Seen.Health);
            Assert.Equal(25f, World.Body.GetFloat(ZDOVars.s_health));
            DisguiseConfig.ConfigShowAsAlly.Value = false;
            // Waiting one reassert period lets the changed setting be sent again.
            PlayerLoop.Run(DisguiseConfig.ConfigReassert.Value);
            Assert.False(World.Seen.Tamed);
        }

        [Fact]
        public void PhysicsCostumeIsLaidOnTheSlopeAndSmallMovesAreHeld()
        {
            // A Wood costume is sent above the ground and tilted to the slope. The roll is folded
            // around 0, so either 5.7 or 354.3 passes.
            World.Run("disguise set Wood");
            PlayerLoop.Run(2f);
            Assert.True(World.Seen.m_position.y > 0.1f);
            float lean = World.Seen.m_rotation.z;
            Assert.Equal(5.7f, lean > 180f ? 360f - lean : lean, 1);
            Vector3 sent = World.Seen.m_position;
            // A 0.005 step is too small to be sent, so the peer keeps the earlier position.
            Player.m_localPlayer.transform.position += new Vector3(0f, 0f, 0.005f);
            PlayerLoop.Run(0.5f);
            Assert.Equal(sent, World.Seen.m_position);
        }

        [Fact]
        public void OutsideTheLoadedTerrainTheZoneProbeFindsTheGround()
        {
            // At (40, 4, 40), waiting past the refresh hold lets the real position arrive. The
            // sent height must be 4.15, and a heightmap at (64, 0, 64) must now exist.
            Player.m_localPlayer.transform.position = new Vector3(40f, 4f, 40f);
            World.Run("disguise set Wood");
            PlayerLoop.Run(DisguiseConfig.ConfigRefreshHold.Value + 0.5f);
            Assert.Equal(4.15f, World.Seen.m_position.y, 2);
            Assert.Contains(Heightmap.GetAllHeightmaps(), h => h.transform.position == new Vector3(64f, 0f, 64f));
        }

        [Fact]
        public void SaveWritesThePlayerBodyWithItsGearAndLoadPutsTheDisguiseBack()
        {
            World.Run("disguise set Goblin");
            // Saving while disguised leaves the live body a Goblin, but the body's record in the
            // world file holds the player prefab and our real chest and weapon.
            World.Run("save");
            Assert.Equal("Goblin", World.PrefabOf(World.Body));
            ZPackage pkg = SavedBody();
            Assert.Equal(PrefabResolver.PlayerPrefabHash, pkg.ReadInt());
            // A vector stored after the prefab hash is skipped.
            pkg.ReadVector3();
            var ints = new Dictionary<int, int>();
            // A count, then that many key and value pairs.
            for (int i = pkg.ReadInt(); i > 0; i--)
                ints[pkg.ReadInt()] = pkg.ReadInt();
            Assert.Equal("ArmorLeatherChest", World.Name(ints[ZDOVars.s_chestItem]));
            Assert.Equal("AxeStone", World.Name(ints[ZDOVars.s_rightItem]));

            // Loading the saved record into a new ZDO turns it back into a Goblin. It is destroyed
            // so later tests never meet it.
            ZDO body = ZDOMan.instance.CreateNewZDO(new ZDOID(9L, 9u), Vector3.zero, 0, 0L);
            body.Load(SavedBody(true), ZDOMan.WorldVersion);
            Assert.Equal("Goblin", World.PrefabOf(body));
            ZDOMan.instance.DestroyZDO(body);
        }

        /// <summary>Our body's record in the world file, read up to its data (or to its position, for Load).</summary>
        private static ZPackage SavedBody(bool forLoad = false)
        {
            var pkg = new ZPackage(File.ReadAllBytes(Game.instance.m_worldPath));
            // An int ahead of the record count is skipped.
            pkg.ReadInt();
            for (int count = pkg.ReadInt(); count > 0; count--)
            {
                // Each record starts with its ZDOID. Records that don't match are read through
                // ZDO.Load only to reach the next one.
                if (pkg.ReadZDOID() == World.Body.m_uid)
                {
                    // For Load, the reader is left at the position that ZDO.Load reads next.
                    // Otherwise the position is skipped, so the caller starts at the prefab hash.
                    if (!forLoad)
                        pkg.ReadVector3();
                    return pkg;
                }
                var skip = new ZDO();
                skip.Load(pkg, ZDOMan.WorldVersion);
            }
            // Reached when no record in the file carries our body's id.
            throw new InvalidOperationException("our body is not in the world file");
        }
    }
}
