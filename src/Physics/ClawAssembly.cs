/*
 * Runs one claw-machine grab cycle as a state machine and holds a caught prize with a spring
 * force. Configure sets the tier and parks the claw; BeginAiming starts a cycle, MoveGantry steers
 * only while aiming, and TriggerDrop starts the descent. From there Update steps through
 * Descending, Closing, Lifting, ReturningToChute, Releasing and Resetting back to Idle, writing
 * gantry, cable, prong and sway values to the transforms every frame. The grab and the two
 * transport slip checks are random rolls built from tier values, luck, prize weight and grab
 * accuracy. FixedUpdate pulls the gripped prize toward an anchor under the prongs and drops it
 * when it falls too far behind.
 */
using System;
using UnityEngine;

namespace LethalClawMachine.Physics
{
    /// <summary>
    /// Gantry X and Z are written as local positions of CarriageX and RailZ, so all XZ values below
    /// are in the space of those transforms' parents.
    /// </summary>
    public class ClawAssembly : MonoBehaviour
    {
        /// <summary>
        /// MoveGantry clamps to these limits; the return and reset moves head straight for their
        /// fixed targets and do not clamp.
        /// </summary>
        public const float MinX = -0.54f;
        public const float MaxX = 0.54f;
        public const float MinZ = -0.44f;
        public const float MaxZ = 0.44f;

        /// <summary>
        /// The cable length when parked at the top; Configure sets it and the end of Lifting snaps
        /// back to it.
        /// </summary>
        public const float TopCableLength = 0.14f;
        /// <summary>
        /// UpdateDescending stops and closes here even if no prize was touched.
        /// </summary>
        public const float MaxCableLength = 0.84f;

        // Default parked home position and chute coordinate
        public static readonly Vector2 HomeXZ = new Vector2(0.05f, 0f);
        /// <summary>
        /// ReturningToChute moves to this point, and Releasing starts once the gantry is within
        /// 0.01 of it.
        /// </summary>
        public static readonly Vector2 ChuteTargetXZ = new Vector2(-0.44f, -0.34f);

        public Transform RailZ;
        public Transform CarriageX;
        public Transform CableVisual;
        public Transform ClawHub;
        public Transform[] ProngPivots;
        public Collider[] ProngColliders;
        public Transform GrabCenterPoint;

        /// <summary>
        /// Set by Configure; MoveGantry and every moving state read its speeds, grip and slip
        /// values, so Configure must run before a cycle begins.
        /// </summary>
        private ClawTierSettings _tier;
        /// <summary>
        /// Clamped to 0..1 by BeginAiming and used to scale the magnet radius, grip bonus, slip
        /// reduction, spring anchor pull and gravity lift.
        /// </summary>
        private float _activeLuckiness;

        private float _gantryX;
        private float _gantryZ;
        private float _cableLength = TopCableLength;
        /// <summary>
        /// Prong pivot X rotation in degrees; the states move it toward 52 to open, 6 to close and
        /// 16 to rest.
        /// </summary>
        private float _currentProngAngle = 15f;
        /// <summary>
        /// Seconds since the last SetState; Closing and Releasing time their steps from it.
        /// </summary>
        private float _stateTimer;

        /// <summary>
        /// Euler tilt of ClawHub, driven as a damped spring by UpdatePendulumSway and applied in
        /// ApplyTransforms.
        /// </summary>
        private Vector3 _swayAngles;
        private Vector3 _swayVelocity;
        /// <summary>
        /// Gantry position at the previous sway step, used to get gantry velocity.
        /// </summary>
        private Vector2 _lastGantryXZ;

        // Reaction / checkpoint slip tracking
        private float _grabCenterAccuracy;
        /// <summary>
        /// Each slip check runs at most once per cycle; these flags mark that it has run.
        /// </summary>
        private bool _checkedLiftSlip;
        private bool _checkedReturnSlip;
        /// <summary>
        /// Return-path progress fraction, drawn from 0.28..0.72 when lifting ends, at which the
        /// return slip check fires.
        /// </summary>
        private float _returnSlipProgressTrigger;
        private Vector2 _returnStartXZ;

        // Grip spring/damper tracking for the locked prize
        private Vector3 _grabbedLocalOffset;
        private float _activeEffectiveGrip;
        /// <summary>
        /// Seconds after a grab during which the distance break check is skipped.
        /// </summary>
        private float _snagGraceTimer;

