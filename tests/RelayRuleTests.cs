/*
 * Tests the rules the sends rest on. The observer refresh relay is armed by a flag on the peer's
 * body. List entries and every value swapped on our ZDO must be restored even when the write
 * throws; passing null to WritePlayerInfo and Serialize provokes the throw. A ZDO carrying the
 * marker must be created here as a player object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Disguise.Tests
{
    /// <summary>The rules the sends rest on: the relay, the list, the swaps, the creation on a game with this DLL.</summary>
    public class RelayRuleTests
    {
        public RelayRuleTests()
        {
            World.Start();
        }

        /// <summary>
        /// The peer's body is looked up afresh on each use through its character id.
        /// </summary>
        private static ZDO PeerBody => ZDOMan.instance.GetZDO(ValheimHost.Peer.m_characterID);

        [Fact]
        public void RelayOfAFlagNobodyClearsStopsAfterFiveSeconds()
        {
            // With no one clearing the flag, the relay is still armed at 4.5 s and disarmed by 5.5
            // s. The flag is then removed, so GetInt falls back to -1.
            PeerBody.Set(PrefabResolver.RefreshHash, 1);
            ObserverRefresh.ArmObserverRefresh(PeerBody);
            PlayerLoop.Run(4.5f);
            Assert.Same(PeerBody, ObserverRefresh.s_refreshZdo);
            PlayerLoop.Run(1f);
            Assert.Null(ObserverRefresh.s_refreshZdo);
            Assert.Equal(-1, PeerBody.GetInt(PrefabResolver.RefreshHash, -1));
        }

        [Fact]
        public void RelayArmsFromAReceivedFlagAndDisarmsWhenItClears()
        {
            PeerBody.Set(PrefabResolver.RefreshHash, 1);
            // Receiving the body with the flag set arms the relay for it, and receiving it with 0
            // disarms it.
            ValheimHost.PeerGame.SendBody();
            Assert.Same(PeerBody, ObserverRefresh.s_refreshZdo);
            PeerBody.Set(PrefabResolver.RefreshHash, 0);
            ValheimHost.PeerGame.SendBody();
            Assert.Null(ObserverRefresh.s_refreshZdo);
        }

        [Fact]
        public void ListEntriesComeBackEvenWhenTheWriteThrows()
        {
            World.Run("disguise offlist on");
            World.Run("disguise setFakePosition 100 -50");
            // The list is taken with our name hidden and a fake position set. It must come back as
            // it was after the write fails on a null package.
            List<ZNet.PlayerInfo> list = ZNet.instance.GetPlayerList();
            var before = list.Select(p => (p.m_name, p.m_position)).ToList();
            Assert.Throws<NullReferenceException>(() => ZNet.instance.WritePlayerInfo(list, null));
            Assert.Equal(before, list.Select(p => (p.m_name, p.m_position)).ToList());
        }

        [Fact]
        public void EverySwapIsUndoneAfterSerializeEvenWhenItThrows()
        {
            DisguiseConfig.ConfigShowAsAlly.Value = true;
            World.Run("disguise set Goblin 2");
            ZDO body = World.Body;
            // Ints, floats and rotation are copied before Serialize. Serialize fails on the null
            // package, and all three must then equal the copies, so the swaps made for sending are
            // undone.
            var ints = new Dictionary<int, int>(ZDOExtraData.s_ints[body.m_uid]);
            var floats = new Dictionary<int, float>(ZDOExtraData.s_floats[body.m_uid]);
            Quaternion rotation = body.GetRotation();
            Assert.Throws<NullReferenceException>(() => body.Serialize(null));
            Assert.Equal(ints, ZDOExtraData.s_ints[body.m_uid]);
            Assert.Equal(floats, ZDOExtraData.s_floats[body.m_uid]);
            Assert.Equal(rotation, body.GetRotation());
        }

        [Fact]
        public void AMarkedZdoIsCreatedAsThePlayerHere()
        {
            // A Goblin ZDO carrying the marker is built as a Player object whose view holds that
            // same ZDO. The finally block removes both.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(200f, 0f, 0f), "Goblin".GetStableHashCode());
            zdo.Set(PrefabResolver.MarkerHash, 1);
            GameObject made = ZNetScene.instance.CreateObject(zdo);
            try
            {
                Assert.StartsWith("Player", made.name);
                Assert.Same(zdo, made.GetComponent<ZNetView>().GetZDO());
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(made);
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
    }
}
