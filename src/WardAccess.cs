/*
 * Tracks player-faction wards from two sources and answers access and placement questions over
 * them. One source is loaded PrivateArea instances, added and removed as they come and go; the
 * other is ward ZDOs read straight from nearby sectors, for wards with no loaded instance. Known
 * merges both sets, and ActiveWardsAt and AllowedAt narrow that to enabled wards covering a point,
 * where every one of them must grant the checked permission. RefreshRemote has to be called to
 * keep the remote set current, and Register evicts a remote entry once its instance loads so no
 * ward is listed twice. Placement checks compare circle and rotated-box shapes in the horizontal
 * plane through Overlap.
 */
namespace AdvancedWard
{
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    // ============================================================
    //  Access / permission / overlap logic.
    // ============================================================

    internal static class WardAccess
    {
        // ---- instances & registry ---------------------------------------

        private static readonly Dictionary<PrivateArea, WardInfo> Instances = new Dictionary<PrivateArea, WardInfo>();

        /// <summary>
        /// Holds the same entries as Instances, in registration order; Known also removes entries
        /// here whose Unity object has been destroyed.
        /// </summary>
        internal static readonly List<WardInfo> Wards = new List<WardInfo>();
        // Own zone-query result, keyed by ZDO uid.
        private static readonly Dictionary<ZDOID, WardInfo> Remote = new Dictionary<ZDOID, WardInfo>();
        /// <summary>
        /// Reused by ActiveWardsAt, so the list it returns is overwritten by the next call and must
        /// be copied if kept.
        /// </summary>
        private static readonly List<WardInfo> Scratch = new List<WardInfo>();
        /// <summary>
        /// A stored radius of zero marks a prefab that is not a player ward, so WardZdosNear can
        /// reject it without another scene lookup.
        /// </summary>
        private static readonly Dictionary<int, float> PrefabRadius = new Dictionary<int, float>();

        /// <summary>
        /// Width of a zone in world units, used by WardZdosNear to turn a range into a number of
        /// sectors.
        /// </summary>
        private const float ZoneSize = 64f;
        /// <summary>
        /// Upper limit on that sector count, however large the range.
        /// </summary>
        private const int SectorCap = 8;

        internal static void Register(PrivateArea ward)
        {
            // Only player-faction wards with a valid network view are tracked, and a second
            // Register for the same instance is ignored.
            if (ward == null || ward.m_ownerFaction != Character.Faction.Players) return;
            if (Instances.ContainsKey(ward)) return;
            ZNetView view = ward.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;

            WardInfo entry = new WardInfo
            {
                Zdo = view.GetZDO(),
                Position = ward.transform.position,
                Rotation = WardInfo.Yaw(ward.transform.rotation),
                BaseRadius = ward.m_radius,
                Instance = ward,
            };
            Instances[ward] = entry;
            Wards.Add(entry);
            // Once the instance is live, its remote copy is dropped so Known does not return the
            // ward twice.
            Remote.Remove(entry.Zdo.m_uid);
        }

        internal static void Unregister(PrivateArea ward)
        {
            if (ward == null || !Instances.TryGetValue(ward, out WardInfo entry)) return;
            Instances.Remove(ward);
            Wards.Remove(entry);
        }

        // Live entry for a PrivateArea instance, or null when not a player ward.
        internal static WardInfo Get(PrivateArea ward)
        {
            if (ward == null || !Instances.TryGetValue(ward, out WardInfo entry)) return null;
            // A registered entry whose Valid check fails is reported as null, the same as an
            // unknown ward.
            return entry.Valid ? entry : null;
        }

        // Every known player ward: loaded instances first, remote ZDOs after.
        internal static IEnumerable<WardInfo> Known()
        {
            // Walks backwards so RemoveAt does not skip the entry that slides into the freed
            // index.
            for (int i = Wards.Count - 1; i >= 0; i--)
            {
                WardInfo ward = Wards[i];
                // Unity's overloaded null check is also true for destroyed objects, so wards whose
                // object went away without an Unregister are pruned here.
                if (ward.Instance == null)
                {
                    Wards.RemoveAt(i);
                    continue;
                }
                if (ward.Valid) yield return ward;
            }
            foreach (WardInfo ward in Remote.Values)
            {
                if (ward.Valid) yield return ward;
            }
        }