        public ClawState State { get; private set; }
        public ClawPrizeItem GrabbedPrize { get; private set; }

        /// <summary>
        /// OnPrizeGrabbed and OnPrizeSlipped fire after GrabbedPrize has been set or cleared;
        /// OnCycleFinished fires after the claw is back at home and Idle.
        /// </summary>
        public event Action<ClawState> OnStateChanged;
        public event Action<ClawPrizeItem> OnPrizeGrabbed;
        public event Action<ClawPrizeItem> OnPrizeSlipped;
        public event Action OnCycleFinished;

        public Vector2 CurrentXZ => new Vector2(_gantryX, _gantryZ);
        public float CurrentCableLength => _cableLength;
        public float ProngOpenAngle => _currentProngAngle;

        /// <summary>
        /// Parks the gantry at HomeXZ with the cable up and prongs at 15 degrees, then writes the
        /// transforms at once; it leaves State and GrabbedPrize as they are.
        /// </summary>
        public void Configure(ClawTierSettings tier)
        {
            _tier = tier;
            _gantryX = HomeXZ.x;
            _gantryZ = HomeXZ.y;
            _lastGantryXZ = HomeXZ;
            _cableLength = TopCableLength;
            _currentProngAngle = 15f;
            ApplyTransforms();
        }

        /// <summary>
        /// Enters Aiming from any state, clearing the prize reference and both slip flags for the
        /// new cycle.
        /// </summary>
        public void BeginAiming(float playerLuckiness)
        {
            _activeLuckiness = Mathf.Clamp01(playerLuckiness);
            GrabbedPrize = null;
            _checkedLiftSlip = false;
            _checkedReturnSlip = false;
            SetState(ClawState.Aiming);
        }

        public void TriggerDrop()
        {
            // Only acts in Aiming, so repeated presses during a drop do nothing.
            if (State != ClawState.Aiming) return;
            SetState(ClawState.Descending);
        }

        public void MoveGantry(Vector2 inputXZ, float dt)
        {
            if (State != ClawState.Aiming) return;
            float speed = _tier.ClawSpeed;
            // Position moves by input times ClawSpeed times dt, then clamps; with speed 0.5, dt
            // 0.02 and input x 1, X goes 0.05 to 0.06, and at 0.54 it stays put.
            _gantryX = Mathf.Clamp(_gantryX + (inputXZ.x * speed * dt), MinX, MaxX);
            _gantryZ = Mathf.Clamp(_gantryZ + (inputXZ.y * speed * dt), MinZ, MaxZ);
        }

        /// <summary>
        /// Eases each value toward the given one by a factor of deltaTime times 14, about 23% of
        /// the gap per frame at 60 fps. State is assigned directly, so the timer, prong colliders
        /// and OnStateChanged are untouched, and Update still steps whatever state was given.
        /// </summary>
        public void ApplyNetworkMirror(float x, float z, float cableLen, float prongAngle, ClawState remoteState)
        {
            _gantryX = Mathf.Lerp(_gantryX, x, Time.deltaTime * 14f);
            _gantryZ = Mathf.Lerp(_gantryZ, z, Time.deltaTime * 14f);
            _cableLength = Mathf.Lerp(_cableLength, cableLen, Time.deltaTime * 14f);
            _currentProngAngle = Mathf.Lerp(_currentProngAngle, prongAngle, Time.deltaTime * 14f);
            State = remoteState;
            ApplyTransforms();
        }

