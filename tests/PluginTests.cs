using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PelriZo;
using UnityEngine;
using Xunit;

/// <summary>
/// Starts the plugin once, as the chainloader does, then calls the stand-in game's own methods.
/// </summary>
public class PluginTests
{
    /// <summary>
    /// AddComponent runs Awake, so the plugin's start-up log is captured here; a static initializer
    /// runs at most once, so the order of the tests does not matter.
    /// </summary>
    private static readonly string StartLog = PatcherTests.Capture(() => new GameObject("BepInEx_Manager").AddComponent(typeof(MelteNoFixesPlugin)));

    private static ItemDrop.ItemData Item(string name)
    {
        // A null name gives a null m_shared. The stack of 3 is why CountItems expects 3 for one
        // Stone.
        return new ItemDrop.ItemData { m_shared = name == null ? null : new ItemDrop.ItemData.SharedData { m_name = name }, m_stack = 3 };
    }

    private static ZPackage CorruptPackage()
    {
        var pkg = new ZPackage();
        // Of these five entries only Wood and Stone should survive, so an empty name counts as bad
        // too.
        pkg.m_items.AddRange(new[] { null, Item("Wood"), Item(null), Item(""), Item("Stone") });
        return pkg;
    }

    private static string[] Names(Inventory inventory)
    {
        // This would throw on a null item or null m_shared, so it only works after filtering.
        return inventory.GetAllItems().Select(item => item.m_shared.m_name).ToArray();
    }

    /// <summary>
    /// Each flag breaks one link in the chain: m_item, m_itemData or m_shared.
    /// </summary>
    private static Recipe Recipe(string name, bool item = true, bool itemData = true, bool shared = true)
    {
        ItemDrop drop = new GameObject(name).AddComponent<ItemDrop>();
        drop.m_itemData = itemData ? Item(shared ? name : null) : null;
        return new Recipe { name = name, m_item = item ? drop : null };
    }

    private static List<Recipe> CorruptRecipes()
    {
        // Of the six entries only Bow and Axe are whole.
        return new List<Recipe> { null, Recipe("Bow"), Recipe("NoItem", item: false), Recipe("NoData", itemData: false), Recipe("NoShared", shared: false), Recipe("Axe") };
    }

    [Fact]
    public void AwakeLogsAndAppliesEveryPatch()
    {
        Assert.Contains("[Info   :MelteNo QoL Fixes] [MelteNoFixes] Plugin loaded, applying QoL and stability patches...", StartLog);
        Assert.Contains("[Info   :MelteNo QoL Fixes] [MelteNoFixes] Successfully applied all patches!", StartLog);
        // Counts the patched methods across every Harmony instance in the process.
        Assert.Equal(8, HarmonyLib.Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void CreateObjectDestroysOrphansAndRunsGameCodeOtherwise()
    {
        Assert.NotNull(StartLog);
        var zdoMan = new ZDOMan();
        ZNetScene scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        scene.m_namedPrefabs[42] = new GameObject("Rock");

        // Hash 99 has no prefab. The call should return null, warn, and remove the ZDO from
        // ZDOMan.
        ZDO orphan = zdoMan.CreateNewZDO(99);
        GameObject created = new GameObject("unset");
        // The non-null starting value makes Assert.Null prove that the call returned null.
        string warning = PatcherTests.Capture(() => created = scene.CreateObject(orphan));
        Assert.Null(created);
        Assert.Contains($"Destroying orphan ZDO {orphan.m_uid} with missing prefab hash: 99", warning);
        Assert.Null(zdoMan.GetZDO(orphan.m_uid));

        Assert.Equal("Rock", scene.CreateObject(zdoMan.CreateNewZDO(42)).name);

        // No prefab has hash 0 here, so the game's own code fails on it, and the ZDO is kept.
        ZDO unnamed = zdoMan.CreateNewZDO(0);
        Assert.Throws<NullReferenceException>(() => scene.CreateObject(unnamed));
        Assert.Same(unnamed, zdoMan.GetZDO(unnamed.m_uid));

        // A null ZDO should give null instead of throwing.
        Assert.Null(scene.CreateObject(null));
    }

    [Fact]
    public void InventoryDropsBadItemsAfterBothLoadsAndBeforeLookups()
    {
        Assert.NotNull(StartLog);
        var inventory = new Inventory("chest");
        inventory.Load(CorruptPackage());
        Assert.Equal(new[] { "Wood", "Stone" }, Names(inventory));

        inventory = new Inventory("chest");
        inventory.Load(CorruptPackage(), false);
        Assert.Equal(new[] { "Wood", "Stone" }, Names(inventory));

        inventory = new Inventory("chest");
        inventory.GetAllItems().AddRange(CorruptPackage().m_items);
        Assert.True(inventory.HaveItem("Stone", false));

        inventory = new Inventory("chest");
        inventory.GetAllItems().AddRange(CorruptPackage().m_items);
        Assert.Equal(3, inventory.CountItems("Stone", -1, false));
    }

    [Fact]
    public void UpdateAvailableKeepsOnlyRealPieces()
    {
        Assert.NotNull(StartLog);
        PieceTable table = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        GameObject wall = new GameObject("wall");
        Piece wallPiece = wall.AddComponent<Piece>();
        GameObject floor = new GameObject("floor");
        Piece floorPiece = floor.AddComponent<Piece>();
        // A null entry and an object without a Piece sit between the two real pieces.
        table.m_pieces.AddRange(new[] { wall, null, new GameObject("no piece"), floor });

        table.UpdateAvailable(new HashSet<string>(), null, false, false);

        // m_pieces itself is pruned, not only the computed result.
        Assert.Equal(new[] { wall, floor }, table.m_pieces);
        Assert.Equal(new[] { wallPiece, floorPiece }, Assert.Single(table.m_availablePiecesByCategory));
    }

    [Fact]
    public void ObjectDBDropsBadRecipesAfterAwakeAndCopyOtherDB()
    {
        Assert.NotNull(StartLog);
        ObjectDB db = new GameObject("_GameMain").AddComponent<ObjectDB>();
        db.m_recipes = CorruptRecipes();
        // AddComponent already ran Awake while the list was empty, so Awake is invoked again on
        // the broken list.
        typeof(ObjectDB).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(db, null);
        Assert.Equal(new[] { "Bow", "Axe" }, db.m_recipes.Select(recipe => recipe.name));

        ObjectDB other = new GameObject("_GameMain").AddComponent<ObjectDB>();
        other.m_recipes = CorruptRecipes();
        db.CopyOtherDB(other);
        Assert.Equal(new[] { "Bow", "Axe" }, db.m_recipes.Select(recipe => recipe.name));
    }
}
