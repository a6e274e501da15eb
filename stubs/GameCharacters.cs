// Stand-in for the game's characters and what they carry (Character, Humanoid, Player, HitData,
// ItemDrop, Inventory, SEMan, StatusEffect, EffectList, Attack, Projectile), which can't be had here.
// Damage reaches the owner of the target: Character.Damage runs RPC_Damage here when this client owns
// the character, which lowers its health, calls OnDamaged and, when the health is gone, OnDeath.
// The player's state is held in plain fields that a caller can set.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum Biome { Meadows, BlackForest, Swamp, Mountain, Plains, Ocean }

public class HitData
{
    public float m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    private Character m_attacker;

    /// <summary>
    /// In the game m_damage holds several damage types and this total sums them; in this stub it is
    /// one float returned as it is.
    /// </summary>
    public float GetTotalDamage() => m_damage;

    public void SetAttacker(Character attacker) => m_attacker = attacker;

    public bool HaveAttacker() => m_attacker != null;

    public Character GetAttacker() => m_attacker;
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public int m_level = 1;
    public float m_health = 100f;
    public Vector3 m_lastGroundPoint;
    public Vector3 m_lastGroundNormal = Vector3.up;
    private ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public int GetLevel() => m_level;

    public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;

    /// <summary>
    /// The game takes the centre of the character's collider; this stub uses a point one unit above
    /// the transform's position.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview.IsOwner())
        {
            RPC_Damage(ZDOMan.instance.GetMyID(), hit);
        }
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_health <= 0f)
        {
            return;
        }
        m_health -= hit.GetTotalDamage();
        OnDamaged(hit);
        if (m_health <= 0f)
        {
            OnDeath();
        }
    }

    /// <summary>
    /// Health set outright, as the game does outside of a hit; none left is death.
    /// </summary>
    public void SetHealth(float health)
    {
        m_health = health;
        if (m_health <= 0f)
        {
            OnDeath();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDamaged(HitData hit)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_nview.Destroy();
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    private readonly Inventory m_inventory = new Inventory();

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDamaged(HitData hit)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        return inventory.RemoveItem(item, amount);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public EffectList m_skillLevelupEffects = new EffectList { m_name = "level up" };
    public SEMan m_seman = new SEMan();
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    private Transform m_head;
    private string m_playerName = "";

    public bool m_swimming, m_sneaking, m_crouching, m_sitting, m_safeInHome, m_pvp, m_running;
    public bool m_inBed, m_sleeping, m_encumbered, m_inShelter, m_inInterior, m_placeMode;
    public Biome m_currentBiome = Biome.Meadows;

    protected override void Awake()
    {
        base.Awake();
        m_head = new GameObject("Head").transform;
        m_head.parent = transform;
    }

    public string GetPlayerName() => m_playerName;

    public void SetPlayerName(string name) => m_playerName = name;

    public bool IsSwimming() => m_swimming;
    public bool IsSneaking() => m_sneaking;
    public bool IsCrouching() => m_crouching;
    public bool IsSitting() => m_sitting;
    public bool IsSafeInHome() => m_safeInHome;
    public bool IsPVPEnabled() => m_pvp;
    public bool IsRunning() => m_running;
    public bool InBed() => m_inBed;
    public bool IsEncumbered() => m_encumbered;
    public bool InShelter() => m_inShelter;
    public bool InInterior() => m_inInterior;
    public bool InPlaceMode() => m_placeMode;
    public Biome GetCurrentBiome() => m_currentBiome;

    /// <summary>
    /// The game counts some of its own events in the profile's statistics.
    /// </summary>
    private void CountStat(string stat)
    {
        if (this == m_localPlayer && Game.instance)
        {
            Game.instance.GetPlayerProfile().m_playerStats.Add(stat);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        CountStat("Deaths");
    }

    /// <summary>
    /// Refused (false) while the power cools down or with none; a use also ends with false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower()
    {
        if (m_guardianPowerCooldown > 0f || m_guardianSE == null)
        {
            return false;
        }
        m_seman.AddStatusEffect(m_guardianSE);
        m_guardianPowerCooldown = 1200f;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable != null)
        {
            interactable.Interact(this, hold, alt);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        return inventory.RemoveItem(item, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece)
    {
        if (!m_placeMode || piece == null)
        {
            return false;
        }
        CountStat("Builds");
        return true;
    }

    /// <summary>
    /// Refused while encumbered.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_encumbered)
        {
            return false;
        }
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnJump()
    {
        CountStat("Jumps");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSleeping(bool sleep)
    {
        m_sleeping = sleep;
    }
}

public class ItemDrop
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public string m_crafterName = "";
    }

    public class SharedData
    {
        public string m_name = "";
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// A new item of the name, as crafting makes it with the crafter's name.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp)
    {
        ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = stack, m_crafterName = crafterName };
        item.m_shared.m_name = name;
        m_inventory.Add(item);
        if (crafterName?.Length > 0 && Game.instance)
        {
            Game.instance.GetPlayerProfile().m_playerStats.Add("Crafts");
        }
        return item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item))
        {
            return false;
        }
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount <= 0 || item.m_stack < amount)
        {
            return false;
        }
        item.m_stack -= amount;
        if (item.m_stack == 0)
        {
            m_inventory.Remove(item);
        }
        return true;
    }
}

public class StatusEffect
{
    public string m_name = "";
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void AddStatusEffect(StatusEffect statusEffect) => m_statusEffects.Add(statusEffect);
}

/// <summary>
/// No rendering: creating an effect writes a line.
/// </summary>
public class EffectList
{
    public string m_name = "";

    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale)
    {
        System.Console.WriteLine($"[Effect] {m_name} at {basePos}");
    }
}

public class Attack
{
    public int m_projectiles = 1;
    private readonly Humanoid m_character;
    private readonly ItemDrop.ItemData m_weapon;
    private readonly ItemDrop.ItemData m_ammoItem;

    public Attack(Humanoid character, ItemDrop.ItemData weapon, ItemDrop.ItemData ammoItem)
    {
        m_character = character;
        m_weapon = weapon;
        m_ammoItem = ammoItem;
    }

    /// <summary>
    /// Fires m_projectiles projectiles for one piece of ammunition.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst()
    {
        if (m_ammoItem != null)
        {
            m_character.GetInventory().RemoveItem(m_ammoItem, 1);
        }
        for (int i = 0; i < m_projectiles; i++)
        {
            Projectile projectile = new GameObject(m_weapon.m_shared.m_name + " projectile").AddComponent<Projectile>();
            projectile.Setup(m_character, m_ammoItem);
        }
    }
}

public class Projectile : MonoBehaviour
{
    public GameObject m_spawnOnHit;
    private Character m_owner;
    private ItemDrop.ItemData m_spawnItem;

    public void Setup(Character owner, ItemDrop.ItemData item)
    {
        m_owner = owner;
        m_spawnItem = item;
    }

    public static GameObject FindHitObject(Collider collider) => collider.gameObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint)
    {
        // The game's hit damages what it struck and spawns m_spawnOnHit; this stub only destroys
        // the projectile, so neither the target nor m_spawnOnHit is touched.
        UnityEngine.Object.Destroy(gameObject);
    }
}