        private void SetState(ClawState newState)
        {
            State = newState;
            // Each state's timed thresholds count from entry, so the timer restarts on every
            // change.
            _stateTimer = 0f;

            // Prong colliders are disabled while the claw is closing
            bool activeColliders = (newState != ClawState.Closing);
            if (ProngColliders != null)
            {
                for (int i = 0; i < ProngColliders.Length; i++)
                {
                    if (ProngColliders[i] != null)
                    {
                        ProngColliders[i].enabled = activeColliders;
                    }
                }
            }
            // Listeners see the new state with the timer and colliders already updated.
            OnStateChanged?.Invoke(newState);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _stateTimer += dt;

            // Idle and Aiming only animate the prongs; every other state advances the cycle.
            switch (State)
            {
                case ClawState.Idle:
                    _currentProngAngle = Mathf.MoveTowards(_currentProngAngle, 16f, dt * 60f);
                    break;
                case ClawState.Aiming:
                    _currentProngAngle = Mathf.MoveTowards(_currentProngAngle, 36f, dt * 80f);
                    break;
                case ClawState.Descending:
                    UpdateDescending(dt);
                    break;
                case ClawState.Closing:
                    UpdateClosing(dt);
                    break;
                case ClawState.Lifting:
                    UpdateLifting(dt);
                    break;
                case ClawState.ReturningToChute:
                    UpdateReturning(dt);
                    break;
                case ClawState.Releasing:
                    UpdateReleasing(dt);
                    break;
                case ClawState.Resetting:
                    UpdateResetting(dt);
                    break;
            }

            // Sway and transforms run after the state step in every state, so positions changed
            // this frame show at once.
            UpdatePendulumSway(dt);
            ApplyTransforms();
        }

        /// <summary>
        /// Prize forces go through the physics step so the spring works at a steady rate.
        /// </summary>
        private void FixedUpdate()
        {
            UpdateGrabbedPrizePhysics(Time.fixedDeltaTime);
        }

        private void UpdateDescending(float dt)
        {
            // Opens the prongs while the cable pays out at DropSpeed per second.
            _currentProngAngle = Mathf.MoveTowards(_currentProngAngle, 52f, dt * 110f);
            _cableLength += _tier.DropSpeed * dt;

            bool touchedPrize = false;
            // The contact probe starts only once the cable is longer than 0.35; from then on, any
            // collider of a prize within 0.045 of a point 0.02 below GrabCenterPoint ends the
            // drop.
            if (_cableLength > 0.35f && GrabCenterPoint != null)
            {
                Vector3 grabPoint = GrabCenterPoint.position + (Vector3.down * 0.02f);
                Collider[] probes = UnityEngine.Physics.OverlapSphere(grabPoint, 0.045f);
                for (int i = 0; i < probes.Length; i++)
                {
                    // Searching parents lets child colliders count; scored prizes are not excluded
                    // here, only in the grab itself.
                    ClawPrizeItem prize = probes[i].GetComponentInParent<ClawPrizeItem>();
                    if (prize != null)
                    {
                        touchedPrize = true;
                        break;
                    }
                }
            }

            if (touchedPrize || _cableLength >= MaxCableLength)
            {
                // Trims overshoot, for example 0.83 plus a 0.02 step gives 0.85, stored as 0.84.
                _cableLength = Mathf.Min(_cableLength, MaxCableLength);
                SetState(ClawState.Closing);
            }
        }

        private void UpdateClosing(float dt)
        {
            _currentProngAngle = Mathf.MoveTowards(_currentProngAngle, 6f, dt * 95f);
            // The grab is tried once after 0.55 s, by which time prongs closing from 52 at 95
            // degrees per second have reached 6 (46/95 is about 0.48 s); Lifting follows whether
            // or not it caught anything.
            if (_stateTimer >= 0.55f)
            {
                AttemptGrabPrize();
                _checkedLiftSlip = false;
                SetState(ClawState.Lifting);
            }
        }

