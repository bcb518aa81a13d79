/*
 * Checks the plug-in's main path, each test on the fresh scene that PluginTest builds. It covers
 * the settings and defaults bound at load, the hover text added until unload, the upgrade a key
 * press makes, and costs changed while the plug-in runs.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class JobTests : PluginTest
{
    [Fact]
    public void LoadBindsTheSettingsAndPatchesTheHoverUntilUnload()
    {
        Assert.Contains("ChestUpgrade v1.1.0 loaded. Upgrade key: U", Output.ToString());
        // The key is already bound, so Bind returns the plug-in's entry and ignores the default
        // that Setting passes.
        Assert.Equal(KeyCode.U, Setting<KeyCode>("General", "UpgradeKey").Value);
        Assert.True(Setting<bool>("General", "ShowHoverText").Value);
        Assert.Equal("FineWood:10,Iron:2", Setting<string>("Requirements", "WoodToReinforced").Value);
        Assert.Equal("Wood:10,Tar:2,BlackMetal:6", Setting<string>("Requirements", "ReinforcedToBlackMetal").Value);
        Assert.Contains("Upgrade to", Hover(Scene.Chest));

        Scene.UnloadPlugin();

        Assert.Equal("Wood chest", Hover(Scene.Chest));
    }

    [Fact]
    public void HoverShowsTheKeyTheNextChestAndEachMaterialAsHaveOfNeed()
    {
        // Index 1 is the Iron stack that Build adds second, so Iron shows 1 of the 2 needed, in
        // red.
        Scene.Player.GetInventory().GetAllItems()[1].m_stack = 1;

        Assert.Equal("Wood chest\n[<color=yellow><b>U</b></color>] Upgrade to Reinforced chest" +
            "\n  <color=#00ff00>Fine wood 12/10</color>\n  <color=#ff5555>Iron 1/2</color>", Hover(Scene.Chest));
    }

    [Fact]
    public void KeyReplacesTheChestWithTheNextTierAndTakesTheMaterials()
    {
        var oldItems = Inventory(Scene.Chest).GetAllItems().ToArray();

        PressUpgradeKey();

        GameObject chest = GameObject.Find("piece_chest(Clone)");
        Assert.Null(GameObject.Find("piece_chest_wood(Clone)"));
        Assert.Equal(Scene.ChestPosition, chest.transform.position);
        Assert.Equal(Scene.ChestRotation, chest.transform.rotation);
        // ItemData does not override Equals, so this checks that the very same item objects moved
        // across, in order.
        Assert.Equal(oldItems, Inventory(chest).GetAllItems());
        // 12 FineWood less 10 leaves 2; 3 Iron less 2 leaves 1.
        Assert.Equal(2, Count(Scene.Player.gameObject, "FineWood"));
        Assert.Equal(1, Count(Scene.Player.gameObject, "Iron"));
        Assert.Contains("Chest upgraded!", Output.ToString());
    }

    [Fact]
    public void ChangedCostsApplyToTheHoverAndTheNextUpgrade()
    {
        // Setting Value raises SettingChanged because the string differs, and FineWood is no
        // longer a cost.
        Setting<string>("Requirements", "WoodToReinforced").Value = "Iron:3";

        Assert.EndsWith("Reinforced chest\n  <color=#00ff00>Iron 3/3</color>", Hover(Scene.Chest));
        PressUpgradeKey();
        Assert.NotNull(GameObject.Find("piece_chest(Clone)"));
        Assert.Equal(12, Count(Scene.Player.gameObject, "FineWood"));
        Assert.Equal(0, Count(Scene.Player.gameObject, "Iron"));
    }
}
