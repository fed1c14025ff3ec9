/*
 * Adjusts an animated quadruped skeleton after the animator has posed it, so the body pitches with
 * the slope and the feet rest on the ground. Create finds the armature, pelvis, spine, head and
 * four leg chains by path, and returns null if a required bone is missing. Apply first undoes the
 * previous call's bone changes and raycasts the ground under the root. It then eases a body pitch
 * toward the terrain slope and rotates the armature, and after that lets each leg pin its sole
 * during stance and solve two-bone IK to a corrected target. Legs read the rig's bodyUp and ground
 * probe, and every changed bone keeps its pre-change rotation so RestoreAnimatedPose can undo it.
 */
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace JPOGStegosaurus;

internal sealed class StegoFootIk
{
    /// <summary>
    /// Limit in degrees, in both directions, on the pitch target; positive pitch raises the front.
    /// </summary>
    private const float MaxBodyPitch = 30f;
    private readonly Transform root;
    private readonly Transform armature;
    private readonly Transform head;
    private readonly Leg[] legs;
    /// <summary>
    /// Root position from the last accepted call, used to detect teleports.
    /// </summary>
    private Vector3 previousPosition;
    /// <summary>
    /// Last gait flags; a change in either resets all feet in Apply.
    /// </summary>
    private bool previousRunning;
    private bool previousStanding;
    /// <summary>
    /// Smoothed body pitch in degrees, carried between calls.
    /// </summary>
    private float bodyPitch;
    /// <summary>
    /// World up turned by the current body pitch; legs measure foot tilt from this instead of world
    /// up.
    /// </summary>
    private Vector3 bodyUp = Vector3.up;
    /// <summary>
    /// Armature local rotation captured just before pitching, put back by RestoreAnimatedPose while
    /// armatureAdjusted is set.
    /// </summary>
    private Quaternion authoredArmatureRotation;
    private bool armatureAdjusted;
    private readonly int groundMask = LayerMask.GetMask(
        "Default",
        "Room",
        "Colliders",
        "NavigationSurface",
        "MiscLevelGeometry",
        "Terrain"
    );
    /// <summary>
    /// Shared buffer for RaycastNonAlloc; hits past its 16 slots are not reported.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[16];

    private StegoFootIk(Transform root, Transform armature, Transform head, Leg[] legs) {
        this.root = root;
        this.armature = armature;
        this.head = head;
        this.legs = legs;
        // Seeding the position keeps the first pitch pass from reading as a teleport.
        previousPosition = root.position;
    }

    /// <summary>
    /// The head lookup may return null, which GetTerrainPitch handles by using only the slope under
    /// the root.
    /// </summary>
    public static StegoFootIk? Create(Animator animator) {
        Transform root = animator.transform;
        Transform? armature = root.Find("Steg_hi");
        Transform? pelvis = armature?.Find("Scene_Root/d");
        Transform? spine = pelvis?.Find("d_Spine/d_Spine1");
        if (armature == null || pelvis == null || spine == null) {
            return null;
        }
        // Sole points are in each foot bone's local space; stances take first frame, lift frame
        // and cycle length, so walk Stance(68, 45, 80) gives start 0.85 and duration
        // Repeat(-23/80, 1) = 0.7125, wrapping past the cycle end.
        Leg? frontL = Leg.Find(spine, "d_UpperArm.L/d_Forearm.L/d_Hand.L", new Vector3(0.0015454f, 0.0026085f, -0.0003369f), new Stance(68, 45, 80), new Stance(36, 20, 40));
        Leg? frontR = Leg.Find(spine, "d_UpperArm.R/d_Forearm.R/d_Hand.R", new Vector3(-0.0016079f, 0.0026152f, 0.0000752f), new Stance(26, 4, 80), new Stance(17, 40, 40));
        Leg? rearL = Leg.Find(pelvis, "d_Thigh.L/d_Calf.L/d_Foot.L", new Vector3(-0.0015251f, 0.0034644f, 0.0013263f), new Stance(46, 27, 80), new Stance(25, 13, 40));
        Leg? rearR = Leg.Find(pelvis, "d_Thigh.R/d_Calf.R/d_Foot.R", new Vector3(0.0015933f, 0.0034683f, 0.0014133f), new Stance(5, 66, 80), new Stance(2, 32, 40));
        return frontL != null && frontR != null && rearL != null && rearR != null
            ? new StegoFootIk(root, armature, spine.Find("d_Neck/d_Neck1/d_Head"), [frontL, frontR, rearL, rearR])
            : null;
    }

