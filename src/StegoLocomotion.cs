/*
 * Reads the animator's gait layer and drives a separate turn-blend layer. TryGetGait reports idle,
 * walk or run only when the body, tail and head layers are resting in their idle states and the
 * gait layer is not transitioning. UpdateTurns eases a signed turn value, fades the turn layer in
 * by speed and keeps its clip time in step with the gait clip. Layer indices are looked up once; a
 * missing layer is -1 and its checks are skipped.
 */
using UnityEngine;

namespace JPOGStegosaurus;

internal sealed class StegoLocomotion
{
    private static readonly int Idle = Animator.StringToHash("IdleWalking");
    private static readonly int Walk = Animator.StringToHash("WalkingAnimation");
    private static readonly int Run = Animator.StringToHash("RunningAnimation");
    private static readonly int BodyIdle = Animator.StringToHash("Empty");
    private static readonly int TailIdle = Animator.StringToHash("TailDefault");
    private static readonly int HeadIdle = Animator.StringToHash("New State");
    private static readonly int TurnAmount = Animator.StringToHash("stegoTurn");
    private static readonly int TurnSpeed = Animator.StringToHash("stegoTurnSpeed");
    private const float TurnBlendTime = 0.12f;
    private readonly Animator animator;
    private readonly int body;
    private readonly int gait;
    private readonly int tail;
    private readonly int head;
    private readonly int turns;
    public float SignedTurn { get; private set; }

    public StegoLocomotion(Animator animator) {
        this.animator = animator;
        body = animator.GetLayerIndex("MainBodyLayer");
        gait = animator.GetLayerIndex("WalkingLayer");
        tail = animator.GetLayerIndex("TailLayer");
        head = animator.GetLayerIndex("HeadLayer");
        turns = animator.GetLayerIndex("Body Turns");
    }

    /// <summary>
    /// Yaw rate in degrees per second maps 8..120 onto 0..1 with the turn's sign, and jumps of 45°
    /// or more count as 0; 1° over 1/60 s is 60°/s, giving (60 - 8) / 112 ≈ 0.46.
    /// </summary>
    public static float MeasureTurn(float yawDelta, float deltaTime) {
        if (deltaTime <= 0f || Mathf.Abs(yawDelta) >= 45f) {
            return 0;
        }
        float yawRate = yawDelta / deltaTime;
        return Mathf.Sign(yawRate) * Mathf.InverseLerp(8f, 120f, Mathf.Abs(yawRate));
    }

    public bool TryGetGait(out AnimatorStateInfo state) {
        state = new AnimatorStateInfo();
        if (!AllowsGroundPose() || animator.IsInTransition(gait)) {
            return false;
        }
        state = animator.GetCurrentAnimatorStateInfo(gait);
        return state.shortNameHash == Walk || state.shortNameHash == Run || state.shortNameHash == Idle;
    }

    public bool AllowsGroundPose() =>
        animator.isActiveAndEnabled &&
        gait >= 0 &&
        !LayerOwnsPose(body, BodyIdle) &&
        !LayerOwnsPose(tail, TailIdle) &&
        !LayerOwnsPose(head, HeadIdle);

    private static bool IsMoving(AnimatorStateInfo state) => state.shortNameHash == Walk || state.shortNameHash == Run;

    public static bool IsRunning(AnimatorStateInfo state) => state.shortNameHash == Run;

    public static bool IsStanding(AnimatorStateInfo state) => state.shortNameHash == Idle;

    /// <summary>
    /// True when the layer is active and either not in its idle state or transitioning to another
    /// state; the body layer is checked whatever its weight.
    /// </summary>
    private bool LayerOwnsPose(int layer, int idle) {
        if (layer < 0 || (layer != body && animator.GetLayerWeight(layer) <= 0f)) {
            return false;
        }
        if (animator.GetCurrentAnimatorStateInfo(layer).shortNameHash != idle) {
            return true;
        }
        return animator.IsInTransition(layer) && animator.GetNextAnimatorStateInfo(layer).shortNameHash != idle;
    }

    public void UpdateTurns(float turn, float speed, bool suspended, float deltaTime) {
        if (turns < 0 || !animator.isActiveAndEnabled) {
            return;
        }
        if (suspended || !AllowsGroundPose()) {
            SuspendTurns();
            return;
        }
        AnimatorStateInfo locomotion = animator.GetCurrentAnimatorStateInfo(gait);
        // While idle transitions into a move, the target state is used so turning starts with the
        // move.
        if (!IsMoving(locomotion) && animator.IsInTransition(gait)) {
            locomotion = animator.GetNextAnimatorStateInfo(gait);
        }
        bool isMoving = IsMoving(locomotion);
        // At 60 fps this eases about 0.2 of the gap per call.
        float blend = 1f - Mathf.Exp(-13f * deltaTime);
        SignedTurn = Mathf.Lerp(SignedTurn, isMoving ? turn : 0f, blend);
        animator.SetFloat(TurnAmount, SignedTurn);
        animator.SetFloat(TurnSpeed, speed, TurnBlendTime, deltaTime);
        // Layer weight targets 0 at speed 0.15 or less and 1 at 0.8 or more, moving at a rate that
        // covers the full range in 0.12 s.
        float target = isMoving ? Mathf.InverseLerp(0.15f, 0.8f, speed) : 0f;
        animator.SetLayerWeight(turns, Mathf.MoveTowards(animator.GetLayerWeight(turns), target, deltaTime / TurnBlendTime));
        if (!isMoving) {
            return;
        }
        // Predicts the gait clip's normalized time after this frame, so the turn layer plays in
        // phase with it, wrapped to 0..1.
        float progress = locomotion.normalizedTime + deltaTime * animator.speed * locomotion.speed * locomotion.speedMultiplier / locomotion.length;
        animator.Play(0, turns, Mathf.Repeat(progress, 1f));
    }

    public void SuspendTurns() {
        SignedTurn = 0;
        // Weight is only written when not already 0.
        if (turns >= 0 && animator.isActiveAndEnabled && animator.GetLayerWeight(turns) != 0f) {
            animator.SetLayerWeight(turns, 0f);
        }
    }
}
