// The example: does the host's part once, as a player would see it, and prints each step.
using System.Linq;
using UnityEngine;

// Build destroys every GameObject before it rebuilds, so it must run before LoadPlugin, or it
// would remove the plug-in's host.
Scene.Build();
Scene.LoadPlugin();
Say("Hover text of the placed wood chest:\n" + Scene.Chest.GetComponent<Container>().GetHoverText());
Say("\nPressing U for one frame while looking at it.");
// Frame holds the key down only while it sends Update to every object.
Scene.Frame(KeyCode.U);
Say("Player's materials: " + Describe(Player.m_localPlayer.GetInventory()));
// Instantiate names each copy after its prefab plus "(Clone)", so this finds the reinforced chest
// only if the upgrade ran.
GameObject chest = GameObject.Find("piece_chest(Clone)");
Say($"New chest: {Utils.GetPrefabName(chest)} at {chest.transform.position}, rotation {chest.transform.rotation}, " +
    $"holding {Describe(chest.GetComponent<Container>().GetInventory())}");
Scene.UnloadPlugin();
Say("\nUnloaded. Hover text of the new chest: " + chest.GetComponent<Container>().GetHoverText());

static void Say(string text) => System.Console.WriteLine(text);

static string Describe(Inventory inventory) => string.Join(", ",
    inventory.GetAllItems().Select(i => $"{Localization.instance.Localize(i.m_shared.m_name)} x{i.m_stack}"));
