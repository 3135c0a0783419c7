// Stand-in for the other game connected to this host: a Valheim without this mod. It keeps what
// it receives, decoded as such a game reads it - the player list, each ZDO (prefab, position,
// rotation, level, health, tamed, the equipment items) and the RPCs - and sends its own player's
// ZDO to the server now and then.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

public class PeerGame
{
    public const int ZdoTag = 1;
    public const int PlayerListTag = 2;

    /// <summary>A ZDO as the peer holds it.</summary>
    public class Seen
    {
        public int m_prefab;
        public Vector3 m_position;
        public Vector3 m_rotation;
        public Dictionary<int, int> m_ints = new Dictionary<int, int>();
        public Dictionary<int, float> m_floats = new Dictionary<int, float>();
        /// <summary>Every position received since the last look.</summary>
        public List<Vector3> m_received = new List<Vector3>();

        public int Level => m_ints.TryGetValue(ZDOVars.s_level, out int level) ? level : 1;
        public float Health => m_floats.TryGetValue(ZDOVars.s_health, out float health) ? health : -1f;
        public bool Tamed => m_ints.TryGetValue(ZDOVars.s_tamed, out int tamed) && tamed != 0;
        public int Item(int key) => m_ints.TryGetValue(key, out int item) ? item : 0;
    }

    public readonly ZNetPeer m_peer;
    public readonly Dictionary<ZDOID, Seen> m_zdos = new Dictionary<ZDOID, Seen>();
    public List<ZNet.PlayerInfo> m_playerList = new List<ZNet.PlayerInfo>();
    public readonly List<string> m_rpcs = new List<string>();

    public PeerGame(ZNetPeer peer)
    {
        m_peer = peer;
        peer.m_onReceive = Receive;
        peer.m_onRpc = (zdo, method, args) => m_rpcs.Add($"{method}({string.Join(", ", args)}) on ZDO {zdo?.m_uid}");
    }

    public Seen Get(ZDOID id) => m_zdos.TryGetValue(id, out Seen seen) ? seen : null;

    private void Receive(byte[] data)
    {
        var pkg = new ZPackage(data);
        int tag = pkg.ReadInt();
        if (tag == PlayerListTag)
            m_playerList = ReadPlayerList(pkg);
        else if (tag == ZdoTag)
            ReadZdo(pkg);
    }

    private static List<ZNet.PlayerInfo> ReadPlayerList(ZPackage pkg)
    {
        var list = new List<ZNet.PlayerInfo>();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var info = new ZNet.PlayerInfo { m_name = pkg.ReadString(), m_characterID = pkg.ReadZDOID(), m_publicPosition = pkg.ReadBool() };
            if (info.m_publicPosition)
                info.m_position = pkg.ReadVector3();
            list.Add(info);
        }
        return list;
    }

    /// <summary>The layout ZDO.Serialize writes, read without the mod.</summary>
    private void ReadZdo(ZPackage pkg)
    {
        ZDOID id = pkg.ReadZDOID();
        if (!m_zdos.TryGetValue(id, out Seen seen))
            m_zdos[id] = seen = new Seen();
        seen.m_position = pkg.ReadVector3();
        seen.m_received.Add(seen.m_position);
        seen.m_prefab = pkg.ReadInt();
        seen.m_rotation = pkg.ReadVector3();
        seen.m_ints = Table(pkg, pkg.ReadInt);
        seen.m_floats = Table(pkg, pkg.ReadSingle);
        Table(pkg, pkg.ReadLong);
        Table(pkg, pkg.ReadVector3);
    }

    private static Dictionary<int, T> Table<T>(ZPackage pkg, System.Func<T> read)
    {
        var values = new Dictionary<int, T>();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            int key = pkg.ReadInt();
            values[key] = read();
        }
        return values;
    }

    /// <summary>The peer's own player goes to the server, as a client sends its ZDO.</summary>
    public void SendBody()
    {
        ZDO body = ZDOMan.instance.GetZDO(m_peer.m_characterID);
        if (body == null)
            return;
        var pkg = new ZPackage();
        pkg.Write(body.m_uid);
        pkg.Write(m_peer.m_refPos);
        body.Serialize(pkg);
        ZDOMan.instance.ReceiveZDO(pkg.GetArray());
    }

    private static string Name(int hash) => hash == 0 ? "-" : ZNetScene.instance?.GetPrefab(hash)?.name ?? "#" + hash;

    private static string Show(Vector3 v) => $"({v.x:0.00}, {v.y:0.00}, {v.z:0.00})";

    /// <summary>What the peer holds, as text; the positions and RPCs received are counted from the last look.</summary>
    public string Describe()
    {
        var text = new StringBuilder("player list:\n");
        foreach (ZNet.PlayerInfo info in m_playerList)
            text.Append($"  {info.m_name} {(info.m_publicPosition ? "at " + Show(info.m_position) : "(position hidden)")}\n");
        text.Append("ZDOs:\n");
        foreach (var pair in m_zdos)
        {
            Seen z = pair.Value;
            List<string> got = z.m_received.Select(Show).ToList();
            if (got.Count > 5)
                got = got.Take(2).Append($"... ({got.Count - 4} more) ...").Concat(got.Skip(got.Count - 2)).ToList();
            string trail = got.Count > 1 ? $", received {string.Join(" ", got)}" : string.Empty;
            text.Append($"  {pair.Key} {Name(z.m_prefab)} at {Show(z.m_position)} rot {Show(z.m_rotation)} level {z.Level} " +
                        $"health {z.Health:0.#} tamed {(z.Tamed ? "yes" : "no")}{trail}\n");
            text.Append($"    items: right {Name(z.Item(ZDOVars.s_rightItem))}, left {Name(z.Item(ZDOVars.s_leftItem))}, " +
                        $"helmet {Name(z.Item(ZDOVars.s_helmetItem))}, chest {Name(z.Item(ZDOVars.s_chestItem))}, " +
                        $"legs {Name(z.Item(ZDOVars.s_legItem))}, shoulder {Name(z.Item(ZDOVars.s_shoulderItem))}\n");
            z.m_received.Clear();
        }
        text.Append("RPCs:\n");
        foreach (string rpc in m_rpcs)
            text.Append("  " + rpc + "\n");
        m_rpcs.Clear();
        return text.ToString();
    }
}
