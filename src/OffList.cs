using System.Collections.Generic;

namespace Disguise
{
    /// <summary>
    /// EXPERIMENTAL. Keeps a disguised player out of the player list that the
    /// server writes for the clients. This covers the F2 overlay, the session
    /// list and the map pins.
    ///
    /// The owner publishes the wish as the ZDO int "cd_offlist". On each
    /// WritePlayerInfo the server drops every entry whose body ZDO has the
    /// flag set, and it puts those entries back afterwards.
    /// </summary>
    internal static class OffList
    {
        // Entries taken out in the current pass, for the restore, and the
        // players already logged (one line per player per session).
        private static readonly List<int> s_removed = new List<int>();
        /// <summary>
        /// s_removed and s_saved stay paired index for index. Indices are stored in descending
        /// order.
        /// </summary>
        private static readonly List<ZNet.PlayerInfo> s_saved = new List<ZNet.PlayerInfo>();
        private static readonly HashSet<ZDOID> s_reported = new HashSet<ZDOID>();
        private static List<ZNet.PlayerInfo> s_players;

        /// <summary>
        /// Owner's tick: publish the desired state on the ZDO. Zero writes
        /// when nothing changed.
        /// </summary>
        internal static void Publish(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid()) return;
            // The ZDO is written only when the value differs, so an unchanged tick writes nothing.
            int want = DisguiseConfig.ConfigHideFromPlayerList.Value ? 1 : 0;
            if (zdo.GetInt(Disguise.HideListKey, 0) != want)
                zdo.Set(Disguise.HideListKey, want);
        }

        /// <summary>
        /// Server WritePlayerInfo prefix. It drops every player whose body ZDO
        /// has the hide flag set. Restore() puts the entries back after the
        /// call, so the live list is left as it was.
        /// </summary>
        internal static void ApplyTo(List<ZNet.PlayerInfo> players)
        {
            // Clears any removal left over from a pass that never ran its Restore.
            Restore(); // leftover from a pass that never got its cleanup
            if (players == null || players.Count == 0 || ZDOMan.instance == null) return;
            s_players = players;
            // Walking backwards keeps RemoveAt from shifting entries not yet visited.
            for (int i = players.Count - 1; i >= 0; i--)
            {
                ZNet.PlayerInfo entry = players[i];
                ZDO zdo = ZDOMan.instance.GetZDO(entry.m_characterID);
                if (zdo == null || !zdo.IsValid()) continue;
                if (zdo.GetInt(Disguise.HideListKey, 0) != 1) continue;
                s_removed.Add(i);
                s_saved.Add(entry);
                players.RemoveAt(i);
                Report(zdo);
            }
        }

        /// <summary>
        /// Example: from [A,B,C,D], hiding B and D stores indices [3,1]. Restore inserts B at 1,
        /// then D at 3, which gives back [A,B,C,D].
        /// </summary>
        internal static void Restore()
        {
            List<ZNet.PlayerInfo> players = s_players;
            int count = s_removed.Count;
            // With s_players nulled and the lists cleared, a second call does nothing.
            s_players = null;
            if (players != null)
            {
                for (int i = count - 1; i >= 0; i--)
                {
                    int at = s_removed[i];
                    if (at >= 0 && at <= players.Count) players.Insert(at, s_saved[i]);
                }
            }
            s_removed.Clear();
            s_saved.Clear();
        }

        private static void Report(ZDO zdo)
        {
            // HashSet.Add returns false for a ZDO already logged, so each is logged once.
            if (s_reported.Add(zdo.m_uid))
                Disguise.LogInfo(
                    string.Format("Player-list hiding for ZDO {0}: the other players no longer receive this ", zdo.m_uid)
                    + "entry (F2 overlay, session list, map pins).");
        }
    }
}
