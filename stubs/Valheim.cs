// Stand-in for Valheim's network classes (assembly_valheim), in the global namespace as the game
// has them: the stable string hash, ZDOVars, ZDOID, the ZDO data tables (ZDOExtraData, ZDOHelper),
// ZPackage, ZDO, ZDOMan, ZNetPeer, ZNet, ZNetScene and ZNetView. Each method src/ patches is
// called from where the game calls it, and is kept out of inlining so a patch holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A fixed hash of the text, the same in every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0')
                    break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_animationSpeed = "anim_speed".GetStableHashCode();
    public static readonly int s_leftItem = "leftItem".GetStableHashCode();
    public static readonly int s_rightItem = "rightItem".GetStableHashCode();
    public static readonly int s_chestItem = "chestItem".GetStableHashCode();
    public static readonly int s_legItem = "legItem".GetStableHashCode();
    public static readonly int s_helmetItem = "helmetItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "shoulderItem".GetStableHashCode();
    public static readonly int s_utilityItem = "utilityItem".GetStableHashCode();
    public static readonly int s_trinketItem = "trinketItem".GetStableHashCode();
    public static readonly int s_leftBackItem = "leftBackItem".GetStableHashCode();
    public static readonly int s_rightBackItem = "rightBackItem".GetStableHashCode();
    public static readonly int s_leftItemVariant = "leftItemVariant".GetStableHashCode();
    public static readonly int s_leftItemQuality = "leftItemQuality".GetStableHashCode();
    public static readonly int s_rightItemQuality = "rightItemQuality".GetStableHashCode();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A dictionary kept in key order.</summary>
public class BinarySearchDictionary<TKey, TValue> : SortedDictionary<TKey, TValue>
{
}

/// <summary>The per-ZDO data tables, keyed by ZDOID, that ZDO's getters and setters read and write.</summary>
public static class ZDOExtraData
{
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3 = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    /// <summary>The world save's snapshot of every ZDO's ints, written while the save runs.</summary>
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_saveInts = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();

    public static void Set(ZDOID id, int hash, int value) => ZDOHelper.InitAndSet(s_ints, id, hash, value);
    public static void Set(ZDOID id, int hash, float value) => ZDOHelper.InitAndSet(s_floats, id, hash, value);

    internal static T Get<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id, int hash, T defaultValue)
        => table.TryGetValue(id, out var values) && values.TryGetValue(hash, out T value) ? value : defaultValue;

    internal static bool Remove<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id, int hash)
        => table.TryGetValue(id, out var values) && values.Remove(hash);

    public static void Release(ZDOID id)
    {
        s_ints.Remove(id);
        s_floats.Remove(id);
        s_longs.Remove(id);
        s_vec3.Remove(id);
    }

    /// <summary>The save's snapshot: a copy of every ZDO's ints.</summary>
    public static void PrepareSave()
    {
        s_saveInts = s_ints.ToDictionary(p => p.Key, p =>
        {
            var copy = new BinarySearchDictionary<int, int>();
            foreach (var v in p.Value)
                copy[v.Key] = v.Value;
            return copy;
        });
    }
}

public static class ZDOHelper
{
    public static void InitAndSet<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> container, ZDOID zdoid, int hash, T value)
    {
        if (!container.TryGetValue(zdoid, out var values))
        {
            values = new BinarySearchDictionary<int, T>();
            container[zdoid] = values;
        }
        values[hash] = value;
    }
}

/// <summary>A byte buffer the network and the world file carry.</summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? string.Empty);
    public void Write(Vector3 v)
    {
        Write(v.x);
        Write(v.y);
        Write(v.z);
    }

    public void Write(ZDOID id)
    {
        Write(id.UserID);
        Write(id.ID);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());

    public byte[] GetArray() => m_stream.ToArray();
}

