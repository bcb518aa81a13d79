/*
 * Lets the local player turn a hovered wood or reinforced chest into the next chest tier by
 * pressing a configured key and paying configured materials, carrying the chest's contents over to
 * the new one. Awake binds the settings, fills a table that maps each upgradable chest prefab name
 * to its target prefab and material list, and applies the Harmony patches. The hover-text patch
 * and the key path in Update both look up that table through GetRecipeFor and count materials
 * through CountItem and Matches. The key path checks every material before it removes any, and
 * only then swaps the chest in UpgradeChest. Item names are localized through a Localization
 * instance that is found by reflection once and then cached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ChestUpgradeMod
{
    /// <summary>
    /// The GUID also names the Harmony instance, so UnpatchSelf in OnDestroy removes only the
    /// patches applied under this ID.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class ChestUpgradePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "beldatia.valheim.chestupgrade";
        public const string PluginName = "ChestUpgrade";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// These are the keys of the Upgrades table. GetRecipeFor compares them with the prefab
        /// name of the container's game object.
        /// </summary>
        private const string WoodChest = "piece_chest_wood";
        private const string ReinforcedChest = "piece_chest";
        private const string BlackMetalChest = "piece_chest_blackmetal";

        /// <summary>
        /// Log is set in Awake. The static helpers that log depend on Awake having run first.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Maps a current chest prefab name to its recipe. The black metal chest has no entry, so
        /// GetRecipeFor returns null for it, and both the hover text and the key path treat that as
        /// "no further upgrade".
        /// </summary>
        private static readonly Dictionary<string, UpgradeRecipe> Upgrades = new Dictionary<string, UpgradeRecipe>();
        /// <summary>
        /// Only successful lookups are stored here, so an item name that cannot be resolved is
        /// looked up again on every call.
        /// </summary>
        private static readonly Dictionary<string, string> SharedNameCache = new Dictionary<string, string>();

        private static ConfigEntry<KeyCode> _upgradeKey;
        private static ConfigEntry<bool> _showHoverText;
        private static ConfigEntry<string> _tier1Requirements;
        private static ConfigEntry<string> _tier2Requirements;

        private Harmony _harmony;

        private class UpgradeRequirement
        {
            public string ItemPrefabName;
            public int Amount;
        }

        private class UpgradeRecipe
        {
            public string NextPrefabName;
            public List<UpgradeRequirement> Requirements;
        }

        /// <summary>
        /// The four config entries must be bound before BuildUpgradeTable runs, because it reads
        /// their values.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            _upgradeKey = Config.Bind(
                "General",
                "UpgradeKey",
                KeyCode.U,
                "Key to press while looking at a chest to upgrade it.");

            _showHoverText = Config.Bind(
                "General",
                "ShowHoverText",
                true,
                "Show the upgrade key and the required materials on the chest hover text.");

            _tier1Requirements = Config.Bind(
                "Requirements",
                "WoodToReinforced",
                "FineWood:10,Iron:2",
                "Materials to upgrade Wood Chest -> Reinforced Chest. " +
                "Format: ItemPrefabName:Amount,ItemPrefabName:Amount");

            _tier2Requirements = Config.Bind(
                "Requirements",
                "ReinforcedToBlackMetal",
                "Wood:10,Tar:2,BlackMetal:6",
                "Materials to upgrade Reinforced Chest -> Black Metal Chest. " +
                "Format: ItemPrefabName:Amount,ItemPrefabName:Amount");

            // Editing either requirement setting while the game runs rebuilds the table in place,
            // so the new costs apply without a restart.
            _tier1Requirements.SettingChanged += (s, e) => BuildUpgradeTable();
            _tier2Requirements.SettingChanged += (s, e) => BuildUpgradeTable();

            BuildUpgradeTable();

            _harmony = new Harmony(PluginGUID);
            // PatchAll finds the nested Container_GetHoverText_Patch class through its
            // HarmonyPatch attribute.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded. Upgrade key: {_upgradeKey.Value}");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Clears the table and writes both entries again from the current setting strings.
        /// </summary>
        private static void BuildUpgradeTable()
        {
            Upgrades.Clear();

            Upgrades[WoodChest] = new UpgradeRecipe
            {
                NextPrefabName = ReinforcedChest,
                Requirements = ParseRequirements(_tier1Requirements.Value)
            };

            Upgrades[ReinforcedChest] = new UpgradeRecipe
            {
                NextPrefabName = BlackMetalChest,
                Requirements = ParseRequirements(_tier2Requirements.Value)
            };
        }

        /// <summary>
        /// Example: "FineWood:10,Iron:2" gives FineWood×10 and Iron×2. An entry without exactly one
        /// colon, such as "Iron" or "A:1:2", is skipped. So is one whose amount is not an integer,
        /// such as "Iron:x". Spaces around names and amounts are trimmed. A null or empty string
        /// gives an empty list, and an empty list makes the upgrade free. Duplicate names become
        /// separate requirements.
        /// </summary>
        private static List<UpgradeRequirement> ParseRequirements(string raw)
        {
            var list = new List<UpgradeRequirement>();
            if (string.IsNullOrEmpty(raw))
            {
                return list;
            }

            foreach (string entry in raw.Split(','))
            {
                string[] kv = entry.Split(':');
                if (kv.Length != 2)
                {
                    continue;
                }

                if (!int.TryParse(kv[1].Trim(), out int amount))
                {
                    continue;
                }

                list.Add(new UpgradeRequirement
                {
                    ItemPrefabName = kv[0].Trim(),
                    Amount = amount
                });
            }

            return list;
        }

        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        private static class Container_GetHoverText_Patch
        {
            /// <summary>
            /// Appends an upgrade line and one line per material to the game's hover text. The text
            /// is left unchanged if the option is off, there is no local player, the network view
            /// is missing or invalid, the chest has no recipe, or the target prefab cannot be
            /// found.
            /// </summary>
            private static void Postfix(Container __instance, ref string __result)
            {
                if (!_showHoverText.Value)
                {
                    return;
                }

                if (Player.m_localPlayer == null)
                {
                    return;
                }

                var znet = __instance.GetComponent<ZNetView>();
                if (znet == null || !znet.IsValid())
                {
                    return;
                }

                UpgradeRecipe recipe = GetRecipeFor(__instance);
                if (recipe == null)
                {
                    return;
                }

                // ZNetScene.instance is checked here because hover text can be requested while the
                // scene is not ready. The key path does not check it.
                GameObject nextPrefab = (ZNetScene.instance != null)
                    ? ZNetScene.instance.GetPrefab(recipe.NextPrefabName)
                    : null;
                if (nextPrefab == null)
                {
                    return;
                }

                // Falls back to the raw prefab name when the target has no Piece component or the
                // Piece has an empty name.
                string nextDisplayName = recipe.NextPrefabName;
                var nextPiece = nextPrefab.GetComponent<Piece>();
                if (nextPiece != null && !string.IsNullOrEmpty(nextPiece.m_name))
                {
                    nextDisplayName = TryLocalize(nextPiece.m_name);
                }

                Inventory playerInv = Player.m_localPlayer.GetInventory();

                var sb = new StringBuilder(__result);
                // With the default key this produces "[U] Upgrade to" followed by the localized
                // target name, with the key shown in bold yellow.
                sb.Append("\n[<color=yellow><b>")
                    .Append(_upgradeKey.Value)
                    .Append("</b></color>] Upgrade to ")
                    .Append(nextDisplayName);

                foreach (UpgradeRequirement req in recipe.Requirements)
                {
                    int have = CountItem(playerInv, req.ItemPrefabName);
                    // Example: with 7 FineWood against a cost of 10, the line reads "7/10" in red.
                    // With 10 or more it turns green.
                    string color = have >= req.Amount ? "#00ff00" : "#ff5555";
                    sb.Append("\n  <color=").Append(color).Append(">")
                        .Append(GetItemDisplayName(req.ItemPrefabName))
                        .Append(" ")
                        .Append(have)
                        .Append("/")
                        .Append(req.Amount)
                        .Append("</color>");
                }

                __result = sb.ToString();
            }
        }

        /// <summary>
        /// GetKeyDown is true only on the frame the key goes down, so holding the key triggers one
        /// attempt.
        /// </summary>
        private void Update()
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            if (!Input.GetKeyDown(_upgradeKey.Value))
            {
                return;
            }

            // Keeps the key from upgrading a chest while the player is typing in chat, the console
            // or a text field, or has the inventory or menu open.
            if (IsUiBlocking())
            {
                return;
            }

            TryUpgradeHoveredChest();
        }

        /// <summary>
        /// Returns true if any one of chat focus, console, text input, inventory or menu is active.
        /// </summary>
        private static bool IsUiBlocking()
        {
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return true;
            }
            if (Console.IsVisible())
            {
                return true;
            }
            if (TextInput.IsVisible())
            {
                return true;
            }
            if (InventoryGui.IsVisible())
            {
                return true;
            }
            if (Menu.IsVisible())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Refuses the upgrade if there is no hovered object, no container, no ward access, no
        /// recipe, the chest is in use, or the target prefab is missing. Only after all that does
        /// it check materials.
        /// </summary>
        private void TryUpgradeHoveredChest()
        {
            Player player = Player.m_localPlayer;
            GameObject hovered = player.GetHoverObject();
            if (hovered == null)
            {
                return;
            }

            // Searches parent objects too, so a hit on a child part of a chest still finds its
            // Container.
            Container container = hovered.GetComponentInParent<Container>();
            if (container == null)
            {
                return;
            }

            // A chest inside a ward that does not permit this player cannot be replaced, just as it
            // cannot be opened.
            if (!PrivateArea.CheckAccess(container.transform.position))
            {
                player.Message(MessageHud.MessageType.Center, "That chest is protected by a ward.");
                return;
            }

            UpgradeRecipe recipe = GetRecipeFor(container);
            if (recipe == null)
            {
                player.Message(MessageHud.MessageType.Center, "This chest cannot be upgraded further.");
                return;
            }

            // Blocks the swap while the chest is in use, so its inventory is not replaced during
            // that time.
            if (container.IsInUse())
            {
                player.Message(MessageHud.MessageType.Center, "That chest is in use.");
                return;
            }

            GameObject nextPrefab = ZNetScene.instance.GetPrefab(recipe.NextPrefabName);
            if (nextPrefab == null)
            {
                Log.LogError($"Upgrade target prefab '{recipe.NextPrefabName}' was not found in ZNetScene.");
                player.Message(MessageHud.MessageType.Center, "Upgrade failed: target chest prefab missing.");
                return;
            }

            Inventory playerInv = player.GetInventory();

            // All requirements are checked before anything is taken. A shortfall in a later
            // material therefore leaves the earlier ones in the inventory.
            foreach (UpgradeRequirement req in recipe.Requirements)
            {
                int have = CountItem(playerInv, req.ItemPrefabName);
                if (have < req.Amount)
                {
                    player.Message(MessageHud.MessageType.Center,
                        $"Missing {GetItemDisplayName(req.ItemPrefabName)} ({have}/{req.Amount})");
                    return;
                }
            }

            // Each RemoveItem call can take from several stacks until that requirement's amount is
            // met.
            foreach (UpgradeRequirement req in recipe.Requirements)
            {
                RemoveItem(playerInv, req.ItemPrefabName, req.Amount);
            }

            UpgradeChest(container, nextPrefab);
        }

        /// <summary>
        /// Returns null for a null container or for any prefab name not in the table, such as the
        /// black metal chest or non-chest containers.
        /// </summary>
        private static UpgradeRecipe GetRecipeFor(Container container)
        {
            if (container == null)
            {
                return null;
            }

            string prefabName = Utils.GetPrefabName(container.gameObject);
            return Upgrades.TryGetValue(prefabName, out UpgradeRecipe recipe) ? recipe : null;
        }

        /// <summary>
        /// Takes ownership of the old chest, copies its item list, empties it and destroys it. It
        /// then spawns the next prefab at the same position and rotation and moves the copied items
        /// into it.
        /// </summary>
        private void UpgradeChest(Container oldContainer, GameObject nextPrefab)
        {
            ZNetView znetView = oldContainer.GetComponent<ZNetView>();
            if (znetView == null || !znetView.IsValid())
            {
                Log.LogError("Old chest has no valid ZNetView, aborting upgrade.");
                return;
            }

            znetView.ClaimOwnership();

            Vector3 position = oldContainer.transform.position;
            Quaternion rotation = oldContainer.transform.rotation;

            Inventory oldInventory = oldContainer.GetInventory();
            // The items are copied into a new list before RemoveAll, so the references stay
            // available to refill the new chest.
            var items = new List<ItemDrop.ItemData>(oldInventory.GetAllItems());

            oldInventory.RemoveAll();

            ZNetScene.instance.Destroy(oldContainer.gameObject);

            GameObject newObject = UnityEngine.Object.Instantiate(nextPrefab, position, rotation);

            Container newContainer = newObject.GetComponent<Container>();
            if (newContainer == null)
            {
                Log.LogError("Upgraded prefab has no Container component, aborting upgrade.");
                ZNetScene.instance.Destroy(newObject);
                return;
            }

            Piece newPiece = newObject.GetComponent<Piece>();
            if (newPiece != null && newPiece.m_placeEffect != null)
            {
                // Plays the new piece's placement effect at the chest position, if it has one.
                newPiece.m_placeEffect.Create(position, rotation, null, 1f, -1, default(ZDOID));
            }

            Inventory newInventory = newContainer.GetInventory();
            foreach (ItemDrop.ItemData item in items)
            {
                // Any item the new inventory will not accept is dropped as a full stack one unit
                // above the chest position.
                if (!newInventory.AddItem(item))
                {
                    ItemDrop.DropItem(item, item.m_stack, position + Vector3.up, rotation);
                }
            }

            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Chest upgraded!");
        }

        /// <summary>
        /// Resolves a prefab name such as "Iron" to the shared item name stored on its ItemDrop.
        /// Returns null while ObjectDB is not ready or if no such item prefab exists.
        /// </summary>
        private static string GetSharedName(string itemPrefabName)
        {
            if (SharedNameCache.TryGetValue(itemPrefabName, out string cached))
            {
                return cached;
            }

            if (ObjectDB.instance == null)
            {
                return null;
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemPrefabName);
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            string name = itemDrop != null ? itemDrop.m_itemData.m_shared.m_name : null;

            if (name != null)
            {
                SharedNameCache[itemPrefabName] = name;
            }

            return name;
        }

        /// <summary>
        /// Returns a human-readable item name (e.g. "Iron Ore" instead of
        /// "$item_ironore"), falling back to the raw prefab name.
        /// </summary>
        internal static string GetItemDisplayName(string itemPrefabName)
        {
            // Uses the shared name, or the prefab name if none was found, and then passes it
            // through TryLocalize. That function returns its input when no localizer is available.
            return TryLocalize(GetSharedName(itemPrefabName) ?? itemPrefabName);
        }

        /// <summary>
        /// Filled by the first TryLocalize call and reused afterwards.
        /// </summary>
        private static MethodInfo _localizeMethod;
        private static object _localizationInstance;
        /// <summary>
        /// Set before the scan runs, so the scan happens once even if it throws or finds nothing.
        /// After a failed scan, every call returns its text unchanged.
        /// </summary>
        private static bool _localizationChecked;

        internal static string TryLocalize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            if (!_localizationChecked)
            {
                _localizationChecked = true;

                // Scan all currently-loaded assemblies for the Localization type.
                try
                {
                    // Picks the first loaded assembly that has a type named Localization with a
                    // public static "instance" and a Localize(string) method.
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type type = assembly.GetType("Localization");
                        if (type == null)
                        {
                            continue;
                        }

                        // The "instance" property is tried first, and the field of the same name
                        // is tried only when the property is absent or null.
                        object instance =
                            type.GetProperty("instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                            ?? type.GetField("instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                        if (instance == null)
                        {
                            continue;
                        }

                        MethodInfo method = type.GetMethod("Localize", new[] { typeof(string) });
                        if (method == null)
                        {
                            continue;
                        }

                        _localizationInstance = instance;
                        _localizeMethod = method;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Could not hook into Localization, names will show as raw tokens: " + ex.Message);
                }
            }

            if (_localizeMethod == null || _localizationInstance == null)
            {
                return text;
            }

            // If Invoke throws, the text is returned unlocalized rather than breaking the hover
            // text or the message.
            try
            {
                return (string)_localizeMethod.Invoke(_localizationInstance, new object[] { text });
            }
            catch
            {
                return text;
            }
        }

        /// <summary>
        /// An item matches if its drop prefab has the given name, or else if its shared name equals
        /// sharedName. When sharedName is null, only the prefab-name test can succeed.
        /// </summary>
        private static bool Matches(ItemDrop.ItemData item, string itemPrefabName, string sharedName)
        {
            if (item?.m_shared == null)
            {
                return false;
            }

            if (item.m_dropPrefab != null && item.m_dropPrefab.name == itemPrefabName)
            {
                return true;
            }

            return sharedName != null && item.m_shared.m_name == sharedName;
        }

        /// <summary>
        /// Adds up the stacks of every matching slot. Example: Iron stacks of 30 and 5 give 35. A
        /// null inventory counts as 0.
        /// </summary>
        internal static int CountItem(Inventory inv, string itemPrefabName)
        {
            if (inv == null)
            {
                return 0;
            }

            string sharedName = GetSharedName(itemPrefabName);
            int total = 0;

            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (Matches(item, itemPrefabName, sharedName))
                {
                    total += item.m_stack;
                }
            }

            return total;
        }

        /// <summary>
        /// Takes items from matching stacks in inventory order until the amount is met. Example: a
        /// cost of 10 with stacks of 6 and 6 removes 6, then 4. If fewer items match, it removes
        /// all the matching ones.
        /// </summary>
        private static void RemoveItem(Inventory inv, string itemPrefabName, int amount)
        {
            string sharedName = GetSharedName(itemPrefabName);
            int remaining = amount;

            // Snapshot the list first so RemoveItem calls during iteration are safe.
            List<ItemDrop.ItemData> snapshot = new List<ItemDrop.ItemData>(inv.GetAllItems());

            foreach (ItemDrop.ItemData item in snapshot)
            {
                if (remaining <= 0)
                {
                    break;
                }

                if (!Matches(item, itemPrefabName, sharedName))
                {
                    continue;
                }

                // Never removes more than the stack holds or more than is still owed.
                int toRemove = Mathf.Min(item.m_stack, remaining);
                inv.RemoveItem(item, toRemove);
                remaining -= toRemove;
            }
        }
    }
}