        /// <summary>
        /// Picks the nearest unscored prize among colliders in a sphere just above GrabCenterPoint
        /// and rolls once to lock it; a miss knocks that prize away instead.
        /// </summary>
        private void AttemptGrabPrize()
        {
            if (GrabCenterPoint == null) return;

            // Luck widens the grab radius, pulling the claw toward nearby prizes
            float magneticBonus = _activeLuckiness * ClawConfig.LuckyPipeMagnetAssist.Value;
            // For example a 0.02 reach bonus, luck 0.5 and a magnet value of 0.06 give 0.145 +
            // 0.02 + 0.03 = 0.195.
            float grabRadius = 0.145f + _tier.ProngReachBonus + magneticBonus;
            Vector3 spherePos = GrabCenterPoint.position + (Vector3.up * 0.03f);

            Collider[] hits = UnityEngine.Physics.OverlapSphere(spherePos, grabRadius);
            ClawPrizeItem bestPrize = null;
            float bestScore = float.MaxValue;

            for (int i = 0; i < hits.Length; i++)
            {
                ClawPrizeItem prize = hits[i].GetComponentInParent<ClawPrizeItem>();
                if (prize == null || prize.HasScored) continue;

                // Balance distance and accuracy penalty measured from prong center
                Vector3 closestPointOnPrize = hits[i].ClosestPoint(spherePos);

                // Both points go into this object's local space, so the horizontal and vertical
                // split follows the machine's orientation.
                Vector3 localHubCenter = transform.InverseTransformPoint(spherePos);
                Vector3 localPrizeCenter = transform.InverseTransformPoint(closestPointOnPrize);

                float distanceXZ = Vector2.Distance(new Vector2(localHubCenter.x, localHubCenter.z), new Vector2(localPrizeCenter.x, localPrizeCenter.z));
                float distanceY = Mathf.Abs(localHubCenter.y - localPrizeCenter.y);
                // Vertical offset counts at 35%, so 0.05 sideways and 0.10 below scores 0.085.
                float combinedDistanceScore = distanceXZ + (distanceY * 0.35f);

                // Strictly lower wins, so on a tie the first hit stays; a prize with several
                // colliders keeps its best score.
                if (combinedDistanceScore < bestScore)
                {
                    bestScore = combinedDistanceScore;
                    bestPrize = prize;
                }
            }

            if (bestPrize != null)
            {
                // Accuracy falls with score over the radius plus 0.04, with at least 0.08 as
                // divisor; with radius 0.2 and score 0.06 it is 1 - 0.06/0.24 = 0.75.
                _grabCenterAccuracy = Mathf.Clamp01(1f - (bestScore / Mathf.Max(0.08f, grabRadius + 0.04f)));

                // Weight resistance: heavier prizes reduce the effective grip
                float baseShapeResistance = Mathf.Lerp(-0.08f, 0.14f, bestPrize.NormalizedWeight);

                // Luck assistance strengthens the claw grip
                float activeEffectiveGrip = Mathf.Clamp01(_tier.BaseGripStrength - baseShapeResistance + (_activeLuckiness * ClawConfig.LuckyPipeGripBonus.Value));

                // Boost grab lock probability if the close falls near the prize mass center
                float acquireProb = Mathf.Clamp01(0.68f + (_grabCenterAccuracy * 0.26f) + (activeEffectiveGrip * 0.12f));

                if (UnityEngine.Random.value <= acquireProb)
                {
                    GrabbedPrize = bestPrize;
                    GrabbedPrize.IsGripped = true;

                    _activeEffectiveGrip = activeEffectiveGrip;
                    // For 0.45 s the spring may lag any distance without breaking the lock.
                    _snagGraceTimer = 0.45f;

                    // The prize must be non-kinematic for the spring forces in FixedUpdate to move
                    // it.
                    GrabbedPrize.Body.isKinematic = false;
                    // Prong-to-prize contacts are turned off so the spring can pull the prize
                    // inside the prong space.
                    SetProngCollisionIgnored(GrabbedPrize, true);

                    // Store spring offset anchor centered inside the prong grip node
                    Vector3 currentLocalOffset = GrabCenterPoint.InverseTransformPoint(GrabbedPrize.transform.position);
                    // The anchor moves 65% of the way, up to 90% at full luck, from where the
                    // prize sits toward a point 0.02 under the grab center.
                    _grabbedLocalOffset = Vector3.Lerp(currentLocalOffset, new Vector3(0f, -0.020f, 0f), 0.65f + (_activeLuckiness * 0.25f));

                    OnPrizeGrabbed?.Invoke(GrabbedPrize);
                }
                else
                {
                    // Failed close action pushes nearby prize away physically
                    bestPrize.Body.AddForce(new Vector3(UnityEngine.Random.Range(-0.9f, 0.9f), 0.7f, UnityEngine.Random.Range(-0.9f, 0.9f)), ForceMode.Impulse);
                }
            }
        }

