/*
 * Checks the plug-in's edge cases: malformed and empty cost strings, hover text that adds nothing,
 * the key ignored behind any open UI, refusals that leave the scene unchanged, how materials are
 * matched and taken, and contents that overflow the next chest.
 */
using System;
using UnityEngine;
using Xunit;

public class RuleTests : PluginTest
{
    [Fact]
    public void MalformedRequirementsAreSkippedAndAnEmptyOneIsFree()
    {
        // Only " Tar : 1" is expected to count, with its spaces trimmed. The others lack a count,
        // have too many parts, or give no number. The player holds no Tar, so the hover shows 0/1.
        Setting<string>("Requirements", "WoodToReinforced").Value = "FineWood,Iron:1:2,Iron:two, Tar : 1";
        Assert.EndsWith("Reinforced chest\n  <color=#ff5555>Tar 0/1</color>", Hover(Scene.Chest));

        // An empty cost list costs nothing: the upgrade goes through and the player keeps 12
        // FineWood and 3 Iron.
        Setting<string>("Requirements", "WoodToReinforced").Value = "";
        PressUpgradeKey();
        Assert.NotNull(GameObject.Find("piece_chest(Clone)"));
        Assert.Equal(12, Count(Scene.Player.gameObject, "FineWood"));
        Assert.Equal(3, Count(Scene.Player.gameObject, "Iron"));
    }

    [Fact]
    public void HoverAddsNothingForTheLastTierWhenHiddenOrWithoutTheNextPrefab()
    {
        Assert.Equal("Black metal chest", Hover(Scene.Place("piece_chest_blackmetal")));

        Setting<bool>("General", "ShowHoverText").Value = false;
        Assert.Equal("Wood chest", Hover(Scene.Chest));

        Setting<bool>("General", "ShowHoverText").Value = true;
        ZNetScene.instance.m_prefabs.RemoveAll(p => p.name == "piece_chest");
        Assert.Equal("Wood chest", Hover(Scene.Chest));
    }

    [Fact]
    public void KeyIsIgnoredWhileAnyUiIsOpen()
    {
        // Each UI is opened for one press and then closed, so no two are open together.
        foreach (Action<bool> open in new Action<bool>[]
        {
            v => Chat.instance.m_focused = v, v => Console.m_visible = v, v => TextInput.m_visible = v,
            v => InventoryGui.m_visible = v, v => Menu.m_visible = v
        })
        {
            open(true);
            PressUpgradeKey();
            open(false);
            Assert.Null(GameObject.Find("piece_chest(Clone)"));
        }
    }

    [Fact]
    public void EachRefusalSaysWhyAndChangesNothing()
    {
        // The ward sits at the origin with radius 32. The chest at (10, 0, 5) is about 11.2 away,
        // and the player's ID, 0 by default, is not permitted.
        var ward = new GameObject("guard_stone").AddComponent<PrivateArea>();
        ward.m_permitted.Add(7);
        PressUpgradeKey();
        Assert.Contains("That chest is protected by a ward.", Output.ToString());

        // Permitting ID 0 lets the later refusals be reached in turn.
        ward.m_permitted.Add(Scene.Player.GetPlayerID());
        Scene.Player.m_hovering = Scene.Place("piece_chest_blackmetal");
        PressUpgradeKey();
        Assert.Contains("This chest cannot be upgraded further.", Output.ToString());

        Scene.Player.m_hovering = Scene.Chest;
        Scene.Chest.GetComponent<Container>().m_inUse = true;
        PressUpgradeKey();
        Assert.Contains("That chest is in use.", Output.ToString());

        Scene.Chest.GetComponent<Container>().m_inUse = false;
        Scene.Player.GetInventory().GetAllItems()[1].m_stack = 1;
        PressUpgradeKey();
        Assert.Contains("Missing Iron (1/2)", Output.ToString());

        ZNetScene.instance.m_prefabs.RemoveAll(p => p.name == "piece_chest");
        PressUpgradeKey();
        Assert.Contains("Upgrade failed: target chest prefab missing.", Output.ToString());

        // After the five refusals, the materials, the chest's two stacks and the wood chest all
        // remain.
        Assert.Equal(12, Count(Scene.Player.gameObject, "FineWood"));
        Assert.Equal(2, Inventory(Scene.Chest).GetAllItems().Count);
        Assert.NotNull(GameObject.Find("piece_chest_wood(Clone)"));
    }

    [Fact]
    public void MaterialsAreTakenStackByStackMatchedByDropPrefabOrSharedName()
    {
        Setting<string>("Requirements", "WoodToReinforced").Value = "FineWood:7";
        var items = Scene.Player.GetInventory().GetAllItems();
        var byDropPrefab = Scene.Item("FineWood", 5);
        byDropPrefab.m_shared = new ItemDrop.SharedData();
        var bySharedName = Scene.Item("FineWood", 5);
        bySharedName.m_dropPrefab = null;
        var untouched = Scene.Item("FineWood", 5);
        // items is the player's live list, so clearing and refilling it changes the inventory
        // directly, with no slot check.
        items.Clear();
        items.AddRange(new[] { byDropPrefab, bySharedName, untouched });

        PressUpgradeKey();

        // Taking 7 removes the first stack, matched by drop prefab despite its blank name, at 5 to
        // 0. It then takes 2 from the second stack, matched by shared name alone, leaving 3.
        Assert.Equal(new[] { bySharedName, untouched }, items);
        Assert.Equal(3, bySharedName.m_stack);
        Assert.Equal(5, untouched.m_stack);
    }

    [Fact]
    public void ContentsThatDoNotFitAreDroppedJustAboveTheOldChest()
    {
        Container next = ZNetScene.instance.GetPrefab("piece_chest").GetComponent<Container>();
        // MemberwiseClone copies these sizes into the placed chest, giving it one slot: Wood,
        // added first, fits and Tar does not.
        next.m_width = next.m_height = 1;
        ItemDrop.ItemData tar = Inventory(Scene.Chest).GetAllItems()[1];

        PressUpgradeKey();

        Assert.Equal(5, Count(GameObject.Find("piece_chest(Clone)"), "Wood"));
        GameObject dropped = GameObject.Find("Tar(Clone)");
        // (10, 0, 5) plus up is (10, 1, 5).
        Assert.Equal(Scene.ChestPosition + Vector3.up, dropped.transform.position);
        // DropItem gives the dropped copy the same ItemData and sets its stack to the amount, 2.
        Assert.Same(tar, dropped.GetComponent<ItemDrop>().m_itemData);
        Assert.Equal(2, tar.m_stack);
    }
}
