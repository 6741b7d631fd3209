// Stand-in for the game's creatures (Character, Humanoid, Player, BaseAI, MonsterAI, Tameable,
// CharacterDrop), written only from what the plugin calls. Plain state: no animation, no combat,
// no pathfinding; movement is a straight walk on the ground plane.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name;
    public float m_health = 100f;
    public Action m_onDeath;

    protected virtual void Awake()
    {
        if (!s_characters.Contains(this))
        {
            s_characters.Add(this);
        }
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public float GetHealth()
    {
        return m_health;
    }

    /// <summary>
    /// Stand-in: sets the health. When it falls to 0 or less from above, m_onDeath runs and then
    /// the creature is removed through its ZNetView (or destroyed locally when it has none).
    /// </summary>
    public void SetHealth(float health)
    {
        bool wasAlive = m_health > 0f;
        m_health = health;
        if (!wasAlive || m_health > 0f)
        {
            return;
        }

        m_onDeath?.Invoke();

        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null)
        {
            nview.Destroy();
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    /// <summary>
    /// Every live character in the scene (a copy, so callers may destroy while iterating).
    /// </summary>
    public static List<Character> GetAllCharacters()
    {
        List<Character> characters = new List<Character>();
        foreach (Character character in s_characters)
        {
            if (character != null)
            {
                characters.Add(character);
            }
        }

        return characters;
    }

    /// <summary>
    /// Appends the live characters standing within the radius of the point.
    /// </summary>
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> result)
    {
        foreach (Character character in s_characters)
        {
            if (character != null && Vector3.Distance(point, character.transform.position) <= radius)
            {
                result.Add(character);
            }
        }
    }
}

public class Humanoid : Character
{
    private const int InventorySlots = 32;

    private Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory(InventorySlots);
    }

    /// <summary>
    /// The creature's own inventory.
    /// </summary>
    public Inventory GetInventory()
    {
        if (m_inventory == null)
        {
            m_inventory = new Inventory(InventorySlots);
        }

        return m_inventory;
    }
}

public class Player : Humanoid
{
    /// <summary>
    /// The local player; the host sets it.
    /// </summary>
    public static Player m_localPlayer;

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (ReferenceEquals(m_localPlayer, this))
        {
            m_localPlayer = null;
        }
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_walkSpeed = 2f;

    /// <summary>
    /// One step of a straight walk toward the point on the ground plane (x, z), at most
    /// m_walkSpeed * dt, never past it. True once the horizontal distance is within dist; the
    /// creature then stands at the point's height.
    /// </summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 position = transform.position;
        float dx = point.x - position.x;
        float dz = point.z - position.z;
        float distance = (float)Math.Sqrt(dx * dx + dz * dz);
        if (distance <= dist)
        {
            return true;
        }

        float step = dt > 0f ? m_walkSpeed * dt : 0f;
        if (step >= distance)
        {
            position.x = point.x;
            position.z = point.z;
            distance = 0f;
        }
        else if (step > 0f)
        {
            position.x += dx / distance * step;
            position.z += dz / distance * step;
            distance -= step;
        }

        bool arrived = distance <= dist;
        if (arrived)
        {
            position.y = point.y;
        }

        transform.position = position;
        return arrived;
    }

    /// <summary>
    /// Movement only happens inside MoveTo calls, so there is nothing left to halt.
    /// </summary>
    public void StopMoving()
    {
    }
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeSearchRange = 5f;
    public float m_consumeRange = 1f;
    public float m_consumeSearchInterval = 10f;

    /// <summary>
    /// Stand-in: the object this creature follows; the host or a test sets it.
    /// </summary>
    public GameObject m_follow;

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }
}

public class Tameable : MonoBehaviour
{
    private const string TamedKey = "tamed";

    public float m_tamingTime;
    public float m_fedDuration;
    public bool m_startsTamed;
    public bool m_commandable;
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();
    public string m_tameText;
    public string m_nameBeforeText;

    private bool m_tamed;

    /// <summary>
    /// Read from the ZDO when there is one (a creature that starts tamed counts as tamed until
    /// its ZDO says otherwise), else from the local state.
    /// </summary>
    public bool IsTamed()
    {
        bool tamedLocally = m_tamed || m_startsTamed;
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
        {
            return nview.GetZDO().GetInt(TamedKey, tamedLocally ? 1 : 0) == 1;
        }

        return tamedLocally;
    }

    /// <summary>
    /// Stand-in: tames the creature, in its ZDO when it has one.
    /// </summary>
    public void Tame()
    {
        m_tamed = true;
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
        {
            nview.GetZDO().Set(TamedKey, 1);
        }
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
    }
}
