// Stand-in for the game's networked objects (ZDOID, ZDO, ZDOMan, ZNetView, ZNetScene), which can't be
// had here: ids and owners only. ZDOMan knows this client's id; a ZNetView holds the ZDO of its
// object. No network: a test or host plays the other clients' part by changing an owner and by
// calling ZDOMan.HandleDestroyedZDO when another client destroys an object.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public readonly record struct ZDOID(long UserID, uint ID);

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;

    public ZDO(ZDOID uid, long owner)
    {
        m_uid = uid;
        m_owner = owner;
    }

    public bool IsOwner() => m_owner == ZDOMan.instance.GetMyID();

    public bool HasOwner() => m_owner != 0;

    public long GetOwner() => m_owner;

    public void SetOwner(long owner) => m_owner = owner;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_myid;
    private uint m_nextID = 1;
    private readonly Dictionary<ZDOID, ZNetView> m_views = new Dictionary<ZDOID, ZNetView>();

    public ZDOMan(long myid)
    {
        m_myid = myid;
        instance = this;
    }

    public long GetMyID() => m_myid;

    public ZDO CreateNewZDO(ZNetView view)
    {
        ZDO zdo = new ZDO(new ZDOID(m_myid, m_nextID++), m_myid);
        m_views[zdo.m_uid] = view;
        return zdo;
    }

    /// <summary>
    /// Another client destroyed the object: its copy here goes too.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        if (m_views.Remove(uid, out ZNetView view) && view)
        {
            view.Destroy();
        }
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO(this);
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void Destroy()
    {
        m_zdo = null;
        UnityEngine.Object.Destroy(gameObject);
    }
}

public static class ZNetScene
{
    /// <summary>
    /// A networked object as the game makes it from a prefab: its ZNetView first, then the
    /// component, on a GameObject named "prefab(Clone)".
    /// </summary>
    public static T Spawn<T>(string prefab) where T : Component
    {
        GameObject go = new GameObject(prefab + "(Clone)");
        go.AddComponent<ZNetView>();
        return go.AddComponent<T>();
    }
}
