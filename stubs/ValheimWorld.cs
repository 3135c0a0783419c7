// Stand-in for the game's content and its start: the handful of prefabs the stand-in world holds
// (built here in code, blank boxes for art), the vanilla manifest beside them, and the boot that
// the example and the tests share: the engine objects, the plugin loaded as BepInEx's chainloader
// loads it, the world file, the other game connected as a peer, and the local player's spawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class ValheimHost
{
    public const long HostSession = 1L;
    public const long PeerSession = 2L;
    public static readonly Vector3 PeerSpawn = new Vector3(6f, 0f, 4f);

    private static readonly Dictionary<string, GameObject> s_content = new Dictionary<string, GameObject>();

    public static Terminal Terminal { get; private set; }
    public static GameObject Plugin { get; private set; }
    public static ZNetPeer Peer { get; private set; }
    public static PeerGame PeerGame { get; private set; }
    public static GameCamera Camera { get; private set; }

    public static GameObject Content(string name) => s_content[name];

    /// <summary>The engine and the game's managers, before any world is entered.</summary>
    public static void Boot()
    {
        if (s_content.Count > 0)
            return;
        BuildContent();
        new ZDOMan(HostSession);
        HeightmapBuilder.instance = new HeightmapBuilder();
        WorldGenerator.instance = new WorldGenerator();

        var managers = new GameObject("_GameMain");
        managers.SetActive(false);
        managers.AddComponent<ZNet>();
        managers.AddComponent<ZNetScene>().m_prefabs.AddRange(new[]
        {
            "Player", "Greydwarf", "Goblin", "Boar", "ModdedTroll", "Wood", "AxeStone", "ArmorLeatherChest",
            "HelmetLeather", "GoblinSpear", "GoblinClub", "GoblinHelmet", "GoblinLegband", "Rock_4", "Cart",
            "Pickable_Branch", "CargoCrate", "vfx_HitSparks",
        }.Select(Content));
        managers.AddComponent<Game>().m_playerPrefab = Content("Player");
        managers.AddComponent<ZoneSystem>().m_zonePrefab = Content("_Zone");
        Terminal = managers.AddComponent<Terminal>();
        managers.AddComponent<Menu>();
        Camera = managers.AddComponent<GameCamera>();
        managers.SetActive(true);
        UnityEngine.Object.Instantiate(Content("_Zone"), Vector3.zero, Quaternion.identity);
    }

    /// <summary>As BepInEx's chainloader does: a GameObject, the plugin class added to it.</summary>
    public static T LoadPlugin<T>() where T : MonoBehaviour
    {
        // BepInEx's chainloader also reads each plugin's BepInPlugin metadata and checks its
        // dependencies before adding it; here the component is added at once, with none of those
        // checks.
        Plugin = new GameObject("BepInEx_Manager");
        return Plugin.AddComponent<T>();
    }

    /// <summary>The world file is read, the other game joins and the local player spawns.</summary>
    public static Player EnterWorld(string playerName)
    {
        Game.instance.LoadWorld();
        Peer = new ZNetPeer { m_uid = PeerSession, m_playerName = "Ragnar", m_refPos = PeerSpawn };
        ZDO peerBody = ZDOMan.instance.CreateNewZDO(new ZDOID(PeerSession, 1u), PeerSpawn, "Player".GetStableHashCode(), PeerSession);
        peerBody.m_persistent = false;
        peerBody.Set(ZDOVars.s_playerID, PeerSession);
        Peer.m_characterID = peerBody.m_uid;
        ZNet.instance.AddPeer(Peer);

        PeerGame = new PeerGame(Peer);
        Peer.m_onUpdate = PeerGame.SendBody;
        Player player = Game.instance.SpawnPlayer(Vector3.zero, HostSession);
        player.m_name = playerName;
        ZDO zdo = player.m_nview.GetZDO();
        zdo.Set(ZDOVars.s_playerID, HostSession);
        Wear(player, zdo, "AxeStone", ZDOVars.s_rightItem);
        Wear(player, zdo, "ArmorLeatherChest", ZDOVars.s_chestItem);
        Wear(player, zdo, "HelmetLeather", ZDOVars.s_helmetItem);
        return player;
    }

    private static void Wear(Player player, ZDO zdo, string item, int key)
    {
        zdo.Set(key, item.GetStableHashCode());
        ItemDrop.ItemData data = Content(item).GetComponent<ItemDrop>().m_itemData;
        if (key == ZDOVars.s_rightItem)
            player.EquipWeapon(data);
    }

    /// <summary>Quitting: the world is saved, then the plugin unloads.</summary>
    public static void Quit()
    {
        Game.instance.SaveWorld();
        if (Plugin != null)
            UnityEngine.Object.DestroyImmediate(Plugin);
        Plugin = null;
    }

    private static GameObject Prefab(string name, int layer, params Type[] components)
    {
        // A prefab is an asset: it never wakes, and its copies do.
        var go = new GameObject(name) { m_asset = true, layer = layer };
        foreach (Type component in components)
            go.AddComponent(component);
        s_content[name] = go;
        return go;
    }

    /// <summary>A blank box for the art: a mesh renderer, or a skinned one for a character.</summary>
    private static GameObject Body(GameObject owner, string name, Vector3 size, bool skinned)
    {
        var visual = new GameObject(name);
        visual.transform.SetParent(owner.transform, false);
        visual.transform.localPosition = new Vector3(0f, size.y / 2f, 0f);
        var mesh = new Mesh { name = name, vertices = Mesh.Box(size / 2f) };
        if (skinned)
        {
            visual.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
        }
        else
        {
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            visual.AddComponent<MeshRenderer>();
        }
        return visual;
    }

    private static void Animate(GameObject visual, params string[] triggers)
    {
        var parameters = new List<AnimatorControllerParameter>
        {
            new AnimatorControllerParameter { name = "forward_speed", type = AnimatorControllerParameterType.Float },
            new AnimatorControllerParameter { name = "sideway_speed", type = AnimatorControllerParameterType.Float },
            new AnimatorControllerParameter { name = "blocking", type = AnimatorControllerParameterType.Bool },
        };
        foreach (string trigger in triggers)
            parameters.Add(new AnimatorControllerParameter { name = trigger, type = AnimatorControllerParameterType.Trigger });
        visual.AddComponent<Animator>().m_parameters = parameters.ToArray();
    }

    private static GameObject Creature<T>(string name, float health, Vector3 size, string step, params string[] triggers) where T : Character
    {
        GameObject go = Prefab(name, 9, typeof(ZNetView), typeof(ZSyncTransform), typeof(T), typeof(ZSyncAnimation), typeof(FootStep));
        go.GetComponent<T>().m_name = name;
        go.GetComponent<T>().m_health = health;
        var sync = go.GetComponent<ZSyncAnimation>();
        sync.m_syncBools.Add("blocking");
        sync.m_syncFloats.AddRange(new[] { "forward_speed", "sideway_speed" });
        go.GetComponent<FootStep>().m_effects.Add(new FootStep.StepEffect { m_name = step + "_walk", m_minSpeed = 0f });
        go.GetComponent<FootStep>().m_effects.Add(new FootStep.StepEffect { m_name = step + "_run", m_minSpeed = 5f });
        go.AddComponent<CapsuleCollider>().height = size.y;
        Animate(Body(go, "Visual", size, true), triggers);
        return go;
    }

    private static GameObject Item(string name, ItemDrop.ItemData.ItemType type, string attack = "")
    {
        GameObject go = Prefab(name, 12, typeof(ZNetView), typeof(ZSyncTransform), typeof(ItemDrop), typeof(Rigidbody), typeof(BoxCollider));
        ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = type;
        shared.m_description = shared.m_name + "_description";
        shared.m_attack.m_attackAnimation = attack;
        go.GetComponent<BoxCollider>().size = new Vector3(0.4f, 0.2f, 0.4f);
        // The model a hand holds is the "attach" child, the one a body wears "attach_skin".
        string model = attack.Length > 0 ? "attach" : type == ItemDrop.ItemData.ItemType.Material ? "model" : "attach_skin";
        Body(go, model, new Vector3(0.4f, 0.2f, 0.4f), false);
        var sparkle = new GameObject("sparcs", typeof(ParticleSystem), typeof(ParticleSystemRenderer));
        sparkle.transform.SetParent(go.transform, false);
        return go;
    }

    private static void BuildContent()
    {
        Item("AxeStone", ItemDrop.ItemData.ItemType.OneHandedWeapon, "swing_axe");
        Item("ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest);
        Item("HelmetLeather", ItemDrop.ItemData.ItemType.Helmet);
        Attack spearThrow = Item("GoblinSpear", ItemDrop.ItemData.ItemType.OneHandedWeapon, "spear_poke").GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack;
        spearThrow.m_attackAnimation = "spear_throw";
        spearThrow.m_attackType = Attack.AttackType.Projectile;
        Item("GoblinClub", ItemDrop.ItemData.ItemType.OneHandedWeapon, "swing_club");
        Item("GoblinHelmet", ItemDrop.ItemData.ItemType.Helmet);
        Item("GoblinLegband", ItemDrop.ItemData.ItemType.Legs);
        Item("Wood", ItemDrop.ItemData.ItemType.Material).GetComponent<ZSyncTransform>().m_syncRotation = true;

        GameObject player = Creature<Player>("Player", 25f, new Vector3(0.6f, 1.8f, 0.4f), "footstep_player", "swing_axe", "emote_wave");
        player.AddComponent<VisEquipment>().m_isPlayer = true;
        player.transform.Find("Visual").gameObject.AddComponent<Cloth>();

        // The Greydwarf lists its steps the other way round; the Boar has a third, reached at a
        // walk, that the player's own list lacks.
        Creature<Humanoid>("Greydwarf", 40f, new Vector3(0.8f, 1.4f, 0.6f), "footstep_greydwarf", "attack", "taunt")
            .GetComponent<FootStep>().m_effects.Reverse();
        Creature<Humanoid>("Boar", 10f, new Vector3(0.8f, 0.8f, 1.2f), "footstep_boar", "attack")
            .GetComponent<FootStep>().m_effects.Add(new FootStep.StepEffect { m_name = "footstep_boar_trot", m_minSpeed = 1.5f });
        Creature<Humanoid>("ModdedTroll", 600f, new Vector3(2f, 4f, 2f), "footstep_troll", "attack");

        GameObject goblin = Creature<Humanoid>("Goblin", 175f, new Vector3(0.8f, 1.5f, 0.6f), "footstep_goblin", "spear_poke", "spear_throw", "swing_club", "taunt");
        goblin.AddComponent<VisEquipment>();
        var humanoid = goblin.GetComponent<Humanoid>();
        humanoid.m_randomWeapon = new[] { Content("GoblinSpear"), Content("GoblinClub") };
        humanoid.m_randomArmor = new[] { Content("GoblinHelmet") };
        humanoid.m_randomSets = new[] { new Humanoid.ItemSet { m_name = "Warrior", m_items = new[] { Content("GoblinLegband") } } };
        var levels = goblin.AddComponent<LevelEffects>();
        for (int level = 2; level <= 3; level++)
        {
            GameObject look = Body(goblin, "Level" + level, new Vector3(0.9f, 1.6f, 0.7f), false);
            look.SetActive(false);
            levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_enableObject = look });
        }

        Body(Prefab("Rock_4", 0, typeof(ZNetView), typeof(BoxCollider)), "rock", new Vector3(2f, 1.5f, 2f), false);
        Body(Prefab("Cart", 10, typeof(ZNetView), typeof(ZSyncTransform), typeof(Piece), typeof(Rigidbody)), "cart", new Vector3(1.5f, 1f, 2.5f), false);
        Body(Prefab("Pickable_Branch", 0, typeof(ZNetView), typeof(ZSyncTransform), typeof(Pickable)), "branch", new Vector3(1f, 0.1f, 0.1f), false);
        Body(Prefab("CargoCrate", 0, typeof(ZNetView), typeof(ZSyncTransform)), "crate", new Vector3(1f, 1f, 1f), false);
        Body(Prefab("vfx_HitSparks", 0, typeof(ZNetView), typeof(ZSyncTransform), typeof(ParticleSystem)), "sparks", new Vector3(0.2f, 0.2f, 0.2f), false);

        GameObject zone = Prefab("_Zone", 11, typeof(Heightmap), typeof(MeshCollider));
        zone.GetComponent<Heightmap>().m_width = 64;
        zone.GetComponent<MeshCollider>().sharedMesh = new Mesh { name = "terrain", vertices = Mesh.Box(new Vector3(32f, 4f, 32f)) };
        Body(zone, "terrain", new Vector3(64f, 0.1f, 64f), false).layer = 11;
    }
}
