// The host's part, shared by the example and the tests: the smallest scene that the plug-in runs in,
// loading and unloading the plug-in as the loader does, and frames with a key pressed.
using System.Linq;
using BepInEx;
using UnityEngine;

public static class Scene
{
    public static readonly Vector3 ChestPosition = new Vector3(10, 0, 5);
    /// <summary>
    /// The rotation is not the identity, so the tests can tell that a new chest keeps the placed
    /// chest's rotation.
    /// </summary>
    public static readonly Quaternion ChestRotation = new Quaternion(0, 0.70711f, 0, 0.70711f);

    public static Player Player;
    public static GameObject Chest;
    public static GameObject PluginHost;

    public static void Build()
    {
        // The prefabs, the old chest and any earlier plug-in host are all in the scene list, so
        // each one is removed here. The loop walks an array taken beforehand, so removing objects
        // does not disturb it.
        foreach (GameObject left in Object.FindObjectsOfType<GameObject>())
        {
            Object.Destroy(left);
        }
        // New singletons and cleared UI flags undo what an earlier test set, such as chat focus.
        Chat.instance = new Chat();
        Console.m_visible = TextInput.m_visible = InventoryGui.m_visible = Menu.m_visible = false;
        ZNetScene.instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();

        AddChestPrefab("piece_chest_wood", "Wood chest");
        AddChestPrefab("piece_chest", "Reinforced chest");
        AddChestPrefab("piece_chest_blackmetal", "Black metal chest");
        AddItemPrefab("FineWood", "Fine wood");
        AddItemPrefab("Iron", "Iron");
        AddItemPrefab("Wood", "Wood");
        AddItemPrefab("Tar", "Tar");
        AddItemPrefab("BlackMetal", "Black metal");

        // Attach wakes the copy's Container, so Awake gives it a fresh 3 by 2 inventory instead of
        // the prefab's.
        Chest = Place("piece_chest_wood");
        Chest.GetComponent<Container>().GetInventory().AddItem(Item("Wood", 5));
        Chest.GetComponent<Container>().GetInventory().AddItem(Item("Tar", 2));

        Player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = Player;
        Player.m_hovering = Chest;
        Player.m_inventory.AddItem(Item("FineWood", 12));
        Player.m_inventory.AddItem(Item("Iron", 3));
    }

    public static GameObject Place(string prefabName) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(prefabName), ChestPosition, ChestRotation);

    public static ItemDrop.ItemData Item(string prefabName, int stack)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        // The item shares its prefab's SharedData object, so all items of one prefab have one
        // shared name. The tests' Count matches on m_dropPrefab. An unknown prefab name makes
        // GetComponent above throw.
        return new ItemDrop.ItemData
        {
            m_stack = stack,
            m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared,
            m_dropPrefab = prefab
        };
    }

    // The loader adds the class marked [BepInPlugin] as a component to a GameObject of its own.
    public static void LoadPlugin()
    {
        // Single throws unless exactly one type in the plug-in's assembly carries the attribute.
        System.Type type = typeof(ChestUpgradeMod.ChestUpgradePlugin).Assembly.GetTypes()
            .Single(t => t.IsDefined(typeof(BepInPlugin), false));
        PluginHost = new GameObject(type.FullName);
        // The constructor reads the attribute's Name for the logger, then Attach calls Awake.
        PluginHost.AddComponent(type);
    }

    /// <summary>
    /// Destroy does nothing to an object already out of the scene, so a test that unloads and then
    /// runs Dispose unloads only once.
    /// </summary>
    public static void UnloadPlugin() => Object.Destroy(PluginHost);

    // One frame in which the key is down: every object in the scene gets its Update.
    public static void Frame(KeyCode key)
    {
        Input.keyDownThisFrame = key;
        // The objects are gathered before any Update runs, so a chest created during the frame
        // gets no Update in it.
        foreach (GameObject gameObject in Object.FindObjectsOfType<GameObject>())
        {
            gameObject.SendMessage("Update");
        }
        Input.keyDownThisFrame = KeyCode.None;
    }

    private static void AddChestPrefab(string name, string word)
    {
        // For example, "piece_chest_wood" gives "$piece_chest_wood", which Localize turns into
        // "Wood chest" for both Container and Piece.
        string token = "$" + name;
        var prefab = new GameObject(name);
        prefab.AddComponent<Container>().m_name = token;
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Piece>().m_name = token;
        ZNetScene.instance.m_prefabs.Add(prefab);
        Localization.instance.m_words[token] = word;
    }

    private static void AddItemPrefab(string name, string word)
    {
        string token = "$item_" + name.ToLowerInvariant();
        var prefab = new GameObject(name);
        prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = token;
        ObjectDB.instance.m_items.Add(prefab);
        Localization.instance.m_words[token] = word;
    }
}
