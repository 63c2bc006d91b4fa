/*
 * Replaces how a ward's range marker is drawn. A Harmony prefix on CircleProjector.Update calls
 * Draw every frame. Draw finds the ward that owns the projector, caching it per projector in
 * Owners, and reads the ward's shape through WardAccess. It then either resizes the game's own
 * circle or lays the projector's segment objects along a rectangle. PreviewWard and PreviewState
 * let one ward show an unconfirmed shape, and the private segment list and CreateSegments are
 * reached by reflection handles resolved once.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AdvancedWard
{
    internal static class AreaMarker
    {
        /// <summary>
        /// Upper bound on segment count for both the circle and the rectangle path; 8 is the lower
        /// bound.
        /// </summary>
        private const int MaxSegments = 400;

        // Preview overrides: when a preview is active for a ward, PreviewState
        // replaces that ward's confirmed shape in its marker.
        internal static PrivateArea PreviewWard;
        internal static WardState PreviewState;

        /// <summary>
        /// Null when the game lacks the member; Draw then falls back to letting the game draw a
        /// circle.
        /// </summary>
        private static readonly FieldInfo SegmentsField = AccessTools.Field(typeof(CircleProjector), "m_segments");
        private static readonly MethodInfo CreateSegmentsMethod = AccessTools.Method(typeof(CircleProjector), "CreateSegments");
        /// <summary>
        /// Ward and spacing cached per projector. Entries for destroyed projectors are removed only
        /// by CleanUp, which runs once the cache holds more than 256 entries.
        /// </summary>
        private static readonly Dictionary<CircleProjector, Owner> Owners = new Dictionary<CircleProjector, Owner>();

        /// <summary>
        /// Lazily yields the names of reflected members that could not be found; yields nothing
        /// when both resolved.
        /// </summary>
        internal static IEnumerable<string> MissingMembers()
        {
            if (SegmentsField == null)
            {
                yield return "CircleProjector.m_segments";
            }

            if (CreateSegmentsMethod == null)
            {
                yield return "CircleProjector.CreateSegments()";
            }
        }

        /// <summary>
        /// The return value is the prefix result. True lets the game's Update draw a circle from
        /// the m_radius and m_nrOfSegments set here, while false means the segments were already
        /// placed here.
        /// </summary>
        internal static bool Draw(CircleProjector projector)
        {
            if (projector == null)
            {
                return true;
            }

            if (!Owners.TryGetValue(projector, out Owner owner))
            {
                // Destroyed projectors are purged only when a new projector is first seen and the
                // cache is large.
                if (Owners.Count > 256)
                {
                    CleanUp();
                }

                PrivateArea ward = projector.GetComponentInParent<PrivateArea>();
                // Spacing is the arc length between segments in the projector's setup when it is
                // first seen. For example, radius 32 with 64 segments gives 2π·32/64 ≈ 3.14. The
                // floors of radius 1, 8 segments and spacing 0.5 keep it positive.
                owner = new Owner
                {
                    Ward = ward,
                    Spacing = Mathf.Max(0.5f, 6.2831855f * Mathf.Max(1f, projector.m_radius) / Mathf.Max(8, projector.m_nrOfSegments))
                };
                Owners[projector] = owner;
            }

            // A projector not under a registered ward leaves the game's behaviour unchanged.
            WardInfo info = owner.Ward != null ? WardAccess.Get(owner.Ward) : null;
            if (info == null)
            {
                return true;
            }

            // A live preview of THIS ward's shape takes precedence; otherwise the
            // confirmed shape.
            bool preview = PreviewWard == owner.Ward && PreviewState != null;
            // For a circle, halfWidth serves as the radius.
            WardInfo.Extents(preview ? PreviewState : info.State, info.BaseRadius, out WardShape shape, out float halfWidth, out float halfDepth);
            if (shape == WardShape.Circle || SegmentsField == null || CreateSegmentsMethod == null)
            {
                // Circle (exactly as the base game) or unreadable internals:
                // CircleProjector draws the circle itself.
                projector.m_radius = halfWidth;
                // Keeps the original spacing: a 20 m circle at spacing 3.14 gives
                // round(125.66/3.14) = 40 segments, clamped to 8..400.
                projector.m_nrOfSegments = Mathf.Clamp(
                    Mathf.RoundToInt(6.2831855f * halfWidth / owner.Spacing), 8, MaxSegments);
                return true;
            }

            // Rectangular footprint: rebuild the segments and place them along
            // the rectangle's perimeter instead of the circle.
            float perimeter = 4f * (halfWidth + halfDepth);
            // Half extents 10 and 5 give a perimeter of 60; at spacing 3 that is 20 segments.
            projector.m_nrOfSegments = Mathf.Clamp(
                Mathf.RoundToInt(perimeter / owner.Spacing), 8, MaxSegments);

            try
            {
                // Rebuilds the segment objects for the new m_nrOfSegments; this has to run before
                // m_segments is read.
                CreateSegmentsMethod.Invoke(projector, null);
                if (!(SegmentsField.GetValue(projector) is List<GameObject> segments))
                {
                    return true;
                }

                Vector3 center = projector.transform.position;
                Quaternion rotation = info.Rotation;
                // Bounded by both values so indexing stays inside the list.
                int count = Mathf.Min(projector.m_nrOfSegments, segments.Count);
                float step = perimeter / count;
                // A time-driven offset along the perimeter, wrapped to [0, perimeter), so the
                // markers travel around the outline.
                float phase = Mathf.Repeat(Time.time * projector.m_speed * info.BaseRadius, perimeter);

                for (int index = 0; index < count; index++)
                {
                    GameObject segment = segments[index];
                    if (segment == null)
                    {
                        continue;
                    }

                    Vector3 local = PointOnRectangle(Mathf.Repeat(index * step + phase, perimeter),
                        halfWidth, halfDepth, out Vector3 tangent);
                    Vector3 world = center + rotation * local;

                    // Casts from 500 m above, down 1000 m, against the projector's mask to put
                    // each segment on the ground; on a miss, the ward's height is kept.
                    if (Physics.Raycast(world + Vector3.up * 500f, Vector3.down, out RaycastHit hit, 1000f, projector.m_mask.value))
                    {
                        world.y = hit.point.y;
                    }

                    segment.transform.position = world;
                    // Faces each segment along its edge, turned with the ward's rotation.
                    segment.transform.rotation = Quaternion.LookRotation(rotation * tangent, Vector3.up);
                }

                // Skips the game's Update so it does not redraw a circle over the rectangle.
                return false;
            }
            catch (System.Exception exception)
            {
                // Any reflection or runtime failure is logged and the game's own drawing runs
                // instead.
                Plugin.LogWarning("Ward marker drawing failed: " + exception.GetBaseException().Message);
                return true;
            }
        }

        /// <summary>Point at distance d along the perimeter of the rectangle
        /// with half extents hx and hz, starting at the (-hx, hz) corner; the
        /// direction of travel is returned in tangent.</summary>
        private static Vector3 PointOnRectangle(float d, float hx, float hz, out Vector3 tangent)
        {
            float width = 2f * hx;
            float depth = 2f * hz;
            // Edges are walked in order: top (+z), right, bottom, left. With hx=10 and hz=5, d=25
            // is past the 20 m top edge, leaving 5 on the right edge, which gives (10, 0, 0)
            // heading back.
            if (d < width)
            {
                tangent = Vector3.right;
                return new Vector3(-hx + d, 0f, hz);
            }
            d -= width;
            if (d < depth)
            {
                tangent = Vector3.back;
                return new Vector3(hx, 0f, hz - d);
            }
            d -= depth;
            if (d < width)
            {
                tangent = Vector3.left;
                return new Vector3(hx - d, 0f, -hz);
            }
            d -= width;
            tangent = Vector3.forward;
            // Min clamps d to the last edge, so a d at or past the full perimeter ends on the
            // starting corner.
            return new Vector3(-hx, 0f, -hz + Mathf.Min(d, depth));
        }

        private static void CleanUp()
        {
            // Destroyed projectors are collected first, since removing keys from Owners while
            // enumerating it would throw. The null test uses Unity's overloaded comparison, which
            // is true for destroyed objects.
            List<CircleProjector> stale = new List<CircleProjector>();
            foreach (CircleProjector projector in Owners.Keys)
            {
                if (projector == null)
                {
                    stale.Add(projector);
                }
            }

            foreach (CircleProjector projector in stale)
            {
                Owners.Remove(projector);
            }
        }

        /// <summary>
        /// Per-projector cache entry: the ward found in the projector's parents, which may be null,
        /// and the segment spacing.
        /// </summary>
        private sealed class Owner
        {
            internal PrivateArea Ward;
            internal float Spacing;
        }
    }
}
