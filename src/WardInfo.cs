/*
 * Describes one Ward from its ZDO: position, yaw-only rotation, prefab radius and an optional
 * WardState override. Enabled state, creator, rules and permitted players are read live from the
 * ZDO on each access. Area extents come from the state, with the prefab radius as fallback, and
 * Covers, BoundingRadius and Describe all derive from them. Permitted players are read from
 * numbered ZDO entries up to the stored count.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AdvancedWard
{
    internal sealed class WardInfo
    {
        internal ZDO Zdo;
        internal Vector3 Position;
        internal Quaternion Rotation = Quaternion.identity;
        internal float BaseRadius;
        internal PrivateArea Instance;
        /// <summary>
        /// When set, State returns this instead of reading the ZDO.
        /// </summary>
        internal WardState Override;

        internal bool Valid
        {
            get
            {
                return Zdo != null && Zdo.IsValid();
            }
        }

        internal bool Enabled
        {
            get
            {
                // False both when the ZDO is invalid and when the flag is missing.
                return Valid && Zdo.GetBool(ZDOVars.s_enabled, false);
            }
        }

        internal long Creator
        {
            get
            {
                return Valid ? Zdo.GetLong(ZDOVars.s_creator, 0L) : 0L;
            }
        }

        internal WardState State
        {
            get
            {
                // Without an override, the state is read from the ZDO again on every access,
                // including each Covers call.
                return Override ?? WardState.Read(Zdo);
            }
        }

        internal string CreatorName
        {
            get
            {
                // "?" marks an invalid ZDO; a missing name gives an empty string.
                return Valid ? Zdo.GetString(ZDOVars.s_creatorName, "") : "?";
            }
        }

        // Only the rotation around the vertical axis matters for the area.
        internal static Quaternion Yaw(Quaternion rotation)
        {
            // Example: a rotation with 10° pitch and 90° yaw keeps only the 90° yaw.
            return Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);
        }

        internal static WardInfo FromZdo(ZDO zdo, WardState overrideState = null)
        {
            return new WardInfo
            {
                Zdo = zdo,
                Position = zdo.GetPosition(),
                Rotation = Yaw(zdo.GetRotation()),
                BaseRadius = WardAccess.WardPrefabRadius(zdo.GetPrefab()),
                Override = overrideState
            };
        }

        // Half sizes of the area; unset sizes fall back to the prefab radius.
        internal static void Extents(WardState state, float baseRadius, out WardShape shape, out float halfX, out float halfZ)
        {
            shape = (WardShape)state.shape;
            if (shape == WardShape.Rectangle)
            {
                halfX = state.sizeX > 0f ? state.sizeX : baseRadius;
                halfZ = state.sizeZ > 0f ? state.sizeZ : baseRadius;
                return;
            }
            // Circle and Square share one half size; example: radius 0 with base radius 12 gives
            // 12.
            halfX = halfZ = state.radius > 0f ? state.radius : baseRadius;
        }

        internal void Extents(out WardShape shape, out float halfX, out float halfZ)
        {
            Extents(State, BaseRadius, out shape, out halfX, out halfZ);
        }

        internal float BoundingRadius
        {
            get
            {
                Extents(out WardShape shape, out float halfX, out float halfZ);
                if (shape != WardShape.Circle)
                {
                    // Half-diagonal of the area; example: half sizes 10 and 6 give sqrt(136),
                    // about 11.66.
                    return Mathf.Sqrt(halfX * halfX + halfZ * halfZ);
                }
                return halfX;
            }
        }

        internal bool Covers(Vector3 point, float extra = 0f)
        {
            Extents(out WardShape shape, out float halfX, out float halfZ);
            Vector3 offset = point - Position;
            // Height is ignored, so coverage is a horizontal test.
            offset.y = 0f;
            if (shape == WardShape.Circle)
            {
                float radius = halfX + extra;
                // Strict comparison leaves points exactly on the edge outside.
                return offset.sqrMagnitude < radius * radius;
            }
            // The offset is rotated into the Ward's frame; extra widens every side by the same
            // amount.
            Vector3 local = Quaternion.Inverse(Rotation) * offset;
            return Mathf.Abs(local.x) < halfX + extra && Mathf.Abs(local.z) < halfZ + extra;
        }

        internal string Describe()
        {
            Extents(out WardShape shape, out float halfX, out float halfZ);
            switch (shape)
            {
                case WardShape.Square:
                    // Sizes are printed as full width and depth, twice the half sizes.
                    return string.Format("quadrada {0:0} × {1:0} m", halfX * 2f, halfZ * 2f);
                case WardShape.Rectangle:
                    return string.Format("retangular {0:0} × {1:0} m (X × Z)", halfX * 2f, halfZ * 2f);
                default:
                    return string.Format("circular, raio {0:0} m", halfX);
            }
        }

        internal bool IsPermitted(long playerId)
        {
            if (!Valid || playerId == 0L)
            {
                return false;
            }
            // Entries are stored as pu_id0 up to pu_id{count-1}.
            int count = Zdo.GetInt(ZDOVars.s_permitted, 0);
            for (int i = 0; i < count; i++)
            {
                if (Zdo.GetLong("pu_id" + i.ToString(), 0L) == playerId)
                {
                    return true;
                }
            }
            return false;
        }

        internal List<KeyValuePair<long, string>> PermittedPlayers()
        {
            var players = new List<KeyValuePair<long, string>>();
            if (!Valid)
            {
                return players;
            }
            int count = Zdo.GetInt(ZDOVars.s_permitted, 0);
            for (int i = 0; i < count; i++)
            {
                long id = Zdo.GetLong("pu_id" + i.ToString(), 0L);
                // Zero ids are skipped; names come from the matching pu_name entry.
                if (id != 0L)
                {
                    players.Add(new KeyValuePair<long, string>(id, Zdo.GetString("pu_name" + i.ToString(), "")));
                }
            }
            return players;
        }
    }
}
