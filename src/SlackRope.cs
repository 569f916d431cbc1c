/*
 * Each Step takes both end positions, the rope length and the up direction, and advances a fixed
 * array of points. The points restart on the straight line between the ends on the first call or
 * after either end jumps. Accumulated time is then spent in fixed sub-steps: Verlet-integrate the
 * interior points, pin both ends, run relaxation passes that pull each link toward its share of
 * the length and keep each point within reach of both ends, then push points out of level
 * colliders. AddTo appends the current points in order from a to b. All instances share one probe
 * collider and one overlap buffer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WhiteKnuckleSwingHook
{
    // A slack rope hanging between two points, simulated with Verlet integration and length
    // relaxation.
    //
    // Collision is a simple push-out against level geometry, but with friction: a colliding
    // point's position is corrected by Unity's computed penetration along the contact normal, and
    // its tangential motion is damped there (prev pulled toward pos).
    internal class SlackRope
    {
        /// <summary>
        /// Point count, which gives the rope 63 links.
        /// </summary>
        private const int N = 64;
        /// <summary>
        /// Relaxation passes per sub-step; more passes leave the links closer to their rest length.
        /// </summary>
        private const int Iterations = 12;

        // Fixed internal time step. Frames advance the simulation in whole sub-steps with an
        // accumulator, so the rope's motion does not depend on the framerate.
        private const float SubStep = 1f / 120f;

        // Upper bound on internal steps per call, so a long stall cannot pile up steps.
        private const int MaxSubSteps = 3;

        /// <summary>
        /// Acceleration along -up; each sub-step adds Gravity times SubStep squared to a point's
        /// displacement.
        /// </summary>
        private const float Gravity = 15f;

        // Velocity retained per step, and how far a colliding point's previous position is pulled
        // toward its current one.
        private const float Damping = 0.985f;
        private const float GroundFriction = 0.8f;

        // Radius each free point is collided as.
        private const float Radius = 0.03f;

        // Distance either end may jump in one call before the rope restarts hanging straight.
        private const float ResetJump = 3f;

        private static UnityEngine.SphereCollider probe;

        private readonly Vector3[] pos = new Vector3[N];
        private readonly Vector3[] prev = new Vector3[N];

        private bool started;
        private Vector3 lastA;
        private Vector3 lastB;
        /// <summary>
        /// Unspent time carried over to the next call.
        /// </summary>
        private float pending;
        private static readonly Collider[] overlaps = new Collider[16];

        // Start hanging straight on the next step.
        public void Reset()
        {
            started = false;
        }

        public void Step(ENT_Player player, Vector3 a, Vector3 b, float length, Vector3 up, float dt)
        {
            // The rope is never shorter than the straight line.
            length = Mathf.Max(length, Vector3.Distance(a, b) * 1.001f);
            // Rest length of each link: a 6.3 m rope gives 0.1 m per link.
            var seg = length / (N - 1);
            if (!started || Vector3.Distance(a, lastA) > ResetJump || Vector3.Distance(b, lastB) > ResetJump)
            {
                for (var i = 0; i < N; i++)
                {
                    // Setting prev equal to pos starts every point at rest.
                    pos[i] = prev[i] = Vector3.Lerp(a, b, i / (float)(N - 1));
                }
                started = true;
                pending = 0f;
            }
            lastA = a;
            lastB = b;

            // Accumulate real time and spend it in fixed internal steps (at most MaxSubSteps per
            // call), keeping the remainder for the next frame.
            pending = Mathf.Min(pending + dt, SubStep * MaxSubSteps);
            while (pending >= SubStep)
            {
                pending -= SubStep;

                var gravityStep = -up * (Gravity * SubStep * SubStep);
                for (var i = 1; i < N - 1; i++)
                {
                    var current = pos[i];
                    // Verlet step: the move since the previous step stands for velocity, is
                    // damped, and gravity is added; the end points are skipped.
                    pos[i] += (current - prev[i]) * Damping + gravityStep;
                    prev[i] = current;
                }
                // Both ends are pinned to the given positions with prev equal, so they carry no
                // velocity into the links.
                pos[0] = prev[0] = a;
                pos[N - 1] = prev[N - 1] = b;
                for (var iteration = 0; iteration < Iterations; iteration++)
                {
                    for (var i = 0; i < N - 1; i++)
                    {
                        Link(i, seg);
                    }
                    Tethers(a, b, seg);
                }
                Collide(player);
            }
        }

        public void AddTo(List<Vector3> path)
        {
            for (var i = 0; i < N; i++)
            {
                path.Add(pos[i]);
            }
        }

        // Relax one link toward its rest length; the pinned end points do not move.
        private void Link(int i, float seg)
        {
            // A weight of 0 marks the pinned first and last points, so the whole correction for
            // that link goes to its other point.
            var wi = i == 0 ? 0f : 1f;
            var wj = i + 1 == N - 1 ? 0f : 1f;
            var w = wi + wj;
            if (w <= 0f)
            {
                return;
            }
            var d = pos[i + 1] - pos[i];
            var mag = d.magnitude;
            if (mag < 1e-6f)
            {
                return;
            }
            // Example: two free points 0.12 m apart with rest 0.1 m give w = 2, and each moves
            // 0.01 m toward the other, closing the gap to 0.1 m.
            var c = d * ((mag - seg) / (mag * w));
            pos[i] += c * wi;
            pos[i + 1] -= c * wj;
        }

        // No point may be farther from either end than the rope length between them.
        private void Tethers(Vector3 a, Vector3 b, float seg)
        {
            for (var i = 1; i < N - 1; i++)
            {
                // Point i lies i links from a, so it can be no farther than i * seg from a. For
                // example, point 10 with 0.1 m links stays within 1 m of a.
                var maxA = i * seg;
                var maxB = (N - 1 - i) * seg;
                var d = pos[i] - a;
                if (d.sqrMagnitude > maxA * maxA)
                {
                    pos[i] = a + d.normalized * maxA;
                }
                d = pos[i] - b;
                if (d.sqrMagnitude > maxB * maxB)
                {
                    pos[i] = b + d.normalized * maxB;
                }
            }
        }

        private void Collide(ENT_Player player)
        {
            for (var i = 1; i < N - 1; i++)
            {
                // Only interior points collide; the ends follow a and b.
                if (PushOut(player, ref pos[i]))
                {
                    // Damp the point's travel where it touches.
                    prev[i] = Vector3.Lerp(prev[i], pos[i], GroundFriction);
                }
            }
        }

        // Correct a point by the penetration of any level collider it overlaps. Colliders with a
        // non-kinematic Rigidbody and the player's own colliders are skipped. Returns true if a
        // push occurred, so the caller can damp that point's motion.
        private static bool PushOut(ENT_Player player, ref Vector3 p)
        {
            var c = Probe();
            // The radius is reset on every call before the probe is used.
            c.radius = Radius;
            var n = Physics.OverlapSphereNonAlloc(p, Radius, overlaps, GameRefs.GrappleMask, QueryTriggerInteraction.Ignore);
            var pushed = false;
            for (var i = 0; i < n; i++)
            {
                var other = overlaps[i];
                // The probe itself can turn up in the overlap results and is skipped.
                if (other == null || other == c)
                {
                    continue;
                }
                if (player != null && other.transform.IsChildOf(player.transform))
                {
                    continue;
                }
                if (other.attachedRigidbody != null && !other.attachedRigidbody.isKinematic)
                {
                    continue;
                }
                // The probe is tested at p through the pose passed here, not at its own transform;
                // dir and dist give the shortest move out of the collider.
                if (Physics.ComputePenetration(c, p, Quaternion.identity, other, other.transform.position, other.transform.rotation, out var dir, out var dist))
                {
                    // The extra 0.002 m pushes the point just past contact.
                    p += dir * (dist + 0.002f);
                    pushed = true;
                }
            }
            return pushed;
        }

        private static UnityEngine.SphereCollider Probe()
        {
            if (probe != null)
            {
                return probe;
            }
            var go = new GameObject("SwingHook_SlackRopeProbe");
            // Kept across scene loads so the static reference stays valid.
            Object.DontDestroyOnLoad(go);
            // Layer 2 (Ignore Raycast), far below the level.
            go.layer = 2;
            go.transform.position = new Vector3(0, -100000, 0);
            probe = go.AddComponent<UnityEngine.SphereCollider>();
            // As a trigger, the probe does not physically push anything.
            probe.isTrigger = true;
            return probe;
        }
    }
}
