// Stand-in for the game's own classes (global namespace), with only the members that the plug-in,
// the example and the tests call. No networking, rendering or UI: the host's part sets the state.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "$piece_chest";
    public int m_width = 3;
    public int m_height = 2;
    public bool m_inUse;
    private Inventory m_inventory;

    // Each placed chest gets its own inventory of its prefab's size.
    private void Awake() => m_inventory = new Inventory(m_width, m_height);

    // Not inlined, so that a Harmony patch always takes effect.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name);

    public bool IsInUse() => m_inUse;

    public Inventory GetInventory() => m_inventory;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    public Inventory(int width, int height) => m_slots = width * height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    // One item a slot; false when no slot is free.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (m_inventory.Count >= m_slots)
        {
            return false;
        }
        m_inventory.Add(item);
        return true;
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
    }

    public void RemoveAll() => m_inventory.Clear();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
    }

    public class SharedData
    {
        public string m_name = "";
    }

    // Puts the item into the world at that position, as a copy of its drop prefab.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject dropped = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = dropped.GetComponent<ItemDrop>();
        drop.m_itemData = item;
        item.m_stack = amount;
        return drop;
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public EffectList m_placeEffect = new EffectList();
}

// Effects are sound and particles: the stand-in makes none.
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID triggerId) =>
        Array.Empty<GameObject>();
}

public struct ZDOID { }

// Single player: the object is valid while it is in the scene, and this client owns it.
public class ZNetView : MonoBehaviour
{
    public bool IsValid() => GameObject.scene.Contains(gameObject);

    public void ClaimOwnership() { }
}

public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);

    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name) => m_items.Find(p => p.name == name);
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public Inventory m_inventory = new Inventory(8, 4);
    public GameObject m_hovering;
    public long m_playerID;

    public long GetPlayerID() => m_playerID;

    public Inventory GetInventory() => m_inventory;

    public GameObject GetHoverObject() => m_hovering;

    public void Message(MessageHud.MessageType type, string msg) => System.Console.WriteLine($"[{type}] {msg}");
}

// A ward: inside its radius, only the players it permits may open or change what stands there.
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32;
    public List<long> m_permitted = new List<long>();

    public static bool CheckAccess(Vector3 point) => Array.TrueForAll(FindObjectsOfType<PrivateArea>(), area =>
        area.m_permitted.Contains(Player.m_localPlayer.GetPlayerID()) || Vector3.Distance(area.transform.position, point) > area.m_radius);
}

public class MessageHud
{
    public enum MessageType
    {
        Center
    }
}

public class Chat
{
    public static Chat instance;
    public bool m_focused;

    public bool HasFocus() => m_focused;
}

public class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class InventoryGui
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Menu
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) =>
        gameObject.name.EndsWith("(Clone)") ? gameObject.name[..^"(Clone)".Length] : gameObject.name;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    public Dictionary<string, string> m_words = new Dictionary<string, string>();

    // Turns each $token it knows into its word, and leaves the others as they are.
    public string Localize(string text) =>
        Regex.Replace(text, @"\$\w+", m => m_words.TryGetValue(m.Value, out string word) ? word : m.Value);
}
