// Stand-in for the game's assembly_valheim.dll, in the global namespace and shaped as the game is
// before the patcher runs: only the members that the patcher looks for, the plugin patches and
// the tests call, each doing the least its name says.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps the game's objects, prefabs and items in plain lists and dictionaries, and several methods
/// below ignore arguments that the game acts on.
/// </summary>
public static class ZLog
{
    public static void LogWarning(object o)
    {
        Console.WriteLine("Warning: " + o);
    }
}

public class ZDO
{
    public long m_uid;
    private readonly int m_prefab;

    public ZDO(long uid, int prefab)
    {
        m_uid = uid;
        m_prefab = prefab;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<long, ZDO> m_objectsByID = new Dictionary<long, ZDO>();
    private long m_nextUid = 1;

    public ZDOMan()
    {
        instance = this;
    }

    public ZDO CreateNewZDO(int prefab)
    {
        var zdo = new ZDO(m_nextUid++, prefab);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(long uid)
    {
        m_objectsByID.TryGetValue(uid, out ZDO zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
    }
}

public class ZNetScene : MonoBehaviour
{
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public GameObject GetPrefab(int hash)
    {
        m_namedPrefabs.TryGetValue(hash, out GameObject prefab);
        return prefab;
    }

    /// <summary>
    /// Builds the object of the ZDO's prefab; a hash with no prefab fails here, as in the game.
    /// </summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        return new GameObject(prefab.name);
    }
}

/// <summary>
/// The stand-in package carries the items themselves instead of their bytes.
/// </summary>
public class ZPackage
{
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData;

    public class ItemData
    {
        public SharedData m_shared;
        public int m_stack;
        public Vector2i m_gridPos;

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class Inventory
{
    private readonly string m_name;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name)
    {
        m_name = name;
    }

    public string GetName()
    {
        return m_name;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        m_inventory.AddRange(pkg.m_items);
    }

    public void Load(ZPackage pkg, bool legacy)
    {
        m_inventory.Clear();
        m_inventory.AddRange(pkg.m_items);
    }

    public bool HaveItem(string name, bool matchWorldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Quality and matchWorldLevel are ignored here, unlike the game, which skips items of another
    /// quality when quality is not negative; stacks of 3 and 5 with the same name give 8 whatever
    /// quality is asked.
    /// </summary>
    public int CountItems(string name, int quality, bool matchWorldLevel)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    /// <summary>
    /// Only name, stack and position are kept, while the game also stores quality, variant, crafter
    /// and durability on the new item.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, int worldLevel, bool pickedUp, int durability)
    {
        var item = new ItemDrop.ItemData
        {
            m_shared = new ItemDrop.ItemData.SharedData { m_name = name },
            m_stack = stack,
            m_gridPos = position
        };
        m_inventory.Add(item);
        return item;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool notify)
    {
        item.m_stack = amount;
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        return true;
    }
}

public class Piece : MonoBehaviour
{
}

public class Player : MonoBehaviour
{
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();

    public void UpdateAvailable(HashSet<string> knownRecipes, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        var available = new List<Piece>();
        foreach (GameObject piecePrefab in m_pieces)
        {
            available.Add(piecePrefab.GetComponent<Piece>());
        }
        m_availablePiecesByCategory.Clear();
        m_availablePiecesByCategory.Add(available);
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
}

public class ObjectDB : MonoBehaviour
{
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        // The game's own set-up of its item and recipe lists is not stood in for.
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_recipes = new List<Recipe>(other.m_recipes);
    }
}

public class StatusEffect : ScriptableObject
{
}

public class SEMan
{
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    /// <summary>
    /// The extra arguments are ignored and the effect is appended each time, so adding one twice
    /// leaves two entries.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime, int itemLevel, float skillLevel, int worldLevel)
    {
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }
}

public static class Version
{
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
}

public class PlayerProfile
{
    public class PlayerStats
    {
        public HashSet<string> m_knownCommands = new HashSet<string>();
    }
}