    /// <summary>
    /// Leg bones are restored first, then the armature, so the next pass starts from the animator's
    /// pose instead of stacking corrections.
    /// </summary>
    public void RestoreAnimatedPose() {
        foreach (Leg leg in legs) {
            leg.RestoreAnimatedPose();
        }
        if (!armatureAdjusted) {
            return;
        }
        armature.localRotation = authoredArmatureRotation;
        armatureAdjusted = false;
        bodyUp = Vector3.up;
    }

    /// <summary>
    /// Unlike RestoreAnimatedPose, this also drops foot anchors and smoothing, zeroes the pitch and
    /// reseeds the teleport check.
    /// </summary>
    public void Reset() {
        RestoreAnimatedPose();
        ResetFeet();
        bodyPitch = 0;
        previousPosition = root.position;
    }

    /// <summary>
    /// turnLock is 1 when going straight and falls to 0 at |turn| 0.85; turn 0.425 gives
    /// InverseLerp 0.5, SmoothStep 0.5, lock 0.5, halving how hard feet stay pinned while turning.
    /// </summary>
    public void Apply(float phase, bool running, bool standing, float turn, float deltaTime) {
        // False means no time passed, the root jumped, or no ground was found; in the last two
        // cases Reset has already run and the legs are left alone.
        if (!ApplyBodyPitch(deltaTime, out float scale)) {
            return;
        }
        if (running != previousRunning || standing != previousStanding) {
            ResetFeet();
        }
        previousRunning = running;
        previousStanding = standing;
        float turnLock = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.85f, Mathf.Abs(turn)));
        foreach (Leg leg in legs) {
            leg.Apply(this, phase, running, standing, turnLock, scale, deltaTime);
        }
    }

    /// <summary>
    /// Feet are reset on every call here, so only the armature pitch is applied.
    /// </summary>
    public void ApplyBodyOnly(float deltaTime) {
        ResetFeet();
        ApplyBodyPitch(deltaTime, out _);
    }

    private void ResetFeet() {
        foreach (Leg leg in legs) {
            leg.Reset();
        }
    }

    private bool ApplyBodyPitch(float deltaTime, out float scale) {
        // Scale is taken from the root's y scale and scales every distance and limit used by the
        // rig and legs.
        scale = Mathf.Abs(root.lossyScale.y);
        if (deltaTime <= 0) {
            return false;
        }
        // Undoing last call's rotations before reading positions keeps the raycast and pitch from
        // feeding on their own output.
        RestoreAnimatedPose();
        Vector3 position = root.position;
        float teleportDistance = 1.5f * scale;
        if ((position - previousPosition).sqrMagnitude > teleportDistance * teleportDistance ||
            !TryGround(position, scale, out RaycastHit support)) {
            Reset();
            return false;
        }
        previousPosition = position;
        Vector3 forward = Vector3.ProjectOnPlane(root.forward, Vector3.up).normalized;
        float target = Mathf.Clamp(GetTerrainPitch(support, forward, scale), -MaxBodyPitch, MaxBodyPitch);
        // Frame-rate independent easing: at 60 fps the blend is 1 - exp(-11/60) ≈ 0.17 of the
        // remaining gap per call.
        bodyPitch = Mathf.Lerp(bodyPitch, target, 1f - Mathf.Exp(-11f * deltaTime));
        // Near-zero pitch leaves the armature unchanged and armatureAdjusted false.
        if (Mathf.Abs(bodyPitch) < 0.01f) {
            return true;
        }
        // The axis is horizontal and perpendicular to forward; negating the angle makes a positive
        // pitch lift the front.
        Quaternion pitch = Quaternion.AngleAxis(-bodyPitch, Vector3.Cross(Vector3.up, forward));
        authoredArmatureRotation = armature.localRotation;
        armature.rotation = pitch * armature.rotation;
        bodyUp = pitch * Vector3.up;
        armatureAdjusted = true;
        return true;
    }

    /// <summary>
    /// Pitch can only be raised by ground ahead, never lowered: a front hit higher than the support
    /// gives the angle of the line between them, capped by the front surface's own pitch, e.g. rise
    /// 1 over run 2 gives 26.6°.
    /// </summary>
    private float GetTerrainPitch(RaycastHit support, Vector3 forward, float scale) {
        float supportPitch = SurfacePitch(support.normal, forward);
        if (head == null) {
            return supportPitch;
        }
        // The probe sits a quarter scale-unit ahead of the head; a probe not ahead of the root
        // falls back to the support pitch.
        Vector3 headPosition = head.position + forward * (0.25f * scale);
        float run = Vector3.Dot(headPosition - root.position, forward);
        if (run <= 0.01f) {
            return supportPitch;
        }
        // Raising the probe to a 35° line above the support keeps a steep step ahead inside
        // TryGround's ray range.
        float maxFrontRise = support.point.y + run * Mathf.Tan(35f * Mathf.Deg2Rad);
        headPosition.y = Mathf.Max(headPosition.y, maxFrontRise);
        if (!TryGround(headPosition, scale, out RaycastHit front)) {
            return supportPitch;
        }
        float rise = front.point.y - support.point.y;
        float frontPitch = SurfacePitch(front.normal, forward);
        if (rise > 0f && frontPitch > 0f) {
            supportPitch = Mathf.Max(supportPitch, Mathf.Min(Mathf.Atan2(rise, run) * Mathf.Rad2Deg, frontPitch));
        }
        return supportPitch;
    }

    /// <summary>
    /// Slope of the surface along forward in degrees: a flat normal gives 0, a normal leaning
    /// against forward (ground rising ahead) gives a positive angle.
    /// </summary>
    private static float SurfacePitch(Vector3 normal, Vector3 forward) => Mathf.Atan2(-Vector3.Dot(normal, forward), normal.y) * Mathf.Rad2Deg;

    /// <summary>
    /// Casts from 0.65 scale above the higher of root and probe down to 0.85 scale below the lower,
    /// and keeps the nearest hit that ignores triggers, faces up enough (normal.y ≥ 0.64, about 50°
    /// slope) and is not part of the root's own hierarchy.
    /// </summary>
    private bool TryGround(Vector3 position, float scale, out RaycastHit ground) {
        float highest = Mathf.Max(root.position.y, position.y) + 0.65f * scale;
        float lowest = Mathf.Min(root.position.y, position.y) - 0.85f * scale;
        position.y = highest;
        int hitCount = Physics.RaycastNonAlloc(position, Vector3.down, hits, highest - lowest, groundMask, QueryTriggerInteraction.Ignore);
        ground = default;
        float nearest = float.PositiveInfinity;
        for (int index = 0; index < hitCount; index++) {
            RaycastHit hit = hits[index];
            if (hit.distance >= nearest || hit.normal.y < 0.64f || hit.collider.transform.IsChildOf(root)) {
                continue;
            }
            nearest = hit.distance;
            ground = hit;
        }
        return nearest < float.PositiveInfinity;
    }

    /// <summary>
    /// Weight for one foot over a normalized cycle: rises over 0.06 after start, falls over the
    /// last 0.09 before start plus duration, and is 0 outside; for start 0.85, phase 0.9 gives
    /// elapsed 0.05 and a rise of about 0.93.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    private readonly struct Stance
    {
        private readonly float start;
        private readonly float duration;

        public Stance(int firstFrame, int liftFrame, int cycle) {
            start = firstFrame / (float)cycle;
            duration = Mathf.Repeat((liftFrame - firstFrame) / (float)cycle, 1f);
        }

        public float Weight(float phase) {
            float elapsed = Mathf.Repeat(phase - start, 1f);
            float rise = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.06f, elapsed));
            float fall = Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(duration - 0.09f, duration, elapsed));
            return rise * fall;
        }
    }

    /// <summary>
    /// One three-bone leg chain with its stance timing and the smoothed state that blends its IK in
    /// and out.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    private sealed class Leg
    {
        private readonly Transform upper;
        private readonly Transform lower;
        private readonly Transform foot;
        private readonly Vector3 solePoint;
        private readonly Stance walk;
        private readonly Stance run;
        private Quaternion authoredUpper;
        private Quaternion authoredLower;
        private Quaternion authoredFoot;
        private bool adjusted;
        /// <summary>
        /// anchored and anchor hold the world sole position pinned while the foot is in stance.
        /// </summary>
        private bool anchored;
        private Vector3 anchor;
        /// <summary>
        /// offset, weight and tilt are smoothed each call toward the raw correction, stance weight
        /// and ground tilt.
        /// </summary>
        private Vector3 offset;
        private float weight;
        private Quaternion tilt = Quaternion.identity;

        private Leg(Transform foot, Vector3 solePoint, Stance walk, Stance run) {
            this.foot = foot;
            // Lower and upper bones are the foot's parent and grandparent, so each path must end
            // in a three-bone chain.
            lower = foot.parent;
            upper = lower.parent;
            this.solePoint = solePoint;
            this.walk = walk;
            this.run = run;
        }

        public static Leg? Find(Transform parent, string path, Vector3 solePoint, Stance walk, Stance run) {
            Transform foot = parent.Find(path);
            return foot != null ? new Leg(foot, solePoint, walk, run) : null;
        }

        public void RestoreAnimatedPose() {
            if (!adjusted) {
                return;
            }
            upper.localRotation = authoredUpper;
            lower.localRotation = authoredLower;
            foot.localRotation = authoredFoot;
            adjusted = false;
        }

        public void Reset() {
            RestoreAnimatedPose();
            anchored = false;
            offset = Vector3.zero;
            tilt = Quaternion.identity;
            weight = 0f;
        }

        /// <summary>
        /// The anchor is taken at stance weight 0.6 and dropped below 0.25; values in between keep
        /// the current state, so the pin does not flicker.
        /// </summary>
        public void Apply(StegoFootIk rig, float phase, bool running, bool standing, float lockStrength, float scale, float deltaTime) {
            float stanceWeight = standing ? 1f : (running ? run : walk).Weight(phase);
            Vector3 sole = foot.TransformPoint(solePoint);
            if (stanceWeight <= 0f) {
                Reset();
                return;
            }
            if (stanceWeight < 0.25f) {
                anchored = false;
            }
            if (!anchored && stanceWeight >= 0.6f) {
                anchor = sole;
                anchored = true;
            }
            Vector3 correction = anchored ? Vector3.ProjectOnPlane(anchor - sole, Vector3.up) : Vector3.zero;
            // Only horizontal drift back to the anchor is corrected, capped at 0.32 scale and
            // scaled by turnLock.
            correction = Vector3.ClampMagnitude(correction, 0.32f * scale) * lockStrength;
            Quaternion tilting = Quaternion.identity;
            if (rig.TryGround(sole + correction, scale, out RaycastHit support)) {
                // Vertical correction is clamped to -0.42..0.45 scale, and foot tilt from bodyUp
                // to the ground normal is capped at 25°.
                correction.y = Mathf.Clamp(support.point.y - sole.y, -0.42f * scale, 0.45f * scale);
                tilting = Quaternion.RotateTowards(Quaternion.identity, Quaternion.FromToRotation(rig.bodyUp, support.normal), 25f);
            } else {
                // Without ground the leg releases its pin and eases out through the weight below.
                anchored = false;
                correction = Vector3.zero;
                stanceWeight = 0f;
            }
            float blend = 1f - Mathf.Exp(-26f * deltaTime);
            offset = Vector3.Lerp(offset, correction, blend);
            tilt = Quaternion.Slerp(tilt, tilting, blend);
            // Weight moves at most deltaTime/0.07 per call, so a full 0 to 1 change takes 0.07 s.
            weight = Mathf.MoveTowards(weight, stanceWeight, deltaTime / 0.07f);
            // Below this weight no bone is touched and the animated pose stays.
            if (weight <= 0.001f) {
                return;
            }
            Quaternion rotation = Quaternion.Slerp(Quaternion.identity, tilt, weight);
            // The foot pivot is placed so that, after the foot turns by the tilt, the sole lands
            // on the shifted sole point.
            Vector3 target = sole + offset * weight - rotation * (sole - foot.position);
            Solve(target, rotation * foot.rotation);
        }

        /// <summary>
        /// Two-bone IK: the current knee bend sets the pole, so the knee stays on the side it was
        /// already bending toward.
        /// </summary>
        private void Solve(Vector3 target, Quaternion rotation) {
            Vector3 start = upper.position;
            Vector3 upperBone = lower.position - start;
            Vector3 lowerBone = foot.position - lower.position;
            float upperLength = upperBone.magnitude;
            float lowerLength = lowerBone.magnitude;
            Vector3 reach = target - start;
            Vector3 direction = reach.normalized;
            Vector3 normal = Vector3.ProjectOnPlane(upperBone, upperBone + lowerBone);
            Vector3 pole = Vector3.ProjectOnPlane(normal, direction).normalized;
            float bend = Mathf.Min(upperLength, lowerLength) * 0.01f;
            // A degenerate chain or target leaves the pose untouched and adjusted unchanged.
            if (bend <= 0.0001f || direction == Vector3.zero || pole == Vector3.zero) {
                return;
            }
            // Reach is kept 1% of the shorter bone away from fully straight or fully folded.
            float distance = Mathf.Clamp(reach.magnitude, Mathf.Abs(upperLength - lowerLength) + bend, upperLength + lowerLength - bend);
            // Knee position by the law of cosines; bones 1 and 1 at distance 1.6 give along 0.8
            // and across 0.6.
            float along = (upperLength * upperLength - lowerLength * lowerLength + distance * distance) / (2f * distance);
            float across = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
            Vector3 knee = start + direction * along + pole * across;
            Vector3 wrist = start + direction * distance;
            // Rotations are captured just before changing them, for RestoreAnimatedPose.
            authoredUpper = upper.localRotation;
            authoredLower = lower.localRotation;
            authoredFoot = foot.localRotation;
            adjusted = true;
            upper.rotation = Quaternion.FromToRotation(upperBone, knee - start) * upper.rotation;
            // The lower bone is aimed after the upper has moved, so it uses the new foot position.
            lower.rotation = Quaternion.FromToRotation(foot.position - lower.position, wrist - lower.position) * lower.rotation;
            foot.rotation = rotation;
        }
    }
}