        // ---- own zone query ---------------------------------------------
        // Reads sector ZDOs directly to find wards that have no loaded instance.

        internal static void RefreshRemote(Vector3 around)
        {
            // ZDOs that already back a live registered instance are skipped below, so loaded wards
            // never get a remote duplicate.
            HashSet<ZDOID> local = new HashSet<ZDOID>();
            foreach (WardInfo ward in Wards)
            {
                if (ward.Instance != null && ward.Valid) local.Add(ward.Zdo.m_uid);
            }

            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            foreach (ZDO zdo in WardZdosNear(around, MaxBoundingRadius))
            {
                if (local.Contains(zdo.m_uid)) continue;
                seen.Add(zdo.m_uid);
                // An existing remote entry is kept unless the ZDO object for that uid has changed,
                // in which case it is rebuilt from the new one.
                if (!Remote.TryGetValue(zdo.m_uid, out WardInfo known) || known.Zdo != zdo)
                {
                    Remote[zdo.m_uid] = WardInfo.FromZdo(zdo, null);
                }
            }

            // Drop anything the last query no longer returned.
            List<ZDOID> drop = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, WardInfo> entry in Remote)
            {
                // Entries are dropped when the latest query missed them or when they no longer
                // pass the Valid check.
                if (!seen.Contains(entry.Key) || !entry.Value.Valid) drop.Add(entry.Key);
            }
            foreach (ZDOID key in drop) Remote.Remove(key);
        }

        // Enabled player wards whose area covers the point.
        internal static List<WardInfo> ActiveWardsAt(Vector3 point)
        {
            Scratch.Clear();
            foreach (WardInfo ward in Known())
            {
                if (ward.Enabled && ward.Covers(point)) Scratch.Add(ward);
            }
            return Scratch;
        }

        // Upper bound on any ward's reach for the zone query: max size at a box corner.
        internal static float MaxBoundingRadius
        {
            // MaxSize, or a larger prefab radius that unset sizes fall back to, times a factor
            // just above √2, so a box corner at that size along both axes stays inside. For
            // example, a MaxSize of 40 gives a bound of about 56.57.
            get { return Mathf.Max(WardState.MaxSize, PrefabRadius.Values.DefaultIfEmpty(0f).Max()) * 1.4143f; }
        }

        // Authored base radius of a player ward prefab, memoised per prefab.
        internal static float WardPrefabRadius(int prefabHash)
        {
            // Hits return at once; a cached zero means the prefab is not a player ward.
            if (PrefabRadius.TryGetValue(prefabHash, out float cached)) return cached;
            float radius = 0f;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            PrivateArea pa = prefab != null ? prefab.GetComponent<PrivateArea>() : null;
            if (pa != null && pa.m_ownerFaction == Character.Faction.Players) radius = pa.m_radius;
            // Memoise only once the scene is up; at startup a miss must not stick.
            if (ZNetScene.instance != null) PrefabRadius[prefabHash] = radius;
            return radius;
        }

