/*
 * Tests the stegosaurus enemy's rules on the scene fixture from SceneTest, which supplies Scene
 * and Stego. Most tests move simulated time with Scene.Wait and then check state: irritation,
 * chase and attack flags, kills, and pinning bodies to spikes. The rest call the locomotion and
 * foot IK helpers directly with chosen frame inputs. Each test starts from its own placed players
 * and fixture state.
 */
using GameNetcodeStuff;
using JPOGStegosaurus;
using StegoExample;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
public class RuleTests : SceneTest
{
    [Fact]
    public void IrritationIsRateLimitedClampedAndNeverRisesDuringAChase()
    {
        StegoIrritationHelper irritation = Stego.Irritation;
        // The 1.1 s wait lets the first raise through; the immediate second call is inside the
        // rate limit and is refused.
        Scene.Wait(1.1f);

        Assert.True(irritation.TryIncrease());
        Assert.False(irritation.TryIncrease());
        Assert.Equal(20f, irritation.Level);

        // Each 1.05 s wait clears the limit, so eight more raises of 20 would pass the maximum if
        // the level were not clamped.
        for (int step = 0; step < 8; step++)
        {
            Scene.Wait(1.05f);
            irritation.TryIncrease();
        }
        Assert.Equal(irritation.Max, irritation.Level);

        irritation.SetPercent(0);
        // Waiting after SetPercent(0) shows the level does not climb back on its own.
        Scene.Wait(1.1f);
        Assert.Equal(0f, irritation.Level);

        // In Chase a raise is refused even though the rate limit has cleared; back in Roaming the
        // same call succeeds.
        Stego.SwitchToBehaviourState((int)StegoState.Chase);
        Assert.False(irritation.TryIncrease());
        Stego.SwitchToBehaviourState((int)StegoState.Roaming);
        Assert.True(irritation.TryIncrease());
    }

    [Fact]
    public void ChaseEndsAtTheStopThresholdOrWhenTheTargetCanNoLongerBeAttacked()
    {
        PlayerControllerB bob = Scene.AddPlayer("bob", 30f, 30f);
        PlayerControllerB carol = Scene.AddPlayer("carol", 0f, 6f);
        // Hitting the stego with carol, who stands close, starts a chase that begins the special
        // attack within 0.5 s.
        Stego.HitEnemyOnLocalClient(1, carol);
        Scene.Wait(0.5f);
        Assert.True(Stego.Attacks.SpecialAttackStarted);

        // Setting irritation to 20 percent reaches the stop threshold. The chase ends, the target
        // is cleared, irritation resets to zero and the special flag is cleared.
        Stego.Irritation.SetPercent(20);
        Scene.Wait(0.3f);

        Assert.Equal((int)StegoState.Roaming, Stego.currentBehaviourStateIndex);
        Assert.Null(Stego.targetPlayer);
        Assert.Equal(0f, Stego.Irritation.Level);
        Assert.False(Stego.Attacks.SpecialAttackStarted);

        Stego.HitEnemyOnLocalClient(1, bob);
        Scene.Wait(0.3f);
        Assert.Equal((int)StegoState.Chase, Stego.currentBehaviourStateIndex);
        // A dead target can no longer be attacked, so the chase ends without any change to
        // irritation.
        bob.KillPlayer(Vector3.zero);
        Scene.Wait(0.3f);

        Assert.Equal((int)StegoState.Roaming, Stego.currentBehaviourStateIndex);
    }

    [Fact]
    public void AnAttackIsRefusedWhileAnotherRunsAndLeavesTheSpecialFlagsAsTheyWere()
    {
        Stego.Attacks.StartTailAttack();
        // The tail attack is still running, so this start is refused and SpecialAttackStarted
        // stays false.
        Stego.Attacks.StartSpecialTailAttack();

        Assert.True(Stego.Attacks.IsAttacking);
        Assert.False(Stego.Attacks.SpecialAttackStarted);

        // After 3 s the first attack is over, so the special attack starts; it is reported
        // finished only after another 6 s.
        Scene.Wait(3f);
        Stego.Attacks.StartSpecialTailAttack();
        Assert.True(Stego.Attacks.SpecialAttackStarted);
        Assert.False(Stego.Attacks.SpecialAttackFinished);
        Scene.Wait(6f);
        Assert.True(Stego.Attacks.SpecialAttackFinished);
    }

    [Fact]
    public void LocalPlayerIsKilledOncePerAttackWithTheCauseOfThatAttack()
    {
        PlayerControllerB alice = Scene.AddPlayer("alice", 0f, -5.5f);
        // The argument identifies the attack; alice at z -5.5 is inside the tail check.
        Stego.TailHitCheckClientRpc(1);
        Assert.Equal(CauseOfDeath.Stabbing, alice.causeOfDeath);

        // Revived: the same attack does not kill again, the next one does.
        alice.isPlayerDead = false;
        alice.isPlayerControlled = true;
        alice.deadBody = null!;
        Stego.TailHitCheckClientRpc(1);
        Assert.False(alice.isPlayerDead);

        // A new attack id, with alice moved to z 3.5, kills again, this time with Crushing.
        Scene.Place(alice.transform, 0f, 3.5f);
        Stego.StompHitCheckClientRpc(2);
        Assert.Equal(CauseOfDeath.Crushing, alice.causeOfDeath);
    }