public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    /// <summary>The rotation as Euler angles.</summary>
    private Vector3 m_rotation;
    private uint m_dataRevision;
    /// <summary>The zone the ZDO is filed under, kept by SetPosition.</summary>
    private Vector2Int m_sector;
    public bool m_persistent = true;
    public long m_owner;

    public uint DataRevision => m_dataRevision;

    public void IncreaseDataRevision() => m_dataRevision++;

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab)
            return;
        m_prefab = prefab;
        IncreaseDataRevision();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos)
            return;
        m_position = pos;
        m_sector = ZoneSystem.GetZone(pos);
        IncreaseDataRevision();
    }

    public Vector2Int GetSector() => m_sector;

    public Quaternion GetRotation() => Quaternion.Euler(m_rotation);

    public void SetRotation(Quaternion rot)
    {
        Vector3 euler = rot.eulerAngles;
        if (m_rotation == euler)
            return;
        m_rotation = euler;
        IncreaseDataRevision();
    }

    public int GetInt(int hash, int defaultValue = 0) => ZDOExtraData.Get(ZDOExtraData.s_ints, m_uid, hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => ZDOExtraData.Get(ZDOExtraData.s_floats, m_uid, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => ZDOExtraData.Get(ZDOExtraData.s_longs, m_uid, hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => ZDOExtraData.Get(ZDOExtraData.s_vec3, m_uid, hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);

    /// <summary>A changed value is stored and bumps the data revision.</summary>
    private void Set<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, int hash, T value)
    {
        if (table.TryGetValue(m_uid, out var values) && values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value))
            return;
        ZDOHelper.InitAndSet(table, m_uid, hash, value);
        IncreaseDataRevision();
    }

    public void Set(int hash, int value, bool okForNotOwner = false) => Set(ZDOExtraData.s_ints, hash, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Set(ZDOExtraData.s_floats, hash, value);
    public void Set(int hash, long value) => Set(ZDOExtraData.s_longs, hash, value);
    public void Set(int hash, Vector3 value) => Set(ZDOExtraData.s_vec3, hash, value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);

    public bool RemoveInt(int hash)
    {
        if (!ZDOExtraData.Remove(ZDOExtraData.s_ints, m_uid, hash))
            return false;
        IncreaseDataRevision();
        return true;
    }

    public bool RemoveInt(string name) => RemoveInt(name.GetStableHashCode());

    private static void WriteTable<T>(ZPackage pkg, Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id, Action<T> write)
    {
        if (!table.TryGetValue(id, out var values))
        {
            pkg.Write(0);
            return;
        }
        pkg.Write(values.Count);
        foreach (var pair in values)
        {
            pkg.Write(pair.Key);
            write(pair.Value);
        }
    }

    private void ReadTable<T>(ZPackage pkg, Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, Func<T> read)
    {
        var values = new BinarySearchDictionary<int, T>();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            int key = pkg.ReadInt();
            values[key] = read();
        }
        if (values.Count > 0)
            table[m_uid] = values;
        else
            table.Remove(m_uid);
    }

    private void WriteData(ZPackage pkg, Dictionary<ZDOID, BinarySearchDictionary<int, int>> ints)
    {
        pkg.Write(m_prefab);
        pkg.Write(m_rotation);
        WriteTable(pkg, ints, m_uid, pkg.Write);
        WriteTable(pkg, ZDOExtraData.s_floats, m_uid, pkg.Write);
        WriteTable(pkg, ZDOExtraData.s_longs, m_uid, pkg.Write);
        WriteTable(pkg, ZDOExtraData.s_vec3, m_uid, pkg.Write);
    }

    private void ReadData(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        m_rotation = pkg.ReadVector3();
        ReadTable(pkg, ZDOExtraData.s_ints, pkg.ReadInt);
        ReadTable(pkg, ZDOExtraData.s_floats, pkg.ReadSingle);
        ReadTable(pkg, ZDOExtraData.s_longs, pkg.ReadLong);
        ReadTable(pkg, ZDOExtraData.s_vec3, pkg.ReadVector3);
    }

    /// <summary>What goes to a peer: the prefab, the rotation and every data table (the position travels beside it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Serialize(ZPackage pkg) => WriteData(pkg, ZDOExtraData.s_ints);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg) => ReadData(pkg);

    /// <summary>The world file's record, its ints taken from the save's snapshot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_position);
        WriteData(pkg, ZDOExtraData.s_saveInts);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg, int version)
    {
        m_position = pkg.ReadVector3();
        m_sector = ZoneSystem.GetZone(m_position);
        ReadData(pkg);
    }
}

