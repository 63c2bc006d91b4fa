/*
 * Hooks the game's PrivateArea ward so the mod's per-ward data drives it. Wards register with
 * WardAccess on Awake and unregister on OnDestroy. IsInside is answered by the ward's own coverage
 * test, and CircleProjector drawing goes through AreaMarker. The alternate interaction opens the
 * mod panel, and the hover text advertises that key.
 */
using HarmonyLib;
using UnityEngine;

namespace AdvancedWard
{
    [HarmonyPatch(typeof(PrivateArea), "Awake")]
    internal static class PrivateAreaAwakePatch
    {
        private static void Postfix(PrivateArea __instance)
        {
            WardAccess.Register(__instance);
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "OnDestroy")]
    internal static class PrivateAreaDestroyPatch
    {
        private static void Postfix(PrivateArea __instance)
        {
            WardAccess.Unregister(__instance);
        }
    }

    [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.IsInside), new[] { typeof(Vector3), typeof(float) })]
    internal static class PrivateAreaShapePatch
    {
        // __0 is the point and __1 the margin. For a registered ward the original IsInside is
        // skipped, so each call of this overload uses the mod's shape.
        private static bool Prefix(PrivateArea __instance, Vector3 __0, float __1, ref bool __result)
        {
            WardInfo info = WardAccess.Get(__instance);
            if (info == null)
            {
                return true;
            }

            __result = info.Covers(__0, __1);
            return false;
        }
    }

    [HarmonyPatch(typeof(CircleProjector), "Update")]
    internal static class AreaMarkerPatch
    {
        private static bool Prefix(CircleProjector __instance)
        {
            return AreaMarker.Draw(__instance);
        }
    }

    [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.Interact), new[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
    internal static class WardPanelInteractPatch
    {
        private static bool Prefix(PrivateArea __instance, Humanoid __0, bool __1, bool __2, ref bool __result)
        {
            // __1 is the hold flag and __2 the alternate flag. Only a non-hold alternate
            // interaction by the local player is taken over, and the game handles it if the panel
            // does not open.
            if (__1 || !__2 || __0 == null || __0 != Player.m_localPlayer || Plugin.Instance == null)
            {
                return true;
            }

            if (!Plugin.Instance.TryOpenPanel(__instance))
            {
                return true;
            }

            // A true result tells the caller the interaction was handled.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.GetHoverText))]
    internal static class WardHoverTextPatch
    {
        private static void Postfix(PrivateArea __instance, ref string __result)
        {
            Player player = Player.m_localPlayer;
            // The hint is added only when the original text is non-empty and this player may open
            // the ward's panel.
            if (player == null || string.IsNullOrEmpty(__result) || !WardAccess.CanOpenPanel(WardAccess.Get(__instance), player.GetPlayerID()))
            {
                return;
            }

            __result += "\n[<color=yellow><b>Shift + E</b></color>] Advanced Ward";
        }
    }
}
