/*
 * Keeps the single active rope as an ordered list of points: index 0 is the hook anchor, each
 * later point is a corner wrapped around geometry, and the last is the pivot the player swings
 * from. Attach fills the list and resets the per-step tracking; Detach clears it only for the
 * owner that attached it. Each physics step the caller runs Follow, so stuck points ride their
 * moving transforms and the pivot's velocity is measured. It then runs UpdateWraps, which sweeps
 * the free segment between last step's and this step's player end, may add one corner and may pop
 * the newest. EndStep then records the player end for the next sweep. Length is the whole rope,
 * and subtracting the wrapped part leaves FreeLength for the swing.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WhiteKnuckleSwingHook
{
    // A point on the rope, optionally stuck to a transform so that it moves with it.
    internal class RopePoint
    {
        /// <summary>
        /// World position; for a stuck point, Follow recomputes it from Local.
        /// </summary>
        public Vector3 Position;
        public Transform Target;
        /// <summary>
        /// Position in Target's local space, kept in step with Position by the constructor and
        /// MoveTo.
        /// </summary>
        public Vector3 Local;
        /// <summary>
        /// Records whether the point was stuck at creation, so a destroyed Target, which compares
        /// equal to null, is told apart from a free point.
        /// </summary>
        public bool HasTarget;

        // Direction the corner is offset from the surface it wraps; coils stack along it.
        public Vector3 OutDir;

        // Which way the rope bends around this corner, recorded when the corner was made.
        public Vector3 BendAxis;
        public bool HasBend;

        public RopePoint(Vector3 position, Transform target)
        {
            Position = position;
            Target = target;
            HasTarget = target != null;
            if (HasTarget)
            {
                Local = target.InverseTransformPoint(position);
            }
        }
        // Every move re-derives the local offset on the target.
        public void MoveTo(Vector3 position)
        {
            Position = position;
            if (HasTarget && Target != null)
            {
                Local = Target.InverseTransformPoint(position);
            }
        }

        // Returns false when the target is gone or inactive.
        public bool Follow()
        {
            if (!HasTarget)
            {
                return true;
            }

            // A destroyed Unity object compares equal to null here, so this test catches both
            // removal and deactivation.
            if (Target == null || !Target.gameObject.activeInHierarchy)
            {
                return false;
            }
            Position = Target.TransformPoint(Local);
            return true;
        }
    }

    // The one active rope: its anchor, the corners it wraps around level geometry, and its length.
    internal static class Rope
    {
        /// <summary>
        /// Factor that RemoveStretch applies to PivotVelocity before comparing it with the player's
        /// velocity field.
        /// </summary>
        public const float VelocityUnitsPerMetre = 1f / 175f;

        /// <summary>
        /// Cap on anchor plus corners. TryWrap adds no corner once the cap is reached, and the cap
        /// also bounds how many coils StackOnCoils climbs.
        /// </summary>
        private const int MaxPoints = 64;

        /// <summary>
        /// A new corner this close to the current pivot counts as the same contact and is
        /// discarded.
        /// </summary>
        private const float SameContactDistance = 0.05f;

        // Spacing between stacked coils.
        private const float CoilSpacing = 0.08f;

        // Sphere radius used when sweeping the rope.
        public const float Thickness = 0.04f;
        public const float WrapOffset = Thickness + 0.06f;

        public static HandItem_SwingHook Owner;
        public static readonly List<RopePoint> Points = new List<RopePoint>();
        public static float Length;
        private static readonly RaycastHit[] hits = new RaycastHit[16];

        /// <summary>
        /// Anchor and Pivot index into Points and need at least one point, which Active guarantees.
        /// A disabled owner makes the rope inactive even though its points remain.
        /// </summary>
        public static bool Active => Owner != null && Owner.isActiveAndEnabled && Points.Count > 0;
        public static Vector3 Anchor => Points[0].Position;
        public static Vector3 Pivot => Points[Points.Count - 1].Position;

        // Velocity of the point the rope currently pivots on, so stretch removal follows a moving pivot.
        public static Vector3 PivotVelocity;
        private static Vector3 lastPivot;
        private static RopePoint lastPivotPoint;

        // The player position from the end of the previous physics update, to sweep the rope's
        // end from last step's position to this step's position.
        private static Vector3 lastPlayerPos;
        private static bool hasLastPlayerPos;

        /// <summary>
        /// Sums the segments from the anchor through every corner to the pivot. For example, anchor
        /// to corner 3 m plus corner to pivot 2 m gives 5 m; with only the anchor the sum is zero.
        /// </summary>
        public static float WrappedLength
        {
            get
            {
                var total = 0f;
                for (var i = 1; i < Points.Count; i++)
                {
                    total += Vector3.Distance(Points[i - 1].Position, Points[i].Position);
                }
                return total;
            }
        }
        /// <summary>
        /// Rope left between the pivot and the player, floored at 0.3 m so the constraint never
        /// collapses: Length 10 with 9.9 m wrapped gives 0.3, not 0.1.
        /// </summary>
        public static float FreeLength => Mathf.Max(0.3f, Length - WrappedLength);

        /// <summary>
        /// Replaces any previous rope. The optional wraps become corners after the anchor, and the
        /// last of them becomes the pivot.
        /// </summary>
        public static void Attach(HandItem_SwingHook owner, Vector3 anchor, float length, Transform stuckTo, IEnumerable<RopePoint> wraps = null)
        {
            Owner = owner;
            Length = length;
            Points.Clear();
            Points.Add(new RopePoint(anchor, stuckTo));
            if (wraps != null)
            {
                Points.AddRange(wraps);
            }
            PivotVelocity = Vector3.zero;
            // Seeding the pivot tracking here lets the first Follow measure real pivot motion from
            // the attach position.
            lastPivotPoint = Points[Points.Count - 1];
            lastPivot = lastPivotPoint.Position;
            // The first wrap sweep after attaching starts and ends at the player's current rope
            // end, since no earlier position exists yet.
            hasLastPlayerPos = false;
        }

        public static void Detach(HandItem_SwingHook owner)
        {
            // Calls from a different item leave the current rope alone; Length keeps its last
            // value after a detach.
            if (Owner != owner)
            {
                return;
            }
            Owner = null;
            Points.Clear();
            PivotVelocity = Vector3.zero;
        }

        public static void ChangeLength(float delta)
        {
            // The upper bound is the configured maximum, or the current length if that is already
            // longer, so such a rope can only be shortened.
            var max = Mathf.Max(SwingHookPlugin.RopeLengthMax.Value, Length);
            // The lower bound keeps MinRopeLength of free rope beyond the wraps, unless Length is
            // already below that. Example: Length 8, wrapped 5, minimum 1 and delta -4 give
            // Clamp(4, 6, max) = 6. With Length 5.5 the bound is 5.5, so shortening has no effect
            // but lengthening does. Since lower <= Length <= max, the range is never inverted.
            Length = Mathf.Clamp(Length + delta, Mathf.Min(WrappedLength + SwingHookPlugin.MinRopeLength.Value, Length), max);
        }

        // Follow the moving transforms the rope is stuck to (and let go if the anchor's is gone).
        public static void Follow(float dt)
        {
            if (!Points[0].Follow())
            {
                // A lost anchor drops the whole rope through the owner and skips the rest of the
                // update.
                Owner?.LetGo(true);
                return;
            }
            // Walking backwards keeps RemoveAt from shifting points not yet visited. Index 0 is
            // never removed here, so at least one point remains.
            for (var i = Points.Count - 1; i >= 1; i--)
            {
                if (!Points[i].Follow())
                {
                    // Drop wrap points whose target is gone.
                    Points.RemoveAt(i);
                }
            }

            // Where the pivot is moving. A change of pivot point or a jump is not movement.
            var pivot = Points[Points.Count - 1];
            var velocity = pivot.Position - lastPivot;
            // Example: the same pivot moving 0.02 m in a 0.02 s step gives 1 m/s. A new pivot
            // point, a jump over 5 m or a non-positive dt gives zero.
            PivotVelocity = pivot != lastPivotPoint || velocity.magnitude > 5f || dt <= 0 ? Vector3.zero : velocity / dt;
            lastPivot = pivot.Position;
            lastPivotPoint = pivot;
        }

        // Wrap around what the rope's free segment newly hits, then unwrap the last corner if it
        // is no longer needed.
        public static void UpdateWraps(ENT_Player player)
        {
            var playerPos = RopeEnd(player);
            // On the first step after Attach, both sweep poses are the current end.
            var fromPlayer = hasLastPlayerPos ? lastPlayerPos : playerPos;
            if (Points.Count < MaxPoints)
            {
                TryWrap(player, fromPlayer, playerPos);
            }
            // Wrapping runs before unwrapping in the same step, so a corner just added is tested
            // at once against the point before it. Its recorded bend normally keeps it in place.
            TryUnwrap(player, playerPos);
        }

        public static void EndStep(ENT_Player player)
        {
            lastPlayerPos = RopeEnd(player);
            hasLastPlayerPos = true;
        }

        // The rope attaches 0.3 m above the player's origin along the player's up vector.
        public static Vector3 RopeEnd(ENT_Player p)
        {
            return p.transform.position + p.GetPlayerUpVector() * 0.3f;
        }

        #region wrapping
        private static void TryWrap(ENT_Player player, Vector3 fromPlayer, Vector3 toPlayer)
        {
            var fromPivot = Pivot;
            // The pivot end is held fixed while the player end moves from its last position to its
            // current one; hits within 0.2 m of the player end are ignored.
            if (SweepCorner(player, fromPivot, fromPivot, fromPlayer, toPlayer, 0.2f, out var corner))
            {
                // The current pivot is left out of the coil search, since the new corner is
                // wrapped around from it.
                StackOnCoils(corner, Points.Count - 1);
                // The bend is recorded against the old pivot and this step's player end, before
                // the corner becomes the new pivot.
                SetBend(corner, fromPivot, toPlayer);
                Points.Add(corner);
            }
        }

        // A new corner that lands on an existing coil is moved one coil spacing out along that
        // coil's direction, so a winding stacks.
        private static void StackOnCoils(RopePoint corner, int skip)
        {
            for (var stacked = 0; stacked < MaxPoints; stacked++)
            {
                RopePoint coil = null;
                for (var j = 1; j < Points.Count; j++)
                {
                    // Only points with an OutDir count as coils, which means corners made by
                    // MakeCorner; the anchor at index 0 is never one. Matching at 0.9 of the
                    // spacing (0.072 m) means a corner just moved a full 0.08 m off a coil is not
                    // matched by that coil again.
                    if (j != skip && Points[j].OutDir != Vector3.zero && Vector3.Distance(Points[j].Position, corner.Position) < CoilSpacing * 0.9f)
                    {
                        coil = Points[j];
                        break;
                    }
                }
                if (coil == null)
                {
                    return;
                }
                // A corner can climb several coils in turn: moved off one coil, it may land within
                // 0.072 m of the next one out, and the loop repeats until no coil is near.
                corner.MoveTo(coil.Position + coil.OutDir * CoilSpacing);
                corner.OutDir = coil.OutDir;
            }
        }

        private static void TryUnwrap(ENT_Player player, Vector3 playerPos)
        {
            // With only the anchor there is no corner to remove.
            if (Points.Count < 2)
            {
                return;
            }
            // Only the newest corner can unwrap, at most one per step, tested against the point
            // before it and the player end.
            var corner = Points[Points.Count - 1];
            if (ShouldUnwrap(player, corner, Points[Points.Count - 2].Position, playerPos))
            {
                Points.RemoveAt(Points.Count - 1);
            }
        }

        // Sweeps the rope segment between two poses. The first sampled pose where it is blocked
        // yields a corner at the hit, refined by bisection from the last clear pose. If the start
        // pose is already blocked, the start is pushed back along the motion until it is clear.
        public static bool SweepCorner(ENT_Player player, Vector3 aFrom, Vector3 aTo, Vector3 bFrom, Vector3 bTo, float minFromB, out RopePoint corner)
        {
            corner = null;
            if (SegmentBlocked(player, aFrom, aTo, bFrom, bTo, 0f, minFromB, out _))
            {
                // Scales 2, 4, 8, 16 and 32 extend the start pose backwards along the motion, and
                // the first clear one is used. If all stay blocked, the original start is kept,
                // and the sample at t = 0 yields a corner from that hit using its surface normal.
                for (var scale = 2f; scale <= 32f; scale *= 2f)
                {
                    var aBack = aTo + (aFrom - aTo) * scale;
                    var bBack = bTo + (bFrom - bTo) * scale;
                    if (!SegmentBlocked(player, aBack, aTo, bBack, bTo, 0f, minFromB, out _))
                    {
                        aFrom = aBack;
                        bFrom = bBack;
                        break;
                    }
                }
            }
            var path = Vector3.Distance(aFrom, aTo) + Vector3.Distance(bFrom, bTo);
            // The sample count grows with the distance both ends travel: 10 per metre, capped at
            // 16, plus 2 so both poses are always tested. For example, 0.5 m of travel gives 7
            // samples at t = 0, 1/6, ..., 1.
            var steps = 2 + Mathf.Min(16, Mathf.RoundToInt(path * 10f));
            var straight = -1f;
            for (var n = 0; n < steps; n++)
            {
                var t = steps > 1 ? (float)n / (steps - 1) : 1f;
                if (!SegmentBlocked(player, aFrom, aTo, bFrom, bTo, t, minFromB, out var hit))
                {
                    straight = t;
                    continue;
                }
                if (straight >= 0f)
                {
                    var clear = straight;
                    var blocked = t;
                    // Ten halvings narrow the gap between the last clear t and the first blocked t
                    // to 1/1024 of a sample interval. The hit kept is from the blocked pose
                    // nearest the clear side.
                    for (var search = 0; search < 10; search++)
                    {
                        var midpoint = (clear + blocked) * 0.5f;
                        if (SegmentBlocked(player, aFrom, aTo, bFrom, bTo, midpoint, minFromB, out var midpointHit))
                        {
                            blocked = midpoint;
                            hit = midpointHit;
                        }
                        else
                        {
                            clear = midpoint;
                        }
                    }
                    var aNow = Vector3.Lerp(aFrom, aTo, t);
                    var bNow = Vector3.Lerp(bFrom, bTo, t);
                    // The hit is projected onto the segment at the first blocked sample and onto
                    // the last clear segment. Their difference, with the rope-parallel part
                    // removed, points the way the rope swept in from.
                    var bClose = ClosestPointOnSegment(aNow, bNow, hit.point);
                    var aStraight = ClosestPointOnSegment(Vector3.Lerp(aFrom, aTo, straight), Vector3.Lerp(bFrom, bTo, straight), hit.point);
                    var axis = (bNow - aNow).normalized;

                    // Offset the corner toward where the rope came from, blended with the surface normal.
                    var lead = Vector3.ProjectOnPlane(aStraight - bClose, axis);
                    var outDir = (lead.sqrMagnitude > 1e-10f ? lead.normalized : Vector3.zero) + 0.5f * hit.normal;
                    corner = MakeCorner(hit, outDir.sqrMagnitude > 1e-6f ? outDir.normalized : hit.normal);
                }
                else
                {
                    corner = MakeCorner(hit, hit.normal);
                }
                // In TryWrap aTo is the pivot, so a hit this close to it is the surface the rope
                // already wraps.
                if (Vector3.Distance(corner.Position, aTo) < SameContactDistance)
                {
                    corner = null;
                    return false;
                }
                return true;
            }
            return false;
        }

        // Whether the rope between the two poses, interpolated at t, hits something clear of both ends.
        private static bool SegmentBlocked(ENT_Player player, Vector3 aFrom, Vector3 aTo, Vector3 bFrom, Vector3 bTo, float t, float minFromB, out RaycastHit hit)
        {
            var a = Vector3.Lerp(aFrom, aTo, t);
            var b = Vector3.Lerp(bFrom, bTo, t);
            var distance = Vector3.Distance(a, b);
            // The 0.03 m lower bound ignores contacts right at a; the upper bound ignores the last
            // minFromB before b. For example, a 5 m segment with minFromB 0.2 counts hits between
            // 0.03 m and 4.8 m.
            return Cast(player, a, b, out hit) && hit.distance > 0.03f && hit.distance < distance - minFromB;
        }


        public static Vector3 ClosestPointOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            // t is the projection of p onto the segment, clamped to the ends. The Max guard
            // returns a for a zero-length segment instead of dividing by zero.
            var t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return a + ab * t;
        }
        #endregion

        #region primitives
        private static RopePoint MakeCorner(RaycastHit hit, Vector3 outDir)
        {
            // A hit on a rigidbody sticks the corner to the body's transform, otherwise to the
            // collider's, so Follow carries the corner with whatever it hit.
            var target = hit.rigidbody != null ? hit.rigidbody.transform : hit.collider.transform;
            // The corner sits WrapOffset off the surface along outDir, farther than the sweep
            // radius, so later sweeps from it do not start touching that surface.
            return new RopePoint(hit.point + outDir * WrapOffset, target) { OutDir = outDir };
        }

        public static Vector3 BendAxis(Vector3 a, Vector3 corner, Vector3 b)
        {
            // Cross product of the incoming and outgoing directions. Its direction tells which way
            // the rope turns at the corner, and it shrinks to zero when the three points line up.
            return Vector3.Cross(corner - a, b - corner);
        }

        // Record which way the rope goes around the corner.
        public static void SetBend(RopePoint corner, Vector3 hookSide, Vector3 playerSide)
        {
            var axis = BendAxis(hookSide, corner.Position, playerSide);
            // A near-straight rope at creation records no bend, and ShouldUnwrap then relies only
            // on the line past the corner being clear.
            corner.HasBend = axis.sqrMagnitude > 1e-8f;
            if (corner.HasBend)
            {
                corner.BendAxis = axis.normalized;
            }
        }

        // A corner is unwound once the rope no longer bends around it the recorded way and the
        // straight line past it is clear.
        public static bool ShouldUnwrap(ENT_Player player, RopePoint corner, Vector3 hookSide, Vector3 playerSide)
        {
            // A positive dot means the rope still turns the same way as when the corner was made,
            // so the corner stays.
            if (corner.HasBend && Vector3.Dot(BendAxis(hookSide, corner.Position, playerSide), corner.BendAxis) > 0f)
            {
                return false;
            }
            return !Blocked(player, hookSide, playerSide);
        }

        // Blocked when a cast in either direction hits something.
        public static bool Blocked(ENT_Player player, Vector3 a, Vector3 b)
        {
            // Cast drops overlaps at its start, so casting from each end also catches geometry
            // enclosing the other end.
            return Cast(player, a, b, out _) || Cast(player, b, a, out _);
        }

        public static bool Cast(ENT_Player player, Vector3 a, Vector3 b, out RaycastHit best)
        {
            best = default(RaycastHit);
            var dir = b - a;
            var distance = dir.magnitude;
            if (distance < 0.001f)
            {
                return false;
            }
            // Hits go into the shared 16-entry buffer, and the loop keeps the nearest one that is
            // not on the player's own hierarchy.
            var count = Physics.SphereCastNonAlloc(a, Thickness, dir / distance, hits, distance, GameRefs.GrappleMask, QueryTriggerInteraction.Ignore);
            var nearest = float.MaxValue;
            for (var i = 0; i < count; i++)
            {
                var hit = hits[i];
                if (hit.collider == null || hit.collider.transform.IsChildOf(player.transform))
                {
                    continue;
                }
                // Overlaps at the cast's start report no contact point.
                if (hit.distance <= 0f && hit.point == Vector3.zero)
                {
                    continue;
                }
                if (hit.distance < nearest)
                {
                    nearest = hit.distance;
                    best = hit;
                }
            }
            return nearest < float.MaxValue;
        }
        #endregion
    }
}
