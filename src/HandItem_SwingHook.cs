/*
 * Runs the hook as a three-state machine. A held use throws from Idle, Update steps the flying
 * hook each frame, and once latched the hook is handed to Rope, which receives length changes from
 * reeling. In flight the hook falls under gravity and sweeps a sphere along its path. It bounces
 * off non-kinematic bodies and latches on other surfaces, while a wrap list records the corners
 * the rope bends around between hand and hook. Releasing use, hopping off, reeling fully in and
 * disabling the object all end in LetGo, which clears the wraps, detaches the rope and clears
 * Active.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace WhiteKnuckleSwingHook
{
    /// <summary>
    /// The hand item: throw the hook (left click), swing, reel, and let go.
    /// The hand object is built at runtime by CustomItem.
    /// </summary>
    public class HandItem_SwingHook : HandItem
    {
        public enum State { Idle, Flying, Latched }

        /// <summary>
        /// The hand item whose hook was last thrown; only that item's LetGo clears it.
        /// </summary>
        public static HandItem_SwingHook Active { get; private set; }

        public State CurrentState { get; private set; }
        public Vector3 HookPosition { get; private set; }
        public Vector3 HookVelocity { get; private set; }
        public bool IsOut { get { return CurrentState != State.Idle; } }

        /// <summary>
        /// This hand item is created at runtime, so its lists and events may
        /// still be unset.
        /// </summary>
        void Awake()
        {
            if (interactionModules == null) { interactionModules = new List<Item_InteractionModule>(); }
            if (itemCosmetics == null) { itemCosmetics = new List<Cosmetic_Item>(); }
            if (useStats == null) { useStats = new List<string>(); }
            if (simpleUseModules == null) { simpleUseModules = new List<SimpleModule>(); }
            if (itemUseEvent == null) { itemUseEvent = new UnityEvent(); }
            if (firstGrabEvent == null) { firstGrabEvent = new UnityEvent(); }
            canUseWhileHanging = true;

            // The held sprite is a child added when the hand item was built.
            Transform spriteT = transform.Find(SpriteChildName);
            // If the child is missing, sprite stays null, and LateUpdate and TryGetGripOnOverlay
            // do nothing.
            if (spriteT != null) { sprite = spriteT.GetComponent<SpriteRenderer>(); }
        }
        bool isUsing;
        bool waitForRelease;   // after a release hop, don't throw again until use restarts

        // The custom sprite used is added as a child of the hand item.
        public const string SpriteChildName = "SwingHook_Sprite";
        SpriteRenderer sprite;

        // Previous hook and hand positions, for corner sweeps.
        Vector3 prevHook, prevHand;
        /// <summary>
        /// Corners the rope bends around in flight, ordered from the hook side (index 0) to the
        /// hand side (last).
        /// </summary>
        readonly List<RopePoint> flightWraps = new List<RopePoint>();

        /// <summary>
        /// Once 12 wraps are held, no new corners are added, though unwrapping still runs.
        /// </summary>
        const int MaxFlightWraps = 12;
        /// <summary>
        /// A taut hook that comes closer than this to the wrap nearest it catches on that corner.
        /// </summary>
        const float CatchOnCornerDistance = 0.7f;
        /// <summary>
        /// Once reeling has taken over, a rope with no wraps that is reeled to this length or
        /// shorter is retrieved.
        /// </summary>
        const float RetrieveDistance = 1.2f;
        float flightLength;
        /// <summary>
        /// Set once the player reels during flight; from then on only reeling changes flightLength.
        /// </summary>
        bool reelControl;

        // --- item events ---

        public override void Use()
        {
            base.Use();
            // Only records the held state; Update throws on the next Idle frame.
            isUsing = true;
        }

        public override void StopUse()
        {
            base.StopUse();
            isUsing = false;
            // Releasing use clears the lock set by a release hop, so the next press can throw.
            waitForRelease = false;
            if (IsOut) { LetGo(true); }
        }

        public override void Update()
        {
            base.Update();
            ENT_Player player = ENT_Player.GetPlayer();
            if (player == null) { return; }

            switch (CurrentState) {
                case State.Idle:
                    // While use stays held, a new throw starts on the first Idle frame after the
                    // hook returns, unless a release hop set waitForRelease.
                    if (isUsing && !waitForRelease) { Throw(); }
                    break;
                case State.Flying:
                    Fly(Time.deltaTime);
                    break;
                case State.Latched:
                    WhileLatched(player, Time.deltaTime);
                    break;
            }
        }

        public override void LateUpdate()
        {
            base.LateUpdate();

            // Show the coil sprite while the hook is out, the held sprite otherwise.
            if (sprite != null) {
                // The current sprite is kept when the wanted one wasn't loaded.
                Sprite wanted = IsOut ? HookAssets.CoilSprite : HookAssets.HeldSprite;
                if (wanted != null && sprite.sprite != wanted) { sprite.sprite = wanted; }
            }
        }

        void OnDisable()
        {
            // A disabled component gets no Update, so an out hook is released here without a
            // sound.
            if (IsOut) { LetGo(false); }
        }

        /// <summary>
        /// Jump is always allowed; WhileLatched turns an airborne jump into a release hop.
        /// </summary>
        public override bool AllowJump() { return true; }

        // --- throwing ---

        void Throw()
        {
            Transform cam = Camera.main.transform;
            ENT_Player player = ENT_Player.GetPlayer();

            CurrentState = State.Flying;
            // The hook starts 0.3 units in front of the camera and moves along its view at
            // ThrowSpeed.
            HookPosition = cam.position + cam.forward * 0.3f;
            HookVelocity = cam.forward * SwingHookPlugin.ThrowSpeed.Value;
            IsTaut = false;
            flightLength = 0f;
            reelControl = false;
            flightWraps.Clear();
            prevHook = HookPosition;
            // These seed the sweeps in UpdateFlightWraps on the first flight step.
            prevHand = Rope.RopeEnd(player);
            Active = this;

            GameRefs.Play("grapple:prime", transform.position);
        }

        /// <summary>The rope is stretched to its full length.</summary>
        public bool IsTaut { get; private set; }

        /// <summary>
        /// Read-only view of the flight wraps; empty once the hook latches or is let go.
        /// </summary>
        internal IReadOnlyList<RopePoint> FlightWraps { get { return flightWraps; } }

        /// <summary>The rope out while the hook flies, from the hand through the wraps to the hook.</summary>
        internal float FlightLength { get { return flightLength; } }

        void Fly(float dt)
        {
            ENT_Player player = ENT_Player.GetPlayer();
            Vector3 up = player.GetPlayerUpVector();
            Vector3 hand = Rope.RopeEnd(player);

            // Points in the way can move.
            for (int i = flightWraps.Count - 1; i >= 0; i--) {
                // Wraps whose Follow returns false are dropped; iterating backwards keeps the
                // indices valid while removing.
                if (!flightWraps[i].Follow()) { flightWraps.RemoveAt(i); }
            }

            // Gravity.
            HookVelocity -= up * SwingHookPlugin.ThrowGravity.Value * dt;

            // Gravity acts along the player's up vector, so the arc bends toward the player's own
            // down.
            Vector3 end = HookPosition + HookVelocity * dt;
            Vector3 seg = end - HookPosition;
            RaycastHit hit;
            // A sphere of radius 0.1 is swept along this frame's move; hits on the player's own
            // colliders are ignored.
            if (seg.sqrMagnitude > 1e-8f && Physics.SphereCast(HookPosition, 0.1f,
                    seg.normalized, out hit, seg.magnitude, GameRefs.GrappleMask, QueryTriggerInteraction.Ignore)
                && !hit.collider.transform.IsChildOf(player.transform)) {
                // A non-kinematic body deflects the hook: velocity is mirrored about the normal
                // and cut to 35%, e.g. 10 units/s head-on returns at 3.5, and the hook is placed
                // 0.15 off the surface.
                if (hit.rigidbody != null && !hit.rigidbody.isKinematic) {
                    HookVelocity = Vector3.Reflect(HookVelocity, hit.normal) * 0.35f;
                    end = hit.point + hit.normal * 0.15f;
                    GameRefs.Play("grapple:latchhit", hit.point);
                } else {
                    // Anything else holds the hook; the body's transform, or else the collider's,
                    // is passed as what it is stuck to.
                    Latch(hit.point,
                        hit.rigidbody != null ? hit.rigidbody.transform : hit.collider.transform, hit.point, hand);
                    return;
                }
            }

            UpdateFlightWraps(player, end, hand);

            // fixedEnd is the last fixed point before the hook (the nearest wrap, or the hand
            // without wraps); fixedLen is the rope from the hand to that point.
            Vector3 fixedEnd = flightWraps.Count > 0 ? flightWraps[0].Position : hand;
            float fixedLen = RopeLengthFromHandTo(hand, 0);
            float maxRope = SwingHookPlugin.RopeLengthMax.Value;

            int reel = ReelInput(player, false);
            if (reel != 0) {
                reelControl = true;
                // Crouch (+1) lengthens at 1.5 times ReelSpeed and Sprint (-1) shortens at
                // ReelSpeed, e.g. ReelSpeed 4 over a 0.02 s frame gives +0.12 or -0.08.
                float speed = SwingHookPlugin.ReelSpeed.Value * (reel > 0 ? 1.5f : 1f);
                flightLength = Mathf.Clamp(flightLength + reel * speed * dt, 0f, maxRope);
            }
            // Until reeling takes over, let length follow the actual distance.
            if (!reelControl) {
                // Here the length only grows, to the rope actually out, and is capped at
                // RopeLengthMax.
                flightLength = Mathf.Min(maxRope, Mathf.Max(flightLength, fixedLen + Vector3.Distance(end, fixedEnd)));
            }

            // Reeled all the way in: let go instead of hovering at the hand.
            if (reelControl && flightWraps.Count == 0 && flightLength <= RetrieveDistance) {
                LetGo(true);
                return;
            }

            // The free stretch from the last fixed bend to the hook is held to the
            // remaining rope length.
            float freeLen = Mathf.Max(0f, flightLength - fixedLen);
            Vector3 freeStretch = end - fixedEnd;
            float d = freeStretch.magnitude;
            // Hysteresis: the rope turns taut at 99% of the free length and stays taut down to
            // 94%, e.g. with 10 free it tightens at 9.9 and slackens below 9.4.
            IsTaut = IsTaut ? d >= freeLen * 0.94f : d >= freeLen * 0.99f;
            if (d > freeLen && d > 0.0001f) {
                // Past the free length the hook is pulled back onto the sphere of that radius
                // around fixedEnd.
                Vector3 radial = freeStretch / d;
                Vector3 clamped = fixedEnd + radial * freeLen;

                // The rope is inelastic: if the move crosses geometry that the loose
                // string would have hit, the hook stops on that surface instead of
                // passing through it and bouncing back.
                Vector3 extra = clamped - HookPosition;
                RaycastHit crossHit;
                if (extra.sqrMagnitude > 1e-8f && Physics.SphereCast(HookPosition, 0.1f,
                        extra.normalized, out crossHit, extra.magnitude,
                        GameRefs.GrappleMask, QueryTriggerInteraction.Ignore)
                    && !crossHit.collider.transform.IsChildOf(player.transform)
                    && (crossHit.rigidbody == null || crossHit.rigidbody.isKinematic)) {
                    Latch(crossHit.point,
                        crossHit.rigidbody != null ? crossHit.rigidbody.transform : crossHit.collider.transform,
                        crossHit.point, hand);
                    return;
                }

                end = clamped;

                // Only the part moving further out is removed; the tangential part keeps
                // swinging, which is what makes the arc persist across the apex.
                float outward = Vector3.Dot(HookVelocity, radial);
                if (outward > 0f) { HookVelocity -= radial * outward; }
                // Damps 40% per second while held at the limit, e.g. 0.8% over a 0.02 s frame.
                HookVelocity *= 1f - Mathf.Clamp01(0.4f * dt);
            }

            // This frame's hook and hand positions start the next frame's corner sweeps.
            prevHook = HookPosition = end;
            prevHand = hand;

            // When a taut hook swings back within 0.7 of the nearest corner, that corner becomes
            // the anchor and the remaining wraps go to Rope.
            if (flightWraps.Count > 0 && IsTaut && Vector3.Distance(HookPosition, flightWraps[0].Position) < CatchOnCornerDistance) {
                RopePoint nearest = flightWraps[0];
                flightWraps.RemoveAt(0);
                Latch(nearest.Position, nearest.Target, nearest.Position, hand);
            }
        }

        /// <summary>
        /// Returns -1 while Sprint is pressed and +1 while Crouch is pressed, with Sprint taking
        /// precedence; otherwise 0, as also on the ground while moving and in the air unless
        /// allowInAir.
        /// </summary>
        static int ReelInput(ENT_Player player, bool allowInAir)
        {
            // 0 switches reeling off entirely.
            if (SwingHookPlugin.ReelSpeed.Value <= 0f) { return 0; }

            bool grounded = player.IsGrounded(false);
            if (!grounded && !allowInAir) { return 0; }

            // On the ground, moving is just walking; airborne, movement keys are
            // free to be used to swing the arc.
            bool moving = InputManager.GetVector("Move").vector.magnitude > 0.1f;
            if (grounded && moving) { return 0; }

            if (InputManager.GetButton("Sprint").Pressed) { return -1; }
            if (InputManager.GetButton("Crouch").Pressed) { return 1; }
            return 0;
        }

        // Rope length from the hand back along the wraps, down to the given index.
        float RopeLengthFromHandTo(Vector3 hand, int index)
        {
            // E.g. with wraps A (index 0) and B (last), index 0 gives |hand-B| + |B-A|.
            if (flightWraps.Count == 0) { return 0f; }

            float length = Vector3.Distance(hand, flightWraps[flightWraps.Count - 1].Position);
            for (int i = flightWraps.Count - 1; i > index; i--) {
                length += Vector3.Distance(flightWraps[i].Position, flightWraps[i - 1].Position);
            }
            return length;
        }

        void UpdateFlightWraps(ENT_Player player, Vector3 hook, Vector3 hand)
        {
            // New corners are first sought at the hook end, sweeping the hook-side segment as the
            // hook moves from prevHook to hook; a corner found there goes to index 0.
            if (flightWraps.Count < MaxFlightWraps) {
                Vector3 firstEnd = flightWraps.Count > 0 ? flightWraps[0].Position : hand;
                Vector3 firstStart = flightWraps.Count > 0 ? firstEnd : prevHand;

                RopePoint point;
                if (Rope.SweepCorner(player, firstStart, firstEnd, prevHook, hook, 0.3f, out point)) {
                    Rope.SetBend(point, hook, firstEnd);
                    flightWraps.Insert(0, point);
                } else if (flightWraps.Count > 0) {
                    Vector3 lastEnd = flightWraps[flightWraps.Count - 1].Position;
                    RopePoint last;
                    if (Rope.SweepCorner(player, lastEnd, lastEnd, prevHand, hand, 0.2f, out last)) {
                        Rope.SetBend(last, lastEnd, hand);
                        flightWraps.Add(last);
                    }
                }
            }

            // At most one wrap is removed at each end per frame: first the one nearest the hook,
            // then the one nearest the hand.
            if (flightWraps.Count > 0) {
                Vector3 next = flightWraps.Count > 1 ? flightWraps[1].Position : hand;
                if (Rope.ShouldUnwrap(player, flightWraps[0], hook, next)) { flightWraps.RemoveAt(0); }
            }
            if (flightWraps.Count > 0) {
                int last = flightWraps.Count - 1;
                Vector3 prev = last > 0 ? flightWraps[last - 1].Position : hook;
                if (Rope.ShouldUnwrap(player, flightWraps[last], prev, hand)) { flightWraps.RemoveAt(last); }
            }
        }

        /// <summary>
        /// Length is the wrapped rope from the hand plus the straight stretch from the nearest wrap
        /// or hand to the anchor, at least MinRopeLength; e.g. 3 + 2.5 = 5.5 stays 5.5 with a
        /// minimum of 2.
        /// </summary>
        void Latch(Vector3 anchor, Transform stuckTo, Vector3 soundAt, Vector3 hand)
        {
            CurrentState = State.Latched;

            float wrapLength = Vector3.Distance(anchor, flightWraps.Count > 0 ? flightWraps[0].Position : hand);
            float length = Mathf.Max(SwingHookPlugin.MinRopeLength.Value, RopeLengthFromHandTo(hand, 0) + wrapLength);
            Rope.Attach(this, anchor, length, stuckTo, flightWraps);
            flightWraps.Clear();

            // The latch sound plays at the hand item, the hit sound where the hook struck.
            GameRefs.Play("grapple:latch", transform.position);
            GameRefs.Play("grapple:latchhit", soundAt);
        }

        void WhileLatched(ENT_Player player, float dt)
        {
            // Jump while airborne breaks the rope and hops, like the barnacle hook.
            if (InputManager.GetButton("Jump").Down && !player.IsGrounded(true)) {
                // Stops an immediate rethrow while use is still held; StopUse clears it.
                waitForRelease = true;
                LetGo(true);
                // The hop is the game's grapple jump force times ReleaseHop, along the player's up
                // vector.
                player.AddForce(player.GetPlayerUpVector() * GameRefs.JumpForce * SwingHookPlugin.ReleaseHop.Value, "");
                return;
            }

            // Unlike in flight, reeling works in the air here.
            int reel = ReelInput(player, true);
            if (reel != 0) {
                float speed = SwingHookPlugin.ReelSpeed.Value * (reel > 0 ? 1.5f : 1f);
                Rope.ChangeLength(reel * speed * dt);
            }
        }

        public void LetGo(bool playSound)
        {
            // Repeat calls do nothing.
            if (CurrentState == State.Idle) { return; }

            CurrentState = State.Idle;
            flightWraps.Clear();
            Rope.Detach(this);
            if (Active == this) { Active = null; }

            if (playSound) { GameRefs.Play("grapple:letgo", transform.position); }
        }

        /// <summary>
        /// Gives the grip's world position on the held sprite: pixels over 100 per unit, e.g. (20,
        /// -26) becomes (0.2, -0.26), or (-0.2, -0.26) when flipped. Fails while the sprite is
        /// missing or disabled.
        /// </summary>
        public bool TryGetGripOnOverlay(out Vector3 point)
        {
            point = Vector3.zero;
            if (sprite == null || !sprite.enabled) { return false; }
            Vector2 px = HookAssets.GripPixels / HookAssets.SpritePixelsPerUnit;
            if (sprite.flipX) { px.x = -px.x; }   // the sprite is drawn mirrored (flipped X)
            point = sprite.transform.TransformPoint(px);
            return true;
        }
    }
}
