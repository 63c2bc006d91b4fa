/*
 * Harmony patches that connect game methods to the ward's shared storage, permissions, protection
 * and fuel logic. Requirement postfixes recheck a failed check for the local player only, using
 * shared stock. ConsumeResources computes a shortfall plan before the game consumes and pays it
 * afterwards, passing the plan through __state. Patches that change SharedStorage.Active or
 * CurrentOperation save the old value in the prefix and restore it in a finalizer, which runs even
 * if the original throws. Gating patches refuse building, crafting, upgrading or demolishing where
 * WardAccess denies the right. Damage patches skip damage at protected positions, and fuel patches
 * clear supplied fuel before stations drop their items.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AdvancedWard
{
    // --- Shared storage: requirement checks, display and payment ---------------------

    [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class BuildRequirementsPatch
    {
        // The postfix acts only when the game said no, Reentrant is not set, and the instance is
        // the local player. RecheckWithSharedStock is handed the original method and its arguments
        // to evaluate again.
        private static void Postfix(Player __instance, MethodBase __originalMethod, object[] __args, ref bool __result)
        {
            if (__result || SharedStorage.Reentrant || __instance != Player.m_localPlayer) return;
            // Only CanBuild checks are rechecked. Any other mode, or an argument that is not a
            // RequirementMode, leaves the game's result unchanged.
            if (!(__args[1] is Player.RequirementMode mode) || mode != Player.RequirementMode.CanBuild) return;
            __result = SharedStorage.RecheckWithSharedStock(__originalMethod, __instance, __args, ResourceOperation.Build);
        }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirementItems", new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    internal static class RecipeRequirementsPatch
    {
        private static void Postfix(Player __instance, MethodBase __originalMethod, object[] __args, ref bool __result)
        {
            if (__result || SharedStorage.Reentrant || __instance != Player.m_localPlayer) return;
            // If the second argument is true, the game's result stands. An unreadable argument
            // defaults to false and the recheck proceeds.
            if (PatchArgs.Get<bool>(__args, 1, false)) return;
            ResourceOperation operation = GameAccess.IsUpgradeSelected() ? ResourceOperation.Upgrade : ResourceOperation.Craft;
            __result = SharedStorage.RecheckWithSharedStock(__originalMethod, __instance, __args, operation);
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeResources", new Type[] { typeof(Piece.Requirement[]), typeof(int), typeof(int), typeof(int) })]
    internal static class ConsumeResourcesPatch
    {
        // The plan is computed before the original runs, from the same four arguments. Harmony
        // passes it to the postfix through __state.
        private static void Prefix(Player __instance, Piece.Requirement[] __0, int __1, int __2, int __3, ref ShortfallPlan __state)
        {
            __state = SharedStorage.Plan(__instance, __0, __1, __2, __3);
        }

        private static void Postfix(Player __instance, ShortfallPlan __state)
        {
            // Pay runs after the game has taken what it could from the player's own inventory,
            // using the plan made in the prefix.
            SharedStorage.Pay(__instance, __state);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    internal static class RequirementDisplayPatch
    {
        /// <summary>
        /// __2 is the player and __3 selects the operation: false means Build, and true means
        /// Upgrade or Craft depending on the current selection.
        /// </summary>
        private static void Prefix(Player __2, bool __3, ref SharedStorage.CountContext __state)
        {
            // The previous context is saved before any early return, so the finalizer can restore
            // it in every case.
            __state = SharedStorage.Active;
            if (!SharedStorage.Enabled || __2 == null || __2 != Player.m_localPlayer || SharedStorage.Reentrant) return;
            ResourceOperation operation = !__3 ? ResourceOperation.Build
                : GameAccess.IsUpgradeSelected() ? ResourceOperation.Upgrade : ResourceOperation.Craft;
            List<Container> sources = SharedStorage.UsableNow(__2, operation);
            // A context is installed only when at least one source is usable. It holds its own
            // copy of the source list.
            if (sources.Count > 0)
                SharedStorage.Active = new SharedStorage.CountContext
                {
                    PlayerInventory = __2.GetInventory(),
                    Sources = new List<Container>(sources)
                };
        }

        /// <summary>
        /// Returning __exception unchanged lets any exception from the original propagate after the
        /// context has been restored.
        /// </summary>
        private static Exception Finalizer(Exception __exception, SharedStorage.CountContext __state)
        {
            SharedStorage.Active = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    internal static class PlacementScopePatch
    {
        private static void Prefix(ref ResourceOperationScope __state)
        {
            __state = SharedStorage.Enter(ResourceOperation.Build);
        }

        private static Exception Finalizer(Exception __exception, ResourceOperationScope __state)
        {
            // The null-conditional tolerates a missing scope. Disposing restores the operation
            // that was current before placement.
            __state?.Dispose();
            return __exception;
        }
    }

    // --- Build / craft / demolish gating -------------------------------------------

    [HarmonyPatch(typeof(Player), "TryPlacePiece", new Type[] { typeof(Piece) })]
    internal static class PlacePieceGatePatch
    {
        // Only the local player's placements are gated here. Other players' calls run unchanged.
        private static bool Prefix(Player __instance, Piece __0, ref bool __result)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return true;
            // The ghost's position is checked when available, falling back to the player's own
            // position.
            Vector3 position = GameAccess.PlacementGhostPosition(__instance) ?? __instance.transform.position;
            if (!WardAccess.AllowedAt(position, __instance.GetPlayerID(), permission => permission.build))
            {
                __instance.Message(MessageHud.MessageType.Center, "Advanced Ward: você não tem permissão para construir aqui");
                __result = false;
                return false;
            }
            // Placing a player-faction ward builds a candidate at the ghost's pose with the
            // piece's base radius and a fresh state. Placement is refused if that candidate
            // overlaps a ward belonging to someone else.
            PrivateArea ward = __0 != null ? __0.GetComponent<PrivateArea>() : null;
            if (ward != null && ward.m_ownerFaction == Character.Faction.Players)
            {
                var candidate = new WardInfo { Position = position };
                candidate.Rotation = WardInfo.Yaw(GameAccess.PlacementGhostRotation(__instance) ?? Quaternion.identity);
                candidate.BaseRadius = ward.m_radius;
                candidate.Override = new WardState();
                WardInfo foreign = WardAccess.ForeignWardOverlapping(candidate, __instance.GetPlayerID());
                if (foreign != null)
                {
                    __instance.Message(MessageHud.MessageType.Center, "Advanced Ward: muito perto da Ward de " + foreign.CreatorName);
                    __result = false;
                    return false;
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting", new Type[] { typeof(Player) })]
    internal static class CraftingGatePatch
    {
        // Priority.First runs this before other prefixes. The scope is entered before any return,
        // so the finalizer disposes it even when this prefix cancels crafting.
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ref ResourceOperationScope __state)
        {
            ResourceOperation operation = GameAccess.IsUpgradeSelected() ? ResourceOperation.Upgrade : ResourceOperation.Craft;
            __state = SharedStorage.Enter(operation);
            Player player = Player.m_localPlayer;
            CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
            // With no current crafting station there is nothing to check against a ward, so
            // crafting proceeds.
            if (station == null) return true;
            if (WardAccess.AllowedAt(station.transform.position, player.GetPlayerID(),
                    permission => WardAccess.OperationAllowed(permission, operation)))
                return true;
            player.Message(MessageHud.MessageType.Center, operation == ResourceOperation.Upgrade
                ? "Advanced Ward: you are not allowed to upgrade items here"
                : "Advanced Ward: you are not allowed to craft here");
            return false;
        }

        private static Exception Finalizer(Exception __exception, ResourceOperationScope __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "CheckCanRemovePiece", new Type[] { typeof(Piece) })]
    internal static class RemovePieceCheckPatch
    {
        // The postfix can only turn an allowed removal into a refusal, never the other way round.
        private static void Postfix(Player __instance, Piece __0, ref bool __result)
        {
            if (!__result || __instance == null || __0 == null) return;
            if (WardAccess.AllowedAt(__0.transform.position, __instance.GetPlayerID(), permission => permission.demolish)) return;
            __result = false;
            if (__instance == Player.m_localPlayer)
                __instance.Message(MessageHud.MessageType.Center, "Advanced Ward: you are not allowed to demolish here");
        }
    }

    [HarmonyPatch(typeof(WearNTear), "RPC_Remove", new Type[] { typeof(long), typeof(bool) })]
    internal static class WearNTearRemoveRpcPatch
    {
        // Removals outside any active ward pass untouched. Inside one, the sending peer is mapped
        // to a player ID, and an ID of 0 is refused outright.
        private static bool Prefix(WearNTear __instance, long __0)
        {
            if (__instance == null || WardAccess.ActiveWardsAt(__instance.transform.position).Count == 0) return true;
            long playerId = Net.PlayerIdOf(__0);
            if (playerId == 0L)
            {
                Plugin.LogWarning($"Refused piece removal inside a Ward from unidentified peer {__0}.");
                return false;
            }
            if (WardAccess.AllowedAt(__instance.transform.position, playerId, permission => permission.demolish)) return true;
            Plugin.LogDebug($"Refused piece removal by player {playerId}: no demolish right.");
            return false;
        }
    }

    // --- Structure protection -------------------------------------------------------

    [HarmonyPatch(typeof(WearNTear), "RPC_Damage", new Type[] { typeof(long), typeof(HitData) })]
    internal static class WearNTearDamageRpcPatch
    {
        // Returning false skips the whole damage RPC for pieces at a protected position.
        private static bool Prefix(WearNTear __instance) =>
            __instance == null || !Protection.IsProtected(__instance.transform.position);
    }

    [HarmonyPatch(typeof(WearNTear), "ApplyDamage", new Type[] { typeof(float), typeof(HitData) })]
    internal static class WearNTearApplyDamagePatch
    {
        // The method is looked up once. If it is not found, the support check below is skipped and
        // protected damage is always blocked.
        private static readonly MethodInfo HaveSupportMethod = AccessTools.Method(typeof(WearNTear), "HaveSupport", Type.EmptyTypes);

        // A call with no HitData on a piece with m_noSupportWear is treated as support wear. If
        // HaveSupport reports no support, the original runs. If the call throws, the damage is
        // blocked.
        private static bool Prefix(WearNTear __instance, HitData __1, ref bool __result)
        {
            if (__instance == null || !Protection.IsProtected(__instance.transform.position)) return true;
            // Wear from missing support still applies to unsupported pieces.
            if (__1 == null && __instance.m_noSupportWear && HaveSupportMethod != null)
            {
                try
                {
                    if (!(bool)HaveSupportMethod.Invoke(__instance, null)) return true;
                }
                catch { }
            }
            // False is reported as the result, and the original damage code does not run.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Destructible), "RPC_Damage", new Type[] { typeof(long), typeof(HitData) })]
    internal static class DestructibleDamageRpcPatch
    {
        private static bool Prefix(Destructible __instance)
        {
            if (__instance == null) return true;
            ZNetView view = __instance.GetComponentInParent<ZNetView>();
            // Only objects whose ZDO records a non-zero creator are protected. Destructibles
            // without a valid view, or with creator 0, take damage as normal.
            if (view == null || !view.IsValid() || view.GetZDO().GetLong(ZDOVars.s_creator, 0L) == 0L) return true;
            return !Protection.IsProtected(__instance.transform.position);
        }
    }

    // --- Infinite fuel ----------------------------------------------------------------

    [HarmonyPatch(typeof(Smelter), "DropAllItems")]
    internal static class SmelterDropFuelPatch
    {
        /// <summary>
        /// Supplied fuel is cleared before the game drops the station's contents.
        /// </summary>
        private static void Prefix(Smelter __instance) => FuelKeeper.ClearSuppliedFuel(__instance);
    }

    [HarmonyPatch(typeof(CookingStation), "DropAllItems")]
    internal static class CookingStationDropFuelPatch
    {
        private static void Prefix(CookingStation __instance) => FuelKeeper.ClearSuppliedFuel(__instance);
    }
}
