/*
 * Connects containers to the mod's shared storage. Every container registers on Awake. Candidate
 * containers also require the ward openContainers permission for the checked player. While a count
 * context is active, item counts on its player inventory include the items in its source
 * containers.
 */
using HarmonyLib;
using UnityEngine;

namespace AdvancedWard
{
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        private static void Postfix(Container __instance)
        {
            if (__instance != null)
            {
                SharedStorage.RegisterContainer(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.CheckAccess), new[] { typeof(long) })]
    internal static class ContainerAccessPatch
    {
        private static void Postfix(Container __instance, long __0, ref bool __result)
        {
            // Can only narrow access: a game denial stands, and non-candidate containers are left
            // alone.
            if (!__result || __instance == null || !SharedStorage.IsCandidate(__instance))
            {
                return;
            }

            if (!WardAccess.AllowedAt(__instance.transform.position, __0,
                permission => permission.openContainers))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems), new[] { typeof(string), typeof(int), typeof(bool) })]
    internal static class InventoryCountItemsPatch
    {
        // __0 to __2 are passed unchanged to each source's CountItems; the player's own inventory
        // is skipped so it is not counted twice.
        private static void Postfix(Inventory __instance, string __0, int __1, bool __2, ref int __result)
        {
            SharedStorage.CountContext active = SharedStorage.Active;
            if (active == null || __instance != active.PlayerInventory)
            {
                return;
            }

            foreach (Container container in active.Sources)
            {
                Inventory inventory = container != null ? container.GetInventory() : null;
                if (inventory != null && inventory != __instance)
                {
                    __result += inventory.CountItems(__0, __1, __2);
                }
            }
        }
    }
}
