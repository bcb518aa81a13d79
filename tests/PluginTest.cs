/*
 * Base class for the test classes. Parallel runs are switched off because the scene list, the
 * singletons and the console writer are static and shared by every test.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts on a new scene with the plug-in loaded, and reads what was written to the console.
public abstract class PluginTest : IDisposable
{
    private readonly TextWriter console = System.Console.Out;
    protected readonly StringWriter Output = new StringWriter();

    protected PluginTest()
    {
        // Output is redirected before loading so that the plug-in's load message lands in it,
        // where JobTests looks for it.
        System.Console.SetOut(Output);
        Scene.Build();
        Scene.LoadPlugin();
    }

    public void Dispose()
    {
        Scene.UnloadPlugin();
        System.Console.SetOut(console);
    }

    /// <summary>
    /// Bind on an unbound key creates a new entry with default(T).
    /// </summary>
    protected static ConfigEntry<T> Setting<T>(string section, string key) =>
        Scene.PluginHost.GetComponent<BaseUnityPlugin>().Config.Bind(section, key, default(T), "");

    protected static string Hover(GameObject chest) => chest.GetComponent<Container>().GetHoverText();

    protected static void PressUpgradeKey() => Scene.Frame(KeyCode.U);

    /// <summary>
    /// Sums the stacks whose drop prefab has that name; an item without a drop prefab throws here.
    /// </summary>
    protected static int Count(GameObject holder, string prefabName) =>
        Inventory(holder).GetAllItems().Where(i => i.m_dropPrefab.name == prefabName).Sum(i => i.m_stack);

    protected static Inventory Inventory(GameObject holder) =>
        holder.GetComponent<Container>()?.GetInventory() ?? holder.GetComponent<Player>().GetInventory();
}
