// Stand-in for the game's world objects (TreeBase, TreeLog, WearNTear, Piece, Destructible,
// MineRock, MineRock5, Raven, Ship, Vagon, Door, Hoverable, Interactable), which can't be had here.
// Damage(hit) runs the object's RPC_Damage (MineRock5: DamageArea) here when this client owns it;
// otherwise the owner applies it elsewhere and nothing changes here. Each RPC_Damage has the shape
// that the plug-in's transpilers look for.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 60f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview.IsOwner())
        {
            RPC_Damage(ZDOMan.instance.GetMyID(), hit);
        }
    }

    /// <summary>
    /// Shakes after each hit; the tree that falls spawns its log and goes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_health <= 0f)
        {
            return;
        }
        m_health -= hit.GetTotalDamage();
        Shake();
        if (m_health <= 0f)
        {
            SpawnLog(hit.m_dir);
            m_nview.Destroy();
        }
    }

    private void Shake()
    {
        // The shake is an animation: nothing to show here.
    }

    private void SpawnLog(Vector3 hitDir)
    {
        ZNetScene.Spawn<TreeLog>(name.Replace("(Clone)", "") + "_log").transform.position = transform.position;
    }
}

/// <summary>
/// Every hit that damages the log shows the hit effect; the one that breaks it then destroys it.
/// </summary>
public class TreeLog : MonoBehaviour
{
    public float m_health = 40f;
    public EffectList m_hitEffect = new EffectList { m_name = "hit" };
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview.IsOwner())
        {
            RPC_Damage(ZDOMan.instance.GetMyID(), hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_health <= 0f)
        {
            return;
        }
        m_health -= hit.GetTotalDamage();
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform, 1f);
        if (m_health <= 0f)
        {
            Destroy(hit);
        }
    }

    private void Destroy(HitData hit)
    {
        m_nview.Destroy();
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 20f;
    public EffectList m_hitEffect = new EffectList { m_name = "hit" };
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview.IsOwner())
        {
            RPC_Damage(ZDOMan.instance.GetMyID(), hit);
        }
    }

    /// <summary>
    /// As TreeLog: the hit effect on every damaging hit, then Destroy on the hit that breaks it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_health <= 0f)
        {
            return;
        }
        m_health -= hit.GetTotalDamage();
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform, 1f);
        if (m_health <= 0f)
        {
            Destroy(hit);
        }
    }

    private void Destroy(HitData hit)
    {
        m_nview.Destroy();
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>
/// A building piece; its Piece, when it has one, is added before it.
/// </summary>
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview.IsOwner())
        {
            RPC_Damage(ZDOMan.instance.GetMyID(), hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        float damage = hit.GetTotalDamage();
        if (damage <= 0f || m_health <= 0f)
        {
            return;
        }
        ApplyDamage(damage);
        if (m_health <= 0f)
        {
            Destroy();
        }
    }

    private bool ApplyDamage(float damage)
    {
        m_health -= damage;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy()
    {
        m_nview.Destroy();
    }
}

/// <summary>
/// A rock that is mined out when its health is gone.
/// </summary>
public class MineRock5 : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 100f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview.IsOwner())
        {
            DamageArea(0, hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (m_health <= 0f)
        {
            return false;
        }
        m_health -= hit.GetTotalDamage();
        SaveHealth();
        if (m_health > 0f)
        {
            return false;
        }
        m_nview.Destroy();
        return true;
    }

    public void SaveHealth()
    {
        // The health lives in m_health: nothing else to save here.
    }
}

public class MineRock : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 50f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}

/// <summary>
/// A raven that flies off when hit.
/// </summary>
public class Raven : MonoBehaviour
{
    public string m_name = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class Ship : MonoBehaviour
{
    private readonly List<Player> m_players = new List<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider collider)
    {
        Player player = collider.gameObject.GetComponentInParent<Player>();
        if (player != null && !m_players.Contains(player))
        {
            m_players.Add(player);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerExit(Collider collider)
    {
        m_players.Remove(collider.gameObject.GetComponentInParent<Player>());
    }

    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);
}

/// <summary>
/// A cart that one character at a time pulls.
/// </summary>
public class Vagon : MonoBehaviour
{
    private Character m_attachedTo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachTo(Character character)
    {
        m_attachedTo = character;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Detach()
    {
        m_attachedTo = null;
    }

    public bool IsAttached(Character character) => m_attachedTo != null && m_attachedTo == character;
}

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public bool m_open;

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        m_open = !m_open;
        return true;
    }
}
