/*
 * Gathers reflection-based, null-tolerant access to game members. Private fields and methods are
 * resolved once through Harmony's AccessTools, and there are helpers for containers, the build
 * placement ghost and the crafting upgrade selection. A generic field reader caches its lookups by
 * type and name. Helpers return null, false, 0 or their input when a member is missing or a call
 * throws, and MissingMembers lists the handles that resolved to null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AdvancedWard
{
    internal static class GameAccess
    {
        private static readonly FieldInfo ContainerViewField = AccessTools.Field(typeof(Container), "m_nview");
        private static readonly MethodInfo ContainerLoadMethod = AccessTools.Method(typeof(Container), "Load", Type.EmptyTypes);
        private static readonly FieldInfo PlacementGhostField = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly FieldInfo CraftUpgradeItemField = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        /// <summary>
        /// Keyed by full type name plus field name; a failed lookup is stored as null, so it is not
        /// retried.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> FieldCache = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);

        internal static IEnumerable<string> MissingMembers()
        {
            if (ContainerViewField == null)
            {
                yield return "Container.m_nview";
            }

            if (ContainerLoadMethod == null)
            {
                yield return "Container.Load()";
            }

            if (PlacementGhostField == null)
            {
                yield return "Player.m_placementGhost";
            }

            if (CraftUpgradeItemField == null)
            {
                yield return "InventoryGui.m_craftUpgradeItem";
            }
        }

        internal static ZNetView ContainerView(Container container)
        {
            if (container == null)
            {
                return null;
            }

            // When the private field is missing or unset, the root-object override is tried, then
            // a ZNetView on the container or its parents.
            ZNetView view = ContainerViewField?.GetValue(container) as ZNetView;
            if (view != null)
            {
                return view;
            }

            return container.m_rootObjectOverride != null
                ? container.m_rootObjectOverride
                : container.GetComponentInParent<ZNetView>();
        }

        internal static bool ContainerInUse(Container container)
        {
            // A null container counts as in use, so callers treat it as unavailable.
            if (container == null)
            {
                return true;
            }

            if (container.IsInUse())
            {
                return true;
            }

            if (container.m_wagon != null && container.m_wagon.InUse())
            {
                return true;
            }

            ZNetView view = ContainerView(container);
            // When another client owns the ZDO, its synced in-use flag (1) is checked too.
            return view != null && view.IsValid() && !view.IsOwner() && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        internal static void RefreshContainer(Container container)
        {
            try
            {
                // Calls the container's parameterless Load. It does nothing when that method was
                // not found, and errors are logged rather than thrown.
                ContainerLoadMethod?.Invoke(container, null);
            }
            catch (Exception exception)
            {
                Plugin.LogWarning("Container refresh failed: " + exception.GetBaseException().Message);
            }
        }

        internal static Vector3? PlacementGhostPosition(Player player)
        {
            // Reads the private ghost object on every call; the result is null when there is no
            // ghost or the field is missing.
            GameObject ghost = PlacementGhostField?.GetValue(player) as GameObject;
            return ghost != null ? ghost.transform.position : (Vector3?)null;
        }

        internal static Quaternion? PlacementGhostRotation(Player player)
        {
            GameObject ghost = PlacementGhostField?.GetValue(player) as GameObject;
            return ghost != null ? ghost.transform.rotation : (Quaternion?)null;
        }

        internal static bool IsUpgradeSelected()
        {
            InventoryGui gui = InventoryGui.instance;
            // True only when the upgrade field holds an item; a missing field gives null, which
            // fails the type test.
            return gui != null && CraftUpgradeItemField?.GetValue(gui) is ItemDrop.ItemData;
        }

        internal static string PrefabName(UnityEngine.Component component)
        {
            // Removes every "(Clone)" occurrence, then trims; a null component gives the empty
            // string.
            return component != null ? component.gameObject.name.Replace("(Clone)", string.Empty).Trim() : string.Empty;
        }

        internal static string Localize(string token)
        {
            try
            {
                // Falls back to the raw token when localization is not ready or throws.
                return Localization.instance != null ? Localization.instance.Localize(token) : token;
            }
            catch
            {
                return token;
            }
        }

        internal static object GetField(object target, string name)
        {
            if (target == null)
            {
                return null;
            }

            System.Type type = target.GetType();
            string key = type.FullName + "::" + name;
            if (!FieldCache.TryGetValue(key, out FieldInfo field))
            {
                field = AccessTools.Field(type, name);
                FieldCache[key] = field;
            }

            try
            {
                // An exception from GetValue gives null, the same as a missing field.
                return field != null ? field.GetValue(target) : null;
            }
            catch
            {
                return null;
            }
        }

        internal static float GetFloatField(object target, string name)
        {
            object value = GetField(target, name);
            if (value == null)
            {
                return 0f;
            }

            try
            {
                // Missing fields and unconvertible values both give 0, which cannot be told apart
                // from a real 0.
                return Convert.ToSingle(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0f;
            }
        }

        // Only methods declared on the type itself, not inherited ones.
        internal static MethodInfo[] DeclaredMethods(System.Type type)
        {
            return type.GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                BindingFlags.Static | BindingFlags.DeclaredOnly);
        }

    }
}
