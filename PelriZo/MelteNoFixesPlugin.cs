/*
 * Guards the game against corrupt or stale data by hooking game methods with Harmony, all applied
 * at once by the plugin's Awake. Object creation is intercepted so that records whose prefab hash
 * no longer resolves are destroyed instead of instantiated. Inventories, piece tables and recipe
 * lists are pruned by scanning backwards and removing bad entries. Inventory cleanup is one static
 * helper, called after both Load overloads and before HaveItem and CountItems. Recipe cleanup
 * likewise runs after both Awake and CopyOtherDB.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PelriZo
{
    // =================================================================================
    // BEPINEX PLUGIN LOADER CLASS
    // =================================================================================
    [BepInPlugin("com.melteno.qolfixes", "MelteNo QoL Fixes", "1.0.0")]
    public class MelteNoFixesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs once when BepInEx loads the plugin; PatchAll scans this assembly for HarmonyPatch
        /// attributes, so every patch class below is applied here without being listed.
        /// </summary>
        private void Awake()
        {
            Logger.LogInfo("[MelteNoFixes] Plugin loaded, applying QoL and stability patches...");
            // A failure while patching is logged rather than rethrown, so the game keeps loading,
            // but the patches are then not guaranteed to be in effect.
            try
            {
                // The Harmony id matches the plugin GUID and identifies these patches to Harmony.
                Harmony harmony = new Harmony("com.melteno.qolfixes");
                harmony.PatchAll(typeof(MelteNoFixesPlugin).Assembly);
                Logger.LogInfo("[MelteNoFixes] Successfully applied all patches!");
            }
            catch (Exception ex)
            {
                Logger.LogError("[MelteNoFixes] Error applying patches: " + ex);
            }
        }
    }

    // =================================================================================
    // OBJECT DESTROY CRASH PATCH
    // Fix: Destroy any orphan ZDO with a missing prefab hash BEFORE the game tries to load it.
    // =================================================================================
    [HarmonyPatch(typeof(ZNetScene), "CreateObject", new Type[] { typeof(ZDO) })]
    public static class Patch_ZNetScene_CreateObject
    {
        // Harmony prefix: returning true lets the game's CreateObject run, while returning false
        // skips it and the caller receives __result instead.
        public static bool Prefix(ZNetScene __instance, ZDO zdo, ref GameObject __result)
        {
            // A null ZDO skips the original method entirely.
            if (zdo == null) return false;

            int prefabHash = zdo.GetPrefab();
            if (prefabHash == 0)
            {
                return true; // No prefab hash, run vanilla CreateObject.
            }

            // The lookup through the scene's own prefab table decides whether the record is
            // orphaned: a hash with no registered prefab means the object cannot be built.
            GameObject prefab = __instance.GetPrefab(prefabHash);
            if (prefab == null)
            {
                // Orphan/stale ZDO whose prefab no longer exists: destroy it.
                ZLog.LogWarning($"[MelteNoFixes] Destroying orphan ZDO {zdo.m_uid} with missing prefab hash: {prefabHash}");
                // The ZDO is only destroyed when the ZDOMan singleton exists; either way the
                // original is skipped and null is returned.
                if (ZDOMan.instance != null)
                {
                    ZDOMan.instance.DestroyZDO(zdo);
                }
                
                __result = null;
                return false; // Skip original CreateObject
            }

            return true; // Prefab found, run vanilla CreateObject
        }
    }

    // =================================================================================
    // INVENTORY CORRUPTIONS FIXES
    // Fix: After Inventory is loaded and before items are checked/counted, remove any items
    // that are null, missing shared data or have no item name.
    // =================================================================================
    [HarmonyPatch(typeof(Inventory), "Load", new Type[] { typeof(ZPackage) })]
    public static class Patch_Inventory_Load1
    {
        public static void Postfix(Inventory __instance)
        {
            CleanInventory(__instance);
        }

        // Removes every item that is null, has no shared data or has an empty name from the list
        // GetAllItems returns, logging each with its index. Iterating from the end keeps RemoveAt
        // from shifting items not yet checked: with three items where index 1 is bad, index 2 is
        // kept, index 1 is removed, then index 0 is checked in its original position.
        public static void CleanInventory(Inventory inv)
        {
            if (inv == null) return;

            List<ItemDrop.ItemData> items = inv.GetAllItems();
            if (items == null) return;

            for (int i = items.Count - 1; i >= 0; i--)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_shared == null || string.IsNullOrEmpty(item.m_shared.m_name))
                {
                    ZLog.LogWarning($"[MelteNoFixes] Removing corrupt/orphan item without shared data from inventory '{inv.GetName()}' at slot {i}");
                    items.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// The two-argument Load overload gets the same cleanup as the one-argument one.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "Load", new Type[] { typeof(ZPackage), typeof(bool) })]
    public static class Patch_Inventory_Load2
    {
        public static void Postfix(Inventory __instance)
        {
            Patch_Inventory_Load1.CleanInventory(__instance);
        }
    }

    [HarmonyPatch(typeof(Inventory), "HaveItem", new Type[] { typeof(string), typeof(bool) })]
    public static class Patch_Inventory_HaveItem
    {
        // Cleaning before HaveItem and CountItems means these lookups never read an item whose
        // shared data is missing, even if bad items entered after loading.
        public static void Prefix(Inventory __instance)
        {
            Patch_Inventory_Load1.CleanInventory(__instance);
        }
    }

    [HarmonyPatch(typeof(Inventory), "CountItems", new Type[] { typeof(string), typeof(int), typeof(bool) })]
    public static class Patch_Inventory_CountItems
    {
        public static void Prefix(Inventory __instance)
        {
            Patch_Inventory_Load1.CleanInventory(__instance);
        }
    }

    // =================================================================================
    // PIECETABLE AVAILABLE CORRUPT PIECES
    // Fix: Before PieceTable updates available pieces, remove any null entries or
    // entries without a Piece component.
    // =================================================================================
    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable", new Type[] { typeof(HashSet<string>), typeof(Player), typeof(bool), typeof(bool) })]
    public static class Patch_PieceTable_UpdateAvailable
    {
        // Prunes m_pieces before the original UpdateAvailable runs, keeping only entries that are
        // non-null GameObjects carrying a Piece component; the backward loop keeps indices stable
        // across removals.
        public static void Prefix(PieceTable __instance)
        {
            if (__instance != null && __instance.m_pieces != null)
            {
                for (int i = __instance.m_pieces.Count - 1; i >= 0; i--)
                {
                    GameObject prefab = __instance.m_pieces[i];
                    if (prefab == null || prefab.GetComponent<Piece>() == null)
                    {
                        ZLog.LogWarning($"[MelteNoFixes] Removing null/invalid piece at index {i} from PieceTable '{__instance.name}'");
                        __instance.m_pieces.RemoveAt(i);
                    }
                }
            }
        }
    }

    // =================================================================================
    // OBJECTDB RECIPE CORRUPTIONS FIXES
    // Fix: Check recipes after ObjectDB.Awake and ObjectDB.CopyOtherDB, and remove recipes
    // with null items or items missing shared data.
    // =================================================================================
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class Patch_ObjectDB_Awake
    {
        public static void Postfix(ObjectDB __instance)
        {
            CleanObjectDB(__instance);
        }

        /// <summary>
        /// A recipe survives only if the recipe, its item, that item's m_itemData and the shared
        /// data are all non-null; the checks short-circuit left to right, so each later access is
        /// guarded by the earlier ones.
        /// </summary>
        public static void CleanObjectDB(ObjectDB db)
        {
            if (db != null && db.m_recipes != null)
            {
                for (int i = db.m_recipes.Count - 1; i >= 0; i--)
                {
                    Recipe recipe = db.m_recipes[i];
                    if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null || recipe.m_item.m_itemData.m_shared == null)
                    {
                        // The logged name falls back to "null" when the recipe itself or its name
                        // is missing.
                        string recipeName = (recipe != null && recipe.name != null) ? recipe.name : "null";
                        ZLog.LogWarning($"[MelteNoFixes] Removing invalid recipe '{recipeName}' from ObjectDB");
                        db.m_recipes.RemoveAt(i);
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    public static class Patch_ObjectDB_CopyOtherDB
    {
        /// <summary>
        /// Recipes copied from another database are pruned by the same rule as after Awake.
        /// </summary>
        public static void Postfix(ObjectDB __instance)
        {
            Patch_ObjectDB_Awake.CleanObjectDB(__instance);
        }
    }
}