        private void UpdateLifting(float dt)
        {
            // Lifting runs at 0.72 times DropSpeed with a prize and 1.05 times without.
            float speed = (GrabbedPrize != null) ? _tier.DropSpeed * 0.72f : _tier.DropSpeed * 1.05f;
            _cableLength = Mathf.MoveTowards(_cableLength, TopCableLength, speed * dt);

            // Slip checkpoint partway through the lift
            if (GrabbedPrize != null && !_checkedLiftSlip && _cableLength < 0.5208f)
            {
                _checkedLiftSlip = true;
                if (ShouldPrizeSlip(0.55f))
                {
                    DropGrabbedPrizeMidAir();
                }
            }

            // Within 0.005 of the top counts as arrived; the return start point and its slip
            // trigger are fixed here before the state changes.
            if (_cableLength <= TopCableLength + 0.005f)
            {
                _cableLength = TopCableLength;
                _returnStartXZ = new Vector2(_gantryX, _gantryZ);
                _checkedReturnSlip = false;
                _returnSlipProgressTrigger = UnityEngine.Random.Range(0.28f, 0.72f);
                SetState(ClawState.ReturningToChute);
            }
        }

        private void UpdateReturning(float dt)
        {
            // The return move runs at 78% of ClawSpeed in a straight line.
            float speed = _tier.ClawSpeed * 0.78f;
            Vector2 next = Vector2.MoveTowards(new Vector2(_gantryX, _gantryZ), ChuteTargetXZ, speed * dt);
            _gantryX = next.x;
            _gantryZ = next.y;

            // Random checkpoint along the return path
            if (GrabbedPrize != null && !_checkedReturnSlip)
            {
                float totalPathDist = Vector2.Distance(_returnStartXZ, ChuteTargetXZ);
                float currentRemainingDist = Vector2.Distance(next, ChuteTargetXZ);
                // With a path of 0.5 and 0.3 remaining, progress is 0.4; a path of 0.05 or less
                // counts as complete, so the check fires on the first frame.
                float traversedProgress = (totalPathDist > 0.05f) ? 1f - (currentRemainingDist / totalPathDist) : 1f;

                if (traversedProgress >= _returnSlipProgressTrigger)
                {
                    _checkedReturnSlip = true;
                    if (ShouldPrizeSlip(0.45f))
                    {
                        DropGrabbedPrizeMidAir();
                    }
                }
            }

            // Within 0.01 the gantry snaps onto the chute point and release begins.
            if (Vector2.Distance(next, ChuteTargetXZ) < 0.01f)
            {
                _gantryX = ChuteTargetXZ.x;
                _gantryZ = ChuteTargetXZ.y;
                SetState(ClawState.Releasing);
            }
        }

        /// <summary>
        /// Multiplies the tier's base slip chance by weight, luck, grip, accuracy and phase factors
        /// and rolls once; the clamp keeps any roll between 1% and 92%.
        /// </summary>
        private bool ShouldPrizeSlip(float phaseWeight)
        {
            // With no prize, a 0.25 weight stands in.
            float weightNorm = (GrabbedPrize != null) ? GrabbedPrize.NormalizedWeight : 0.25f;

            // Heavier prizes slip significantly more during transport
            float weightMultiplier = Mathf.Lerp(0.74f, 1.48f, weightNorm);

            // Luck reduces the transport slip chance
            float luckMitigator = 1f - (_activeLuckiness * ClawConfig.LuckyPipeSlipReduction.Value);

            // Solid grip tightens retention
            float retention = Mathf.Clamp01(_tier.BaseGripStrength + (_activeLuckiness * ClawConfig.LuckyPipeGripBonus.Value));

            // Central contact balances stability
            float centralLockStability = Mathf.Lerp(1.35f, 0.55f, _grabCenterAccuracy);

            // Base 0.2, weight 0.5 (1.11), no luck (1), accuracy 0.75 (0.75), retention 0.6 (0.96)
            // and lift phase 0.55 give about 0.088, an 8.8% slip chance.
            float computedSlipProb = _tier.BaseSlipChance * weightMultiplier * luckMitigator * centralLockStability * (1.35f - (retention * 0.65f)) * phaseWeight;
            computedSlipProb = Mathf.Clamp(computedSlipProb, 0.01f, 0.92f);

            return UnityEngine.Random.value < computedSlipProb;
        }

