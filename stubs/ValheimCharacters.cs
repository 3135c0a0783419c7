// Stand-in for Valheim's characters and what they wear and do: Character, Humanoid, Player,
// ItemDrop and its item data, Attack, VisEquipment, FootStep, ZSyncAnimation, ZSyncTransform,
// LevelEffects, and the component kinds the prefab catalogue tells apart.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = string.Empty;
    public float m_health = 10f;
    protected internal ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null && zdo.GetFloat(ZDOVars.s_health, -1f) < 0f)
            zdo.Set(ZDOVars.s_health, m_health);
    }
}

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = string.Empty;
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop m_unarmedWeapon;

    /// <summary>The weapon in the right hand (the left when the right is empty).</summary>
    protected ItemDrop.ItemData m_rightItem;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public bool m_publicPosition = true;
    /// <summary>Walking speed, metres per second.</summary>
    public float m_walkSpeed = 2f;
    private bool m_blocking;

    private void OnDestroy()
    {
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    public void EquipWeapon(ItemDrop.ItemData item) => m_rightItem = item;

    /// <summary>
    /// The body is empty in this stub, unlike Valheim, where spawning runs the player's spawn
    /// set-up, including the valkyrie arrival when spawnValkyrie is true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
    }

    /// <summary>The game's own input stops while its pause menu is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => Menu.instance == null || !Menu.instance.IsVisible();

    /// <summary>
    /// Only the yaw turns here, by the mouse's x; in Valheim the mouse's y also tilts the player's
    /// look pitch.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y + mouseLook.x, 0f);
    }

    /// <summary>The local player walks with W, attacks with the left button and blocks with the right.</summary>
    private void Update()
    {
        if (this != m_localPlayer)
            return;
        bool input = TakeInput();
        // The mouse's move is read every frame, so a move while input is blocked is gone after it.
        Vector2 look = ZInput.GetMouseDelta();
        SetMouseLook(input ? new Vector2(look.x, 0f) : Vector2.zero);
        ZSyncAnimation sync = GetComponent<ZSyncAnimation>();
        bool walking = input && Input.GetKey(KeyCode.W);
        if (walking)
            transform.position += transform.forward * m_walkSpeed * Time.deltaTime;
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.GetZDO().SetPosition(transform.position);
            m_nview.GetZDO().SetRotation(transform.rotation);
        }
        if (sync == null)
            return;
        sync.SetFloat("forward_speed", walking ? m_walkSpeed : 0f);
        if (input && Input.GetKeyDown(KeyCode.Mouse0) && m_rightItem?.m_shared.m_attack != null)
            sync.SetTrigger(m_rightItem.m_shared.m_attack.m_attackAnimation);
        bool blocking = input && Input.GetKey(KeyCode.Mouse1);
        if (blocking != m_blocking)
            sync.SetBool(Animator.StringToHash("blocking"), blocking);
        m_blocking = blocking;
    }
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public string m_attackAnimation = string.Empty;
    public AttackType m_attackType = AttackType.Horizontal;
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackInterval = 2f;
        }

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket,
        }

        public SharedData m_shared = new SharedData();
        public int m_variant;
        public int m_quality = 1;

        public bool HavePrimaryAttack() => !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);

        public bool HaveSecondaryAttack() => !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
    }

    public ItemData m_itemData = new ItemData();
}

public class VisEquipment : MonoBehaviour
{
    public enum VisSlot { HandLeft, HandRight, BackLeft, BackRight, Chest, Legs, Helmet, Shoulder, Utility, Trinket, Beard, Hair }

    public bool m_isPlayer;
    private ZNetView m_nview;
    private int m_leftItem;
    private int m_rightItem;
    private int m_chestItem;
    private int m_legItem;
    private int m_helmetItem;
    private int m_shoulderItem;
    private int m_utilityItem;
    private string m_trinketItem = string.Empty;
    private int m_leftItemVariant;
    private int m_leftItemQuality;
    private int m_rightItemQuality;
    private int m_shoulderItemVariant;
    private int m_shoulderItemQuality;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        UpdateEquipmentVisuals();
    }

    /// <summary>Reads the worn items from the ZDO when it has one, and shows each.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEquipmentVisuals()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null)
        {
            m_leftItem = zdo.GetInt(ZDOVars.s_leftItem);
            m_rightItem = zdo.GetInt(ZDOVars.s_rightItem);
            m_chestItem = zdo.GetInt(ZDOVars.s_chestItem);
            m_legItem = zdo.GetInt(ZDOVars.s_legItem);
            m_helmetItem = zdo.GetInt(ZDOVars.s_helmetItem);
            m_shoulderItem = zdo.GetInt(ZDOVars.s_shoulderItem);
            m_utilityItem = zdo.GetInt(ZDOVars.s_utilityItem);
        }
        Show("RightHand", m_rightItem);
        Show("LeftHand", m_leftItem);
        Show("Helmet", m_helmetItem);
        Show("Chest", m_chestItem);
        Show("Legs", m_legItem);
        Show("Shoulder", m_shoulderItem);
        Show("Utility", m_utilityItem);
    }

    /// <summary>The item's model, named as the item, under the attach point of its slot.</summary>
    private void Show(string slot, int itemHash)
    {
        GameObject prefab = itemHash != 0 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(itemHash) : null;
        Transform point = transform.Find(slot);
        if (point == null)
        {
            if (prefab == null)
                return;
            point = new GameObject(slot).transform;
            point.SetParent(transform, false);
        }
        Transform shown = point.childCount > 0 ? point.GetChild(0) : null;
        if (shown != null && prefab != null && shown.name == prefab.name)
            return;
        if (shown != null)
            DestroyImmediate(shown.gameObject);
        if (prefab == null)
            return;
        Transform model = prefab.transform.Find("attach") ?? prefab.transform.Find("attach_skin") ?? prefab.transform.Find("model");
        Instantiate(model.gameObject, point, false).name = prefab.name;
    }
}

