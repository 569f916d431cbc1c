/*
 * Both patches act only while Rope.Active holds and the player is not noclipping. The prefix order
 * matters: Rope.Follow moves the pivot to its pose for this step before UpdateWraps sweeps against
 * it, and Active is checked again because Follow can drop the rope. The postfix ends with
 * Rope.EndStep, so the next step's wrap sweep starts from where the corrected player actually
 * ended. Vel and GravityMult read and write the player's private velocity and gravity multiplier
 * by reference.
 */
using HarmonyLib;
using UnityEngine;

namespace WhiteKnuckleSwingHook
{
    // The swing mechanics: while the rope is connected, the player's position is constrained by
    // it like the game's own grapple -- velocity pulling away from the pivot past the free length
    // is removed, and the body is pulled back in when it drifts past the rope.
    //
    // The prefix follows moving attachments, updates wraps, applies swing assist while airborne
    // and removes stretch; the postfix pulls the player back inside the rope after the move.
    // Noclip skips both.
    [HarmonyPatch(typeof(ENT_Player), "Movement")]
    internal static class RopePhysics
    {
        private static readonly AccessTools.FieldRef<ENT_Player, Vector3> Vel = AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");
        private static readonly AccessTools.FieldRef<ENT_Player, float> GravityMult = AccessTools.FieldRefAccess<ENT_Player, float>("gravityMult");

        private static void Prefix(ENT_Player __instance)
        {
            if (!Rope.Active || __instance.noclip)
            {
                return;
            }
            Rope.Follow(Time.fixedDeltaTime);
            if (!Rope.Active)
            {
                return;
            }
            // Sweep the wraps after the pivot reached its step pose, before the player's move.
            Rope.UpdateWraps(__instance);
            SwingAssist(__instance);
            RemoveStretch(__instance);
        }

        // After the move, pull the player back inside the free rope length and strip outward
        // velocity again.
        private static void Postfix(ENT_Player __instance)
        {
            if (!Rope.Active || __instance.noclip)
            {
                return;
            }

            var endPosition = Rope.RopeEnd(__instance);
            var fromPivot = endPosition - Rope.Pivot;
            var distance = fromPivot.magnitude;
            var overConstraint = distance - Rope.FreeLength;
            // Overruns under 0.01 m are tolerated.
            if (overConstraint > 0.01f)
            {
                var direction = fromPivot / distance;
                // The correction goes through the character controller, so it still collides, and
                // it is capped at 0.5 m per step: 0.3 m over moves back 0.3 m, and 2 m over moves
                // back 0.5 m.
                __instance.cCon.Move(-direction * Mathf.Min(overConstraint, 0.5f));
                RemoveStretch(__instance);
            }
            Rope.EndStep(__instance);
        }

        // While airborne below the pivot, add the part of this step's gravity that runs across
        // the rope, scaled by the assist setting.
        private static void SwingAssist(ENT_Player p)
        {
            var assist = SwingHookPlugin.SwingAssist.Value;
            if (assist <= 0f || p.IsGrounded(false))
            {
                return;
            }

            var toPivot = Rope.Pivot - Rope.RopeEnd(p);
            var up = p.GetPlayerUpVector();
            // Applies only when the pivot lies above the rope end along the player's up vector and
            // is not at the same spot.
            if (Vector3.Dot(toPivot, up) <= 0f || toPivot.sqrMagnitude < 0.0001f)
            {
                return;
            }

            // This step's velocity change from gravity, built from the player's own gravity
            // settings.
            var gravity = p.GetPlayerGravityVector() * (p.gravity * GravityMult(p)) * Time.fixedDeltaTime;
            // Dropping the component along the rope leaves the part that swings the player around
            // the pivot; with assist 1, that whole part is added.
            var tangential = Vector3.ProjectOnPlane(gravity, toPivot.normalized);
            Vel(p) += tangential * assist;
        }

        // Past the free length, remove the velocity moving away from the pivot, relative to the
        // pivot's own motion.
        private static void RemoveStretch(ENT_Player p)
        {
            var endPosition = Rope.RopeEnd(p);
            var fromPivot = endPosition - Rope.Pivot;
            var distance = fromPivot.magnitude;
            // "Over" means past the free length, wrapped segments subtracted.
            if (distance < Rope.FreeLength || distance < 0.0001f)
            {
                // Inside the free length the rope is slack and velocity is left untouched.
                return;
            }
            var direction = fromPivot / distance;
            var velocity = Vel(p);
            // PivotVelocity is scaled by VelocityUnitsPerMetre before being compared with the
            // player's velocity.
            var pivotVelocity = Rope.PivotVelocity * Rope.VelocityUnitsPerMetre;
            var outward = Vector3.Dot(velocity - pivotVelocity, direction);
            // A positive value means the player moves away from the pivot faster than the pivot
            // itself. Only that component is removed, so motion across the rope is kept.
            if (outward > 0f)
            {
                Vel(p) = velocity - direction * outward;
            }
        }
    }
}