        /// <summary>
        /// Used by both slip checks and the spring break check; the state does not change, so the
        /// cycle carries on empty.
        /// </summary>
        private void DropGrabbedPrizeMidAir()
        {
            if (GrabbedPrize == null) return;

            ClawPrizeItem slippedPrize = GrabbedPrize;
            // The reference is cleared before the event so listeners and FixedUpdate no longer
            // treat the prize as held.
            GrabbedPrize = null;
            slippedPrize.IsGripped = false;
            SetProngCollisionIgnored(slippedPrize, false);

            // Drop impulses send the prize tumbling back downward
            slippedPrize.Body.AddForce(new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), -0.3f, UnityEngine.Random.Range(-0.4f, 0.4f)), ForceMode.Impulse);
            slippedPrize.Body.AddTorque(UnityEngine.Random.insideUnitSphere * 1.4f, ForceMode.Impulse);

            // The prongs jump straight to 24 degrees; the current state then eases them on.
            _currentProngAngle = 24f;
            OnPrizeSlipped?.Invoke(slippedPrize);
        }

        /// <summary>
        /// Opens the prongs fast, lets go of any held prize after 0.16 s, and leaves for Resetting
        /// after 1.45 s; with no prize it only opens and waits.
        /// </summary>
        private void UpdateReleasing(float dt)
        {
            _currentProngAngle = Mathf.MoveTowards(_currentProngAngle, 52f, dt * 130f);

            if (GrabbedPrize != null && _stateTimer >= 0.16f)
            {
                ClawPrizeItem releasedPrize = GrabbedPrize;
                GrabbedPrize = null;
                releasedPrize.IsGripped = false;
                SetProngCollisionIgnored(releasedPrize, false);

                // Clamp momentum so the prize drops cleanly into the chute
                releasedPrize.Body.velocity = new Vector3(releasedPrize.Body.velocity.x * 0.35f, -0.35f, releasedPrize.Body.velocity.z * 0.35f);
            }

            if (_stateTimer >= 1.45f)
            {
                SetState(ClawState.Resetting);
            }
        }

        /// <summary>
        /// Returns to HomeXZ at 90% of ClawSpeed while easing the prongs to 16; OnCycleFinished
        /// fires only after Idle is set.
        /// </summary>
        private void UpdateResetting(float dt)
        {
            _currentProngAngle = Mathf.MoveTowards(_currentProngAngle, 16f, dt * 80f);
            Vector2 next = Vector2.MoveTowards(new Vector2(_gantryX, _gantryZ), HomeXZ, _tier.ClawSpeed * 0.9f * dt);
            _gantryX = next.x;
            _gantryZ = next.y;

            if (Vector2.Distance(next, HomeXZ) < 0.01f)
            {
                _gantryX = HomeXZ.x;
                _gantryZ = HomeXZ.y;
                SetState(ClawState.Idle);
                OnCycleFinished?.Invoke();
            }
        }

        private void UpdatePendulumSway(float dt)
        {
            // Very small steps are skipped so the velocity division below cannot blow up.
            if (dt <= 0.0001f) return;

            Vector2 curXZ = new Vector2(_gantryX, _gantryZ);
            // Velocity comes from position change, so gantry moves from any source, including
            // ApplyNetworkMirror, cause sway.
            Vector2 velocityXZ = (curXZ - _lastGantryXZ) / dt;
            _lastGantryXZ = curXZ;

            // Z motion tilts the hub about X and X motion tilts it the other way about Z, 14
            // degrees per unit of speed within ±16; X speed 0.5 gives a Z tilt of -7.
            Vector3 targetSwayDir = new Vector3(
                Mathf.Clamp(velocityXZ.y * 14f, -16f, 16f),
                0f,
                Mathf.Clamp(-velocityXZ.x * 14f, -16f, 16f)
            );

            // A spring of stiffness 42 and damping 6.5 pulls the tilt toward the target; velocity
            // is updated before angle.
            Vector3 accel = (targetSwayDir - _swayAngles) * 42f - (_swayVelocity * 6.5f);
            _swayVelocity += accel * dt;
            _swayAngles += _swayVelocity * dt;
        }

        /// <summary>
        /// Writes only Z to RailZ and X to CarriageX, keeping their other axes; the cable visual is
        /// centered halfway down with Y scale of half the length, and the hub hangs at the full
        /// length.
        /// </summary>
        private void ApplyTransforms()
        {
            if (RailZ != null)
            {
                Vector3 p = RailZ.localPosition;
                p.z = _gantryZ;
                RailZ.localPosition = p;
            }
            if (CarriageX != null)
            {
                Vector3 p = CarriageX.localPosition;
                p.x = _gantryX;
                CarriageX.localPosition = p;
            }
            if (CableVisual != null)
            {
                CableVisual.localPosition = new Vector3(0, -_cableLength * 0.5f, 0);
                CableVisual.localScale = new Vector3(0.018f, _cableLength * 0.5f, 0.018f);
            }
            if (ClawHub != null)
            {
                ClawHub.localPosition = new Vector3(0, -_cableLength, 0);
                ClawHub.localRotation = Quaternion.Euler(_swayAngles);
            }
            if (ProngPivots != null)
            {
                for (int i = 0; i < ProngPivots.Length; i++)
                {
                    if (ProngPivots[i] != null)
                    {
                        // Every pivot gets the same X rotation, so per-prong differences must come
                        // from the pivots' own placement.
                        ProngPivots[i].localRotation = Quaternion.Euler(_currentProngAngle, 0f, 0f);
                    }
                }
            }
        }

        /// <summary>
        /// Turns collisions between each prong collider and the prize's collider off or back on;
        /// does nothing if any piece is missing.
        /// </summary>
        private void SetProngCollisionIgnored(ClawPrizeItem prize, bool ignore)
        {
            if (prize == null || prize.PrizeCollider == null || ProngColliders == null) return;
            for (int i = 0; i < ProngColliders.Length; i++)
            {
                if (ProngColliders[i] != null)
                {
                    UnityEngine.Physics.IgnoreCollision(ProngColliders[i], prize.PrizeCollider, ignore);
                }
            }
        }

        /// <summary>
        /// Pulls the prize's center of mass toward the anchor with a spring-damper plus gravity
        /// support, and drops the prize when it lags too far after the grace period.
        /// </summary>
        private void UpdateGrabbedPrizePhysics(float fdt)
        {
            if (GrabbedPrize == null || GrabCenterPoint == null || GrabbedPrize.Body == null)
            {
                return;
            }

            Rigidbody prizeBody = GrabbedPrize.Body;
            Vector3 targetWorldPos = GrabCenterPoint.TransformPoint(_grabbedLocalOffset);
            Vector3 posError = targetWorldPos - prizeBody.worldCenterOfMass;

            float distError = posError.magnitude;

            if (_snagGraceTimer > 0f)
            {
                _snagGraceTimer -= fdt;
            }

            // Snapping threshold check — only break lock when grossly exceeded and grace timer cleared
            if (_snagGraceTimer <= 0f && distError > 0.42f)
            {
                DropGrabbedPrizeMidAir();
                return;
            }

            // Spring and damper tuned by grip strength and prize weight
            float normalizedWeight = GrabbedPrize.NormalizedWeight;
            // Grip 0.6 gives 222, and weight 0.5 scales that by 0.955 to about 212.
            float activeSpring = Mathf.Lerp(165.0f, 260.0f, _activeEffectiveGrip) * Mathf.Lerp(1.06f, 0.85f, normalizedWeight);
            float activeDamper = Mathf.Lerp(16.0f, 24.0f, _activeEffectiveGrip);

            Vector3 springForce = (posError * activeSpring) - (prizeBody.velocity * activeDamper);
            // Multiplying by mass makes the spring give the same acceleration for every prize
            // mass.
            Vector3 calibratedForce = springForce * prizeBody.mass;

            // Gravity compensation lowered for heavier prizes, less so with more luck
            float gravLift = Mathf.Lerp(0.95f, 1.04f, _activeEffectiveGrip) - (normalizedWeight * 0.04f * (1f - _activeLuckiness));
            Vector3 gravCompensation = -UnityEngine.Physics.gravity * prizeBody.mass * gravLift;

            Vector3 finalForce = calibratedForce + gravCompensation;

            // Limit the applied force relative to the prize mass
            finalForce = Vector3.ClampMagnitude(finalForce, 180.0f * prizeBody.mass);

            prizeBody.AddForce(finalForce, ForceMode.Force);

            // Stabilize anchored rotation to avoid uncontrolled spinning while locked in spring mount
            prizeBody.angularVelocity *= Mathf.Clamp01(1f - (fdt * 6.5f));
        }
    }
}