public class FootStep : MonoBehaviour
{
    [Serializable]
    public class StepEffect
    {
        public string m_name = string.Empty;
        public float m_minSpeed;
    }

    public List<StepEffect> m_effects = new List<StepEffect>();
    /// <summary>The steps this foot played, by effect name, as the host reads them back.</summary>
    public List<string> m_played = new List<string>();
    private float m_distance;
    private Vector3 m_lastPosition;
    private ZNetView m_nview;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("Step", (sender, args) => RPC_Step(sender, (int)args[0], (Vector3)args[1]));
        m_lastPosition = transform.position;
    }

    /// <summary>A step each metre walked, played here and on every peer.</summary>
    private void Update()
    {
        m_distance += Vector3.Distance(transform.position, m_lastPosition);
        float speed = Vector3.Distance(transform.position, m_lastPosition) / Mathf.Max(Time.deltaTime, 1E-4f);
        m_lastPosition = transform.position;
        if (m_distance < 1f)
            return;
        m_distance = 0f;
        int effectIndex = FindBestStepEffect(speed);
        if (effectIndex >= 0)
            m_nview.InvokeRPC(ZNetView.Everybody, "Step", effectIndex, transform.position);
    }

    /// <summary>The fastest step effect the speed reaches.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private int FindBestStepEffect(float speed)
    {
        int best = -1;
        for (int i = 0; i < m_effects.Count; i++)
            if (speed >= m_effects[i].m_minSpeed && (best < 0 || m_effects[i].m_minSpeed >= m_effects[best].m_minSpeed))
                best = i;
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Step(long sender, int effectIndex, Vector3 point)
    {
        m_played.Add(m_effects[effectIndex].m_name);
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    /// <summary>The ZDO keys of a parameter: this base plus the parameter's hash.</summary>
    public const int SyncBase = 438569;

    public bool m_smoothCharacterSpeeds = true;
    public List<string> m_syncBools = new List<string>();
    public List<string> m_syncFloats = new List<string>();
    public List<string> m_syncInts = new List<string>();
    private ZNetView m_nview;
    private Animator m_animator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>(true);
        m_nview?.Register("SetTrigger", (sender, args) => RPC_SetTrigger(sender, (string)args[0]));
    }

    public void SetFloat(string name, float value)
    {
        int hash = Animator.StringToHash(name);
        m_animator?.SetFloat(hash, value);
        m_nview?.GetZDO()?.Set(SyncBase + hash, value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBool(int hash, bool value)
    {
        m_animator?.SetBool(hash, value);
        m_nview?.GetZDO()?.Set(SyncBase + hash, value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTrigger(string name)
    {
        m_nview?.InvokeRPC(ZNetView.Everybody, "SetTrigger", name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetTrigger(long sender, string name)
    {
        m_animator?.SetTrigger(name);
    }
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncRotation = true;
}

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public GameObject m_enableObject;
    }

    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    private Character m_character;

    /// <summary>Switches on the object of that level (level 2 is the first setup).</summary>
    public void SetupLevelVisualization(int level)
    {
        for (int i = 0; i < m_levelSetups.Count; i++)
            m_levelSetups[i].m_enableObject?.SetActive(i == level - 2);
    }
}

/// <summary>
/// This and the component kinds below have empty bodies in this stub, unlike Valheim's, which carry
/// their full game behaviour; here they only serve as types to be told apart.
/// </summary>
public class Piece : MonoBehaviour
{
}

public class TreeBase : MonoBehaviour
{
}

public class Plant : MonoBehaviour
{
}

public class Pickable : MonoBehaviour
{
}

public class Destructible : MonoBehaviour
{
}

public class MineRock : MonoBehaviour
{
}

public class MineRock5 : MonoBehaviour
{
}
