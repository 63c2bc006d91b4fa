/*
 * Keeps fuel full for fireplaces, cooking stations and smelters inside wards whose state lists
 * their prefab. Tick runs only when the EnableInfiniteFire setting is on and some enabled ward has
 * any infinite-fuel entry. It then scans every such burner in the scene and writes the maximum
 * fuel into the ZDO of each one this client owns. IsInfinite decides per burner by asking each
 * active ward at its position, and ClearSuppliedFuel sets that fuel back to zero. TypesInside
 * builds the option list for a ward; all of these share the Burners list, which each
 * CollectBurners call refills.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AdvancedWard
{
    /// <summary>A fuel-using structure type that has at least one instance
    /// inside a ward, for the fuel checkbox list.</summary>
    internal sealed class FuelType
    {
        /// <summary>Clone-stripped prefab name.</summary>
        internal string Prefab;

        /// <summary>Localized name plus the prefab id, for a recognizable option.</summary>
        internal string DisplayName;
    }

    /// <summary>
    /// "Infinite fuel for this structure in my ward": structures of a listed
    /// prefab that are inside the ward have their stored fuel kept at the
    /// maximum.
    /// </summary>
    internal static class FuelKeeper
    {
        /// <summary>
        /// A scratch list reused between calls; its entries may be destroyed by the time they are
        /// read, hence the null checks.
        /// </summary>
        private static readonly List<UnityEngine.Component> Burners = new List<UnityEngine.Component>();

        private static void CollectBurners()
        {
            Burners.Clear();
            // An unsorted scene-wide search for each of the three types on every call.
            Burners.AddRange(UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None));
            Burners.AddRange(UnityEngine.Object.FindObjectsByType<CookingStation>(FindObjectsSortMode.None));
            Burners.AddRange(UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None));
        }

        /// <summary>Fireplaces, cooking stations and smelters that burn a
        /// fuel item.</summary>
        internal static bool UsesFuel(UnityEngine.Component burner)
        {
            // A burner with zero or negative capacity has nothing to keep full.
            if (burner == null || MaxFuel(burner) <= 0f)
            {
                return false;
            }

            if (burner is Fireplace fireplace)
            {
                // Fireplaces that are already infinite, or that do not burn fuel over time, are
                // skipped.
                return !fireplace.m_infiniteFuel && fireplace.m_secPerFuel > 0f;
            }

            if (burner is CookingStation station)
            {
                return station.m_useFuel && station.m_fuelItem != null;
            }

            // Any other component type fails the type test and gives false.
            return burner is Smelter smelter && smelter.m_fuelItem != null;
        }

        /// <summary>
        /// Capacity comes from the burner's own field; any other type gives 0, which UsesFuel
        /// treats as not using fuel.
        /// </summary>
        private static float MaxFuel(UnityEngine.Component burner)
        {
            if (burner is Fireplace fireplace)
            {
                return fireplace.m_maxFuel;
            }
            if (burner is CookingStation station)
            {
                return station.m_maxFuel;
            }
            if (burner is Smelter smelter)
            {
                return smelter.m_maxFuel;
            }
            return 0f;
        }

        private static ZNetView View(UnityEngine.Component burner)
        {
            // Searches the burner and its parents, since the component may sit on a child of the
            // networked object.
            return burner != null ? burner.GetComponentInParent<ZNetView>() : null;
        }

        private static string PrefabOf(UnityEngine.Component burner)
        {
            ZNetView view = View(burner);
            // Prefers the networked root's name so a child component maps to the structure's
            // prefab; "(Clone)" is stripped either way.
            return view != null ? GameAccess.PrefabName(view) : GameAccess.PrefabName(burner);
        }

        /// <summary>True when `burner` is inside an active ward that lists its
        /// prefab for infinite fuel.</summary>
        internal static bool IsInfinite(UnityEngine.Component burner)
        {
            if (burner == null || Plugin.EnableInfiniteFire == null || !Plugin.EnableInfiniteFire.Value)
            {
                return false;
            }

            string prefab = PrefabOf(burner);
            // One listing ward among several overlapping active wards is enough.
            foreach (WardInfo ward in WardAccess.ActiveWardsAt(burner.transform.position))
            {
                if (ward.State.HasInfiniteFuelFor(prefab))
                {
                    return true;
                }
            }
            return false;
        }

        internal static void Tick()
        {
            if (Plugin.EnableInfiniteFire == null || !Plugin.EnableInfiniteFire.Value)
            {
                return;
            }

            bool any = false;
            // This cheap pre-check avoids the scene-wide search when no enabled ward has any
            // entry.
            foreach (WardInfo ward in WardAccess.Known())
            {
                if (ward.Enabled && ward.State.AnyInfiniteFuel)
                {
                    any = true;
                    break;
                }
            }

            if (!any)
            {
                return;
            }

            CollectBurners();
            foreach (UnityEngine.Component burner in Burners)
            {
                if (burner == null || !UsesFuel(burner))
                {
                    continue;
                }

                ZNetView view = View(burner);
                // Only the owner of the ZDO writes its fuel value; invalid or non-owned views are
                // skipped.
                if (view == null || !view.IsValid() || !view.IsOwner() || !IsInfinite(burner))
                {
                    continue;
                }

                ZDO zdo = view.GetZDO();
                float max = MaxFuel(burner);
                // Writes only when the stored fuel is below the maximum, so a full burner causes
                // no ZDO change.
                if (zdo.GetFloat(ZDOVars.s_fuel, 0f) < max)
                {
                    zdo.Set(ZDOVars.s_fuel, max);
                }
            }
        }

        /// <summary>Resets the stored fuel of an owned infinite-fuel burner to
        /// zero.</summary>
        internal static void ClearSuppliedFuel(UnityEngine.Component burner)
        {
            // Burners that are not currently infinite keep their fuel.
            if (!UsesFuel(burner) || !IsInfinite(burner))
            {
                return;
            }

            ZNetView view = View(burner);
            if (view != null && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().Set(ZDOVars.s_fuel, 0f);
            }
        }

        /// <summary>The fuel-capable structure types that have at least one
        /// instance INSIDE `ward`, plus every prefab currently checked for this
        /// ward (so already-infinite structures whose instance left stay
        /// listed).</summary>
        internal static List<FuelType> TypesInside(WardInfo ward, WardState state)
        {
            // Case-insensitive keys merge prefab names that differ only in case; the first
            // matching instance supplies the display name.
            Dictionary<string, FuelType> byPrefab = new Dictionary<string, FuelType>(StringComparer.OrdinalIgnoreCase);
            CollectBurners();
            foreach (UnityEngine.Component burner in Burners)
            {
                if (burner == null || !UsesFuel(burner))
                {
                    continue;
                }

                // A margin of 0 means only burners whose own position lies inside the ward count.
                if (!ward.Covers(burner.transform.position, 0f))
                {
                    continue;
                }

                string prefab = PrefabOf(burner);
                if (string.IsNullOrEmpty(prefab) || byPrefab.ContainsKey(prefab))
                {
                    continue;
                }

                // m_name is read by reflection because the burner is typed only as Component;
                // without it, the prefab name is shown alone.
                string name = GameAccess.GetField(burner, "m_name") as string;
                byPrefab[prefab] = new FuelType
                {
                    Prefab = prefab,
                    DisplayName = string.IsNullOrEmpty(name) ? prefab : GameAccess.Localize(name) + "  (" + prefab + ")"
                };
            }

            // A null list is treated as empty; checked prefabs with no instance inside are still
            // added so they stay in the list.
            foreach (string prefab in state.infiniteFuelStructures ?? Array.Empty<string>())
            {
                if (!byPrefab.ContainsKey(prefab))
                {
                    byPrefab[prefab] = new FuelType { Prefab = prefab, DisplayName = prefab + "  (none inside the Ward now)" };
                }
            }

            List<FuelType> result = new List<FuelType>(byPrefab.Values);
            // Sorted by display name using current-culture, case-insensitive comparison.
            result.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));
            return result;
        }
    }
}
