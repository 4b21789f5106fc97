// Stand-in for the game's assembly: only what the mod, the example and the tests call. What src/Patches.cs
// patches is kept from inlining.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class Attack
{
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    /// <summary>Fires the trigger at once, as the game's animation event would.</summary>
    internal bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        OnAttackTrigger();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAttackTrigger() { }
}

public class Character : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => BlockAttack(hit, hit.GetAttacker());

    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;
}

public class Humanoid : Character
{
    public EffectList m_perfectBlockEffect = new EffectList();
    /// <summary>Seconds since the block began; below 0 while not blocking.</summary>
    public float m_blockTimer = -1f;
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;

    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) m_leftItem = item;
        else m_rightItem = item;
        return true;
    }

    public void UnequipAllItems() => m_rightItem = m_leftItem = null;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    protected ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public bool StartAttack(Character target, bool secondaryAttack) => GetCurrentWeapon() != null && new Attack().Start(this, GetCurrentWeapon());

    /// <summary>A block that began less than 0.25 s before the hit is perfect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        if (m_blockTimer < 0f) return false;
        if (m_blockTimer < 0.25f) m_perfectBlockEffect.Create(transform.position, Quaternion.identity);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}

public class HitData
{
    public Vector3 m_point;
    public Skills.SkillType m_skill;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
}

public class Skills
{
    public enum SkillType
    {
        Swords = 1,
        Clubs = 3,
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public enum ItemType
        {
            OneHandedWeapon = 3,
            Shield = 5,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name;
            public string m_description;
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public Sprite[] m_icons = new Sprite[0];
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
        }
    }
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) =>
        Array.ConvertAll(m_effectPrefabs, d => UnityEngine.Object.Instantiate(d.m_prefab, basePos, baseRot));

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0L;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc(bool server) => instance = this;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);

    /// <summary>With no network, this peer's handlers get every call.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // In this stub the target peer ID is ignored and each handler gets 0 as the sender, unlike
        // the game, whose routed calls are delivered by peer ID and pass the caller's peer ID
        // along.
        if (m_functions.TryGetValue(methodName, out Action<long, object[]> f)) f(0L, parameters);
    }
}