        private static List<ZDO> WardZdosNear(Vector3 point, float range)
        {
            List<ZDO> result = new List<ZDO>();
            if (ZDOMan.instance == null || ZoneSystem.instance == null) return result;
            // Converts range into a sector count: a range of 56.57 gives ceil(0.88) + 1 = 2
            // sectors, while a range of 500 gives 8 + 1 = 9, which the cap cuts to 8.
            int sectors = Mathf.Clamp(Mathf.CeilToInt(range / ZoneSize) + 1, 1, SectorCap);
            List<ZDO> main = new List<ZDO>();
            List<ZDO> outside = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point),
                new SimulationDistance(sectors, 0, true),
                main, outside);
            // Both lists returned by the sector search are filtered together below.
            main.AddRange(outside);

            // A ZDO present in both lists is kept once.
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            foreach (ZDO zdo in main)
            {
                if (zdo == null || !zdo.IsValid() || !seen.Add(zdo.m_uid)) continue;
                // Only prefabs with a positive player-ward radius pass.
                if (WardPrefabRadius(zdo.GetPrefab()) <= 0f) continue;
                // Height is ignored, so distance is measured in the horizontal plane only.
                Vector3 d = zdo.GetPosition() - point; d.y = 0f;
                if (d.magnitude > range) continue;
                result.Add(zdo);
            }
            return result;
        }

        // Field-read view of the wards reaching a point, rebuilt every call.
        internal static List<WardInfo> ActiveWardsFromZdos(Vector3 point)
        {
            // Each call builds fresh WardInfo objects from ZDO fields and touches neither the
            // instance registry nor Remote.
            List<WardInfo> result = new List<WardInfo>();
            foreach (ZDO zdo in WardZdosNear(point, MaxBoundingRadius))
            {
                WardInfo ward = WardInfo.FromZdo(zdo, null);
                if (ward.Enabled && ward.Covers(point)) result.Add(ward);
            }
            return result;
        }

        // First overlapping ward the player neither created nor is permitted on.
        internal static WardInfo ForeignWardOverlapping(WardInfo candidate, long playerId)
        {
            IEnumerable<WardInfo> others;
            // On the server the candidates come from a fresh sector read out to the candidate's
            // own bounding radius plus the largest possible ward reach, so any ward that could
            // touch it is found; otherwise Known is copied into a list first.
            if (Net.IsServer)
            {
                List<WardInfo> found = new List<WardInfo>();
                foreach (ZDO zdo in WardZdosNear(candidate.Position, candidate.BoundingRadius + MaxBoundingRadius))
                {
                    found.Add(WardInfo.FromZdo(zdo, null));
                }
                others = found;
            }
            else others = new List<WardInfo>(Known());

            foreach (WardInfo ward in others)
            {
                // The candidate is skipped when it matches a listed ward by ZDO uid, so a ward
                // never conflicts with itself.
                if (candidate.Zdo != null && ward.Zdo != null && ward.Zdo.m_uid == candidate.Zdo.m_uid) continue;
                // Wards the player created or is permitted on never block, however much they
                // overlap.
                if (ward.Creator == playerId || ward.IsPermitted(playerId)) continue;
                if (Overlap(candidate, ward)) return ward;
            }
            return null;
        }

        // ---- shape overlap -----------------------------------------------
        // Mixed circle/box pairs and box-box via SAT.

        internal static bool Overlap(WardInfo a, WardInfo b)
        {
            WardShape shapeA;
            float halfXa, halfZa;
            a.Extents(out shapeA, out halfXa, out halfZa);

            WardShape shapeB;
            float halfXb, halfZb;
            b.Extents(out shapeB, out halfXb, out halfZb);

            Vector2 ca = new Vector2(a.Position.x, a.Position.z);
            Vector2 cb = new Vector2(b.Position.x, b.Position.z);
            bool aCircle = shapeA == WardShape.Circle;
            bool bCircle = shapeB == WardShape.Circle;

            // For circles the half-extent is the radius; the test is strict, so radii 10 and 10
            // with centres 20 apart do not overlap.
            if (aCircle && bCircle) return (ca - cb).magnitude < halfXa + halfXb;
            if (aCircle) return CircleBox(ca, halfXa, cb, b.Rotation, halfXb, halfZb);
            // Arguments are swapped so the circle always comes first in CircleBox.
            if (bCircle) return CircleBox(cb, halfXb, ca, a.Rotation, halfXa, halfZa);
            return BoxBox(ca, a.Rotation, halfXa, halfZa, cb, b.Rotation, halfXb, halfZb);
        }

        private static void Axes(Quaternion rotation, out Vector2 x, out Vector2 z)
        {
            // The box axes are the rotated right and forward vectors flattened to the horizontal
            // plane and normalised, so any pitch does not shrink them.
            Vector3 rx = rotation * Vector3.right;
            Vector3 rz = rotation * Vector3.forward;
            x = new Vector2(rx.x, rx.z).normalized;
            z = new Vector2(rz.x, rz.z).normalized;
        }

        private static bool CircleBox(Vector2 circle, float r, Vector2 box, Quaternion rotation, float hx, float hz)
        {
            Vector2 x, z;
            Axes(rotation, out x, out z);
            Vector2 d = circle - box;
            // Clamping the offset in the box's own axes finds the nearest box point: with an
            // unrotated box of half-width 5 at the origin and a circle at (8,0) with radius 4, the
            // nearest point is (5,0), which lies 3 away, so they overlap.
            float localX = Mathf.Clamp(Vector2.Dot(d, x), -hx, hx);
            float localZ = Mathf.Clamp(Vector2.Dot(d, z), -hz, hz);
            Vector2 nearest = box + x * localX + z * localZ;
            return (circle - nearest).magnitude < r;
        }

        private static bool BoxBox(Vector2 ca, Quaternion ra, float halfXa, float halfZa,
                                   Vector2 cb, Quaternion rb, float halfXb, float halfZb)
        {
            Vector2 xAxisA, zAxisA, xAxisB, zAxisB;
            Axes(ra, out xAxisA, out zAxisA);
            Axes(rb, out xAxisB, out zAxisB);
            Vector2 d = cb - ca;

            // For two rectangles in a plane, their four edge directions are the only separating
            // axes that need testing.
            Vector2[] axes = { xAxisA, zAxisA, xAxisB, zAxisB };
            foreach (Vector2 axis in axes)
            {
                // Each box's half-width projected onto the axis is the sum of its half-extents
                // weighted by how closely each box axis lines up with it.
                float proj = halfXa * Mathf.Abs(Vector2.Dot(xAxisA, axis)) + halfZa * Mathf.Abs(Vector2.Dot(zAxisA, axis));
                float other = halfXb * Mathf.Abs(Vector2.Dot(xAxisB, axis)) + halfZb * Mathf.Abs(Vector2.Dot(zAxisB, axis));
                // A gap or exact touch on any one axis proves the boxes are apart.
                if (Mathf.Abs(Vector2.Dot(d, axis)) >= proj + other) return false;
            }
            return true;
        }

        // ---- permission --------------------------------------------------

        internal static bool IsCreator(WardInfo ward, long playerId)
        {
            // A player id of zero never counts as creator.
            return ward != null && playerId != 0 && ward.Creator == playerId;
        }

        // The creator gets every permission.
        internal static MemberPermission Permissions(WardInfo ward, long playerId)
        {
            if (ward == null || !ward.Valid || playerId == 0) return MemberPermission.None();
            if (IsCreator(ward, playerId)) return MemberPermission.All();
            // A player who is not on the ward's permitted list gets no permissions at all,
            // whatever per-member settings are stored.
            if (!ward.IsPermitted(playerId)) return MemberPermission.None();
            return ward.State.GetPermission(playerId);
        }

        internal static bool Has(WardInfo ward, long playerId, System.Func<MemberPermission, bool> check)
        {
            return check(Permissions(ward, playerId));
        }

        // Conflict rule: the player must pass every active ward covering the point.
        internal static bool AllowedAt(Vector3 point, long playerId, System.Func<MemberPermission, bool> check)
        {
            // With no active ward covering the point the loop never runs and access is granted.
            foreach (WardInfo ward in ActiveWardsAt(point))
            {
                if (!Has(ward, playerId, check)) return false;
            }
            return true;
        }

        internal static bool OperationAllowed(MemberPermission permission, ResourceOperation operation)
        {
            switch (operation)
            {
                case ResourceOperation.Build: return permission.build;
                case ResourceOperation.Craft: return permission.craft;
                case ResourceOperation.Upgrade: return permission.upgrade;
                // Storage operations are never blocked by member permissions, and neither is any
                // operation value not listed here.
                case ResourceOperation.Storage: return true;
                default: return true;
            }
        }

        // ---- shared storage gate -------------------------------------------

        // Creator always; a permitted member needs sharedStorage and useMaterials.
        internal static bool CanOpenPanel(WardInfo ward, long playerId)
        {
            if (ward == null || !ward.Valid || playerId == 0) return false;
            if (IsCreator(ward, playerId)) return true;
            // Members need shared storage switched on globally and on this ward before their
            // useMaterials permission is even checked.
            if (!SharedStorage.Enabled || !ward.State.sharedStorage) return false;
            return Has(ward, playerId, p => p.useMaterials);
        }
    }
}