    [Fact]
    public void SpikeIndexIsClampedAndTheHeadGoesOnTheNextSpike()
    {
        PlayerControllerB alice = Scene.AddPlayer("alice", 20f, 20f);
        // The stabbing death creates deadBody; a Rigidbody stands in as the detached head.
        alice.KillPlayer(Vector3.zero, true, CauseOfDeath.Stabbing);
        Rigidbody head = new GameObject("head").AddComponent<Rigidbody>();
        alice.deadBody.detachedHead = true;
        alice.deadBody.detachedHeadObject = head.transform;

        // Spike index 7 is out of range and clamps to tailSpike4. The head goes on the next spike,
        // which wraps to tailSpike1, and is made kinematic.
        Stego.PinBodyToSpikeClientRpc(0, 7);

        Assert.Same(Stego.tailSpike4, alice.deadBody.attachedTo);
        Assert.Same(Stego.tailSpike1, head.transform.parent);
        Assert.True(head.isKinematic);
    }

    [Fact]
    public void NoBodyIsPinnedWhenNoneAppearsInTime()
    {
        PlayerControllerB alice = Scene.AddPlayer("alice", 20f, 20f);

        // The pin request comes before any death. The body that appears at 2.5 s is too late, so
        // it stays unattached.
        Stego.PinBodyToSpikeClientRpc(0, 0);
        Scene.Wait(2.5f);
        alice.KillPlayer(Vector3.zero, true, CauseOfDeath.Stabbing);
        Scene.Wait(0.5f);

        Assert.Null(alice.deadBody.attachedTo);
    }

    [Fact]
    public void TurnMeasureSnapsPausesAndMapsEightToOneTwentyDegreesASecond()
    {
        // 45 degrees in one 60 Hz frame counts as a snap and gives 0, and zero delta time is a
        // pause. At 6°/s the result is 0, at 60°/s it is about -0.46 with the sign kept, and at
        // 1800°/s it is the top value 1.
        Assert.Equal(0f, StegoLocomotion.MeasureTurn(45f, 1f / 60f));
        Assert.Equal(0f, StegoLocomotion.MeasureTurn(1f, 0f));
        Assert.Equal(-0.46f, StegoLocomotion.MeasureTurn(-1f, 1f / 60f), 2);
        Assert.Equal(0f, StegoLocomotion.MeasureTurn(0.1f, 1f / 60f));
        Assert.Equal(1f, StegoLocomotion.MeasureTurn(30f, 1f / 60f));
    }

    [Fact]
    public void GroundPoseIsRefusedWhileALayerOwnsThePose()
    {
        Animator animator = Stego.creatureAnimator;
        Animator.Layer body = animator.layers[animator.GetLayerIndex("MainBodyLayer")];
        Animator.Layer head = animator.layers[animator.GetLayerIndex("HeadLayer")];
        StegoLocomotion locomotion = new(animator);
        int other = Animator.StringToHash("stompAttack");
        Assert.True(locomotion.AllowsGroundPose());

        // A head layer at weight zero playing stompAttack does not block the ground pose.
        head.weight = 0f;
        head.current.shortNameHash = other;
        Assert.True(locomotion.AllowsGroundPose());

        // The body layer blocks it while transitioning into stompAttack, even at weight zero.
        body.weight = 0f;
        body.inTransition = true;
        body.next.shortNameHash = other;
        Assert.False(locomotion.AllowsGroundPose());
    }

    [Fact]
    public void WalkingFootIsPlantedOnlyInsideItsStanceWindowWhichWrapsPastTheLoop()
    {
        // Create may return null; the stego's animator is expected to yield an instance.
        StegoFootIk footIk = StegoFootIk.Create(Stego.creatureAnimator)!;
        Transform foot = Stego.transform.Find("Steg_hi/Scene_Root/d/d_Thigh.L/d_Calf.L/d_Foot.L");
        footIk.Reset();
        float animated = foot.position.y;

        for (int frame = 0; frame < 30; frame++)
        {
            footIk.Apply(0.1f, false, false, 0f, 1f / 60f);
        }
        // Phase 0.1 lies in the stance window, so the foot is planted more than 0.05 below its
        // animated height.
        Assert.True(foot.position.y < animated - 0.05f);

        for (int frame = 0; frame < 30; frame++)
        {
            footIk.Apply(0.45f, false, false, 0f, 1f / 60f);
        }
        // Phase 0.45 is outside the window, and the foot returns to its animated height.
        Assert.Equal(animated, foot.position.y, 4);
    }

    [Fact]
    public void SharpTurnLetsAPlantedFootMoveWithTheBody()
    {
        StegoFootIk footIk = StegoFootIk.Create(Stego.creatureAnimator)!;
        Transform foot = Stego.transform.Find("Steg_hi/Scene_Root/d/d_Thigh.L/d_Calf.L/d_Foot.L");
        footIk.Reset();
        for (int frame = 0; frame < 30; frame++)
        {
            footIk.Apply(0f, false, true, 0.9f, 1f / 60f);
        }
        float planted = foot.position.x;

        // After a 0.2 shift of the body, the foot follows by 0.19 to 0.21 instead of staying
        // planted.
        Stego.transform.position += new Vector3(0.2f, 0f, 0f);
        for (int frame = 0; frame < 30; frame++)
        {
            footIk.Apply(0f, false, true, 0.9f, 1f / 60f);
        }
        Assert.InRange(foot.position.x - planted, 0.19f, 0.21f);
    }
}
