using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Disguise
{
    /// <summary>
    /// The player's map marker, fake and real at the same time.
    ///
    /// This overlay swaps the entry's position field while the update runs, and puts the real
    /// values back afterwards.
    /// </summary>
    internal static class FakePosition
    {
        // Two parallel stacks of (player index, real position), pushed while positions are swapped.
        private static readonly List<int> s_swapped = new List<int>();
        private static readonly List<Vector3> s_saved = new List<Vector3>();
        private static readonly HashSet<ZDOID> s_reported = new HashSet<ZDOID>();

        private static Vector3? s_fake;

        private static List<ZNet.PlayerInfo> s_players;

        internal static Vector3? Current
        {
            get { return s_fake; }
        }

        internal static void Set(Vector3 position)
        {
            s_fake = position;
        }

        internal static void Clear()
        {
            s_fake = null;
        }

        /// <summary>
        /// Publishes the map-position state on the ZDO: whether a fake position is set, and where.
        /// </summary>
        internal static void Publish(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid())
            {
                return;
            }

            int enabled = s_fake.HasValue ? 1 : 0;
            if (zdo.GetInt(Disguise.FakeKey, 0) != enabled)
            {
                zdo.Set(Disguise.FakeKey, enabled);
            }

            // Clear() stops writing cd_fpos, so the last position stays on the ZDO. Only cd_fake =
            // 0 stops other maps from using it.
            if (s_fake is Vector3 position)
            {
                zdo.Set(Disguise.FakePositionKey, position);
            }
        }

        /// <summary>
        /// Swaps the published fake position into the list for each public player whose ZDO asks
        /// for it; <see cref="Restore"/> puts the real positions back.
        /// </summary>
        internal static void ApplyTo(List<ZNet.PlayerInfo> players)
        {
            // Any swap still standing from an earlier call is undone first. This keeps the stacks
            // from growing and stops fakes from piling up in the list.
            Restore();

            if (players == null || players.Count == 0 || ZDOMan.instance == null)
            {
                return;
            }

            s_players = players;
            for (int i = 0; i < players.Count; i++)
            {
                ZNet.PlayerInfo player = players[i];
                // Players who do not share their position are not in anyone's map, so they are
                // skipped.
                if (!player.m_publicPosition)
                {
                    continue;
                }

                ZDO zdo = ZDOMan.instance.GetZDO(player.m_characterID);
                if (zdo == null || !zdo.IsValid() || zdo.GetInt(Disguise.FakeKey, 0) != 1)
                {
                    continue;
                }

                // If cd_fpos is missing, the real position is used, so the entry is unchanged.
                Vector3 fake = zdo.GetVec3(Disguise.FakePositionKey, player.m_position);
                s_swapped.Add(i);
                s_saved.Add(player.m_position);
                player.m_position = fake;
                // The changed copy is stored back into the list; otherwise the list would not
                // change.
                players[i] = player;
                Report(zdo, fake);
            }
        }

        internal static void Restore()
        {
            List<ZNet.PlayerInfo> players = s_players;
            int count = s_swapped.Count;
            s_players = null;

            if (players != null)
            {
                // Entries are undone in reverse push order. The bounds check skips indices that
                // are no longer in a list that has since shrunk.
                for (int i = count - 1; i >= 0; i--)
                {
                    int idx = s_swapped[i];
                    if (idx >= 0 && idx < players.Count)
                    {
                        ZNet.PlayerInfo player = players[idx];
                        player.m_position = s_saved[i];
                        players[idx] = player;
                    }
                }
            }

            s_swapped.Clear();
            s_saved.Clear();
        }

        private static void Report(ZDO zdo, Vector3 fake)
        {
            // s_reported is never cleared, so each ZDO is logged only once per session.
            if (s_reported.Add(zdo.m_uid))
            {
                Disguise.LogInfo($"Map position spoof for ZDO {zdo.m_uid}: the other maps show ({fake.x:0.0}, {fake.z:0.0}) " +
                                  "instead of your real position.");
            }
        }
    }
}