public class ZDOMan
{
    public static ZDOMan instance { get; private set; }

    public const int WorldVersion = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        SessionID = sessionID;
        instance = this;
    }

    public long SessionID { get; }
    public IEnumerable<ZDO> Objects => m_objectsByID.Values;

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(new ZDOID(SessionID, m_nextUid++), position, prefabHash, SessionID);

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash, long owner)
    {
        var zdo = new ZDO { m_uid = uid, m_owner = owner };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[uid] = zdo;
        if (uid.UserID == SessionID && uid.ID >= m_nextUid)
            m_nextUid = uid.ID + 1;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        ZDOExtraData.Release(zdo.m_uid);
    }

    /// <summary>Every ZDO within the area (in zones of 64 m) around the sector.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindSectorObjects(Vector2Int sector, int area, List<ZDO> sectorObjects)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2Int zone = zdo.GetSector();
            if (Math.Abs(zone.x - sector.x) <= area && Math.Abs(zone.y - sector.y) <= area)
                sectorObjects.Add(zdo);
        }
    }

    public void Update()
    {
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            SendZDOs(peer, false);
    }

    /// <summary>Sends the peer every ZDO near its player whose data changed since the last send.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SendZDOs(ZNetPeer peer, bool flush)
    {
        var near = new List<ZDO>();
        FindSectorObjects(ZoneSystem.GetZone(peer.m_refPos), ZNetScene.ActiveArea, near);
        bool sent = false;
        foreach (ZDO zdo in near)
        {
            if (zdo.m_owner == peer.m_uid)
                continue;
            if (peer.m_sentRevisions.TryGetValue(zdo.m_uid, out uint revision) && revision == zdo.DataRevision)
                continue;
            var pkg = new ZPackage();
            pkg.Write(PeerGame.ZdoTag);
            pkg.Write(zdo.m_uid);
            pkg.Write(zdo.GetPosition());
            zdo.Serialize(pkg);
            peer.m_sentRevisions[zdo.m_uid] = zdo.DataRevision;
            peer.Receive(pkg.GetArray());
            sent = true;
        }
        return sent;
    }

    /// <summary>A ZDO a peer sent: its position, then its data read into the server's copy.</summary>
    public void ReceiveZDO(byte[] data)
    {
        var pkg = new ZPackage(data);
        ZDOID uid = pkg.ReadZDOID();
        Vector3 position = pkg.ReadVector3();
        ZDO zdo = GetZDO(uid) ?? CreateNewZDO(uid, position, 0, uid.UserID);
        zdo.SetPosition(position);
        zdo.Deserialize(pkg);
    }

    /// <summary>The world file: every persistent ZDO, written from the save's snapshot of ints.</summary>
    public void SaveWorld(string path)
    {
        ZDOExtraData.PrepareSave();
        var pkg = new ZPackage();
        List<ZDO> persistent = m_objectsByID.Values.Where(z => z.m_persistent).ToList();
        pkg.Write(WorldVersion);
        pkg.Write(persistent.Count);
        foreach (ZDO zdo in persistent)
            zdo.Save(pkg);
        File.WriteAllBytes(path, pkg.GetArray());
        ZDOExtraData.s_saveInts.Clear();
    }

    public void LoadWorld(string path)
    {
        var pkg = new ZPackage(File.ReadAllBytes(path));
        int version = pkg.ReadInt();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDOID uid = pkg.ReadZDOID();
            ZDO zdo = CreateNewZDO(uid, Vector3.zero, 0, 0L);
            zdo.Load(pkg, version);
        }
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public Vector3 m_refPos;
    public bool m_publicRefPos = true;
    public ZDOID m_characterID;
    public readonly Dictionary<ZDOID, uint> m_sentRevisions = new Dictionary<ZDOID, uint>();

    /// <summary>What the other game does with a package it receives; set by the host.</summary>
    public Action<byte[]> m_onReceive;
    /// <summary>What the other game does with an RPC it receives; set by the host.</summary>
    public Action<ZDO, string, object[]> m_onRpc;
    /// <summary>What the other game does on each player-list round; set by the host.</summary>
    public Action m_onUpdate;

    public void Receive(byte[] data) => m_onReceive?.Invoke(data);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    public class PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    private float m_playerListTimer;
    public const float PlayerListInterval = 2f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>
    /// This stub always answers true, unlike Valheim, where IsServer is true only on the instance
    /// that hosts the world and false on a connected client.
    /// </summary>
    public bool IsServer() => true;

    public List<ZNetPeer> GetPeers() => m_peers;

    public void AddPeer(ZNetPeer peer) => m_peers.Add(peer);

    public List<PlayerInfo> GetPlayerList() => m_players;

    private void Update()
    {
        ZDOMan.instance?.Update();
        m_playerListTimer += Time.deltaTime;
        if (m_playerListTimer < PlayerListInterval)
            return;
        m_playerListTimer = 0f;
        UpdatePlayerList();
        foreach (ZNetPeer peer in m_peers)
        {
            var pkg = new ZPackage();
            pkg.Write(PeerGame.PlayerListTag);
            WritePlayerInfo(m_players, pkg);
            peer.Receive(pkg.GetArray());
            peer.m_onUpdate?.Invoke();
        }
    }

    /// <summary>The list entries: the host's own player, then each peer's.</summary>
    private void UpdatePlayerList()
    {
        m_players.Clear();
        Player local = Player.m_localPlayer;
        ZDO zdo = local != null && local.m_nview != null ? local.m_nview.GetZDO() : null;
        if (zdo != null)
            m_players.Add(new PlayerInfo { m_name = local.m_name, m_characterID = zdo.m_uid, m_publicPosition = local.m_publicPosition, m_position = local.transform.position });
        foreach (ZNetPeer peer in m_peers)
            m_players.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID, m_publicPosition = peer.m_publicRefPos, m_position = peer.m_refPos });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WritePlayerInfo(List<PlayerInfo> players, ZPackage pkg)
    {
        pkg.Write(players.Count);
        foreach (PlayerInfo info in players)
        {
            pkg.Write(info.m_name);
            pkg.Write(info.m_characterID);
            pkg.Write(info.m_publicPosition);
            if (info.m_publicPosition)
                pkg.Write(info.m_position);
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    /// <summary>The area, in zones around the player, whose objects exist.</summary>
    public const int ActiveArea = 2;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public int GetPrefabHash(GameObject go) => go.name.GetStableHashCode();

    public List<string> GetPrefabNames() => m_namedPrefabs.Values.Select(p => p.name).ToList();

    internal void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    internal void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (zdo != null && m_instances.TryGetValue(zdo, out ZNetView current) && current == nview)
            m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView nview) ? nview : null;

    private void Update()
    {
        CreateDestroyObjects();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDestroyObjects()
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZDOMan.instance == null)
            return;
        var near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(player.transform.position), ActiveArea, near);
        foreach (ZDO zdo in near)
        {
            if (FindInstance(zdo) == null)
                CreateObject(zdo);
        }
        foreach (var pair in m_instances.ToList())
        {
            if (!near.Contains(pair.Key) && pair.Value != null)
            {
                m_instances.Remove(pair.Key);
                Destroy(pair.Value.gameObject);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
            return null;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_useInitZDO = false;
        return go;
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    private ZDO m_zdo;

    /// <summary>The RPCs each object answers, by name.</summary>
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    private void Awake()
    {
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else if (ZDOMan.instance != null && ZNetScene.instance != null)
        {
            // The copy's name carries "(Clone)"; the prefab's name is the part before it.
            string prefabName = gameObject.name.Split('(')[0];
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefabName.GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null)
            ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        ZNetScene.instance?.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public void Register(string name, Action<long, object[]> function) => m_functions[name] = function;

    /// <summary>Runs the RPC here at once and hands it to every peer when meant for everybody.</summary>
    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        if (targetPeerID == Everybody && ZNet.instance != null)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                peer.m_onRpc?.Invoke(m_zdo, method, parameters);
        }
        if (m_functions.TryGetValue(method, out var function))
            function(ZDOMan.instance != null ? ZDOMan.instance.SessionID : 0L, parameters);
    }
}
