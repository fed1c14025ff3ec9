/*
 * Runs the stegosaurus as a state machine over Roaming, Idle and Chase, stepped by DoAIInterval.
 * Meanwhile Update and LateUpdate drive the animation and foot IK from how far and how sharply the
 * body actually moved each frame. Start creates the helpers, configures irritation from the bound
 * plug-in config and, on the server only, starts the area polling. A chase begins when irritation
 * is full and a target is set, or at once when a player hits it. It ends when the target is gone,
 * can't be attacked, or irritation falls to the stop threshold, and ending it zeroes irritation.
 * Client and server RPCs pass animation triggers, hit checks, kills and spike pinning on to the
 * helpers.
 */
using GameNetcodeStuff;
using System.Diagnostics;
using Unity.Netcode;
using UnityEngine;

namespace JPOGStegosaurus
{
    /// <summary>
    /// The stegosaurus. It roams, sometimes stops for an idle clip, and chases the player that
    /// irritated it most until its irritation falls back. The attacks, the bodies, the irritation
    /// and the areas are left to the helpers, which it creates in Start.
    /// </summary>
    public class JPOGStegosaurusAI : EnemyAI
    {
        /// <summary>
        /// Assigned from the prefab (Scene sets them by hand); null! only quiets nullable warnings.
        /// </summary>
        public Transform aggroArea = null!;
        public Transform attackAreaFront = null!;
        public Transform attackAreaBack = null!;
        public Transform stompHitbox = null!;
        public Transform tailHitBox = null!;
        public Transform tailSpike1 = null!;
        public Transform tailSpike2 = null!;
        public Transform tailSpike3 = null!;
        public Transform tailSpike4 = null!;

        internal StegoIrritationHelper Irritation { get; private set; } = null!;
        internal StegoAttackHelper Attacks { get; private set; } = null!;
        internal StegoBodyHelper Bodies { get; private set; } = null!;
        private StegoIdleHelper idle = null!;
        private StegoAreaHelper areas = null!;
        private StegoLocomotion locomotion = null!;
        private StegoFootIk? footIk;

        /// <summary>
        /// Last frame's position and yaw, from which Update measures speed and turn.
        /// </summary>
        private Vector3 previousPosition;
        private float previousYaw;

        private const float WalkSpeed = 3f;
        /// <summary>
        /// Agent speeds in world units per second. Walking at 3 stays under Scene's run threshold
        /// of 5, and chasing at 7 is above it.
        /// </summary>
        private const float RunSpeed = 7f;
        /// <summary>
        /// Each AI interval while roaming has a 1 in 100 chance to stop for an idle clip.
        /// </summary>
        private const int IdleChance = 100;



        /// <summary>
        /// Conditional("DEBUG") removes the calls, including building their message strings, from
        /// builds without DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        private void LogIfDebugBuild(string text)
        {
            Plugin.Logger.LogInfo(text);
        }



        public override void Start()
        {
            base.Start();

            Irritation = new StegoIrritationHelper(this);
            Attacks = new StegoAttackHelper(this);
            Bodies = new StegoBodyHelper(this);
            idle = new StegoIdleHelper(this);
            areas = new StegoAreaHelper(this);
            locomotion = new StegoLocomotion(creatureAnimator);
            // Null when the prefab lacks a bone the foot IK needs; the feet then keep their
            // animated pose.
            footIk = StegoFootIk.Create(creatureAnimator);

            // The arguments are, in order: maximum, increase amount, increase interval, decrease
            // amount and decrease interval.
            Irritation.Configure(
                Plugin.BoundConfig.IrritationMax.Value,
                Plugin.BoundConfig.IrritationIncreaseAmount.Value,
                Plugin.BoundConfig.IrritationIncreaseInterval.Value,
                Plugin.BoundConfig.IrritationDecreaseAmount.Value,
                Plugin.BoundConfig.IrritationDecreaseInterval.Value
            );

            // Starting from the current pose keeps the first Update from reading the spawn
            // position as a sudden jump.
            previousPosition = transform.position;
            previousYaw = transform.eulerAngles.y;

            // Only the server polls the areas; the attacks and kills it starts reach the clients
            // through RPCs.
            if (IsServer)
            {
                areas.Start();
            }
        }

        public override void DoAIInterval()
        {
            base.DoAIInterval();

            if (isEnemyDead)
            {
                return;
            }

            switch (currentBehaviourStateIndex)
            {
                case (int)StegoState.Roaming:
                    if (!currentSearch.inProgress)
                    {
                        StartSearch(transform.position);
                    }

                    // Next(0, 100) gives 0 to 99, so 0 comes one time in 100. The search is
                    // stopped, and the speed set below drops to 0 while the idle clip plays.
                    if (enemyRandom.Next(0, IdleChance) == 0)
                    {
                        StopSearch(currentSearch);
                        SwitchState(StegoState.Idle);
                    }

                    // Checked even right after switching to Idle, so full irritation still starts
                    // the chase on this interval.
                    TryStartChase();
                    break;

                case (int)StegoState.Idle:
                    // IsDone is tested before IsPlaying, so a finished clip leads back to Roaming
                    // instead of starting another clip.
                    if (idle.IsDone)
                    {
                        idle.Reset();
                        SwitchState(StegoState.Roaming);
                    }
                    else if (!idle.IsPlaying)
                    {
                        idle.PlayRandom();
                    }

                    TryStartChase();
                    break;

                case (int)StegoState.Chase:
                    // In a chase, irritation decays every interval, and the chase ends once
                    // irritation reaches StopChaseThreshold.
                    Irritation.TryDecrease();

                    // The null test comes first, so CanAttackPlayer never receives null.
                    if (targetPlayer == null || !CanAttackPlayer(targetPlayer) || Irritation.Level <= Irritation.StopChaseThreshold)
                    {
                        EndChase();
                        break;
                    }

                    // Once per chase: ResetSpecialAttack in EndChase allows the next one.
                    if (!Attacks.SpecialAttackStarted && Attacks.IsTargetInSpecialAttackRange())
                    {
                        Attacks.StartSpecialTailAttack();
                    }

                    SetDestinationToPosition(targetPlayer.transform.position);
                    break;
            }

            // Set after the state logic, so a switch made in this interval takes effect at once: 0
            // while attacking or idle, 7 in a chase, 3 otherwise.
            agent.speed = Attacks.IsAttacking || currentBehaviourStateIndex == (int)StegoState.Idle ? 0f
                : currentBehaviourStateIndex == (int)StegoState.Chase ? RunSpeed
                : WalkSpeed;
        }

        /// <summary>
        /// Starts the chase once irritation is at its maximum and the area helper has picked a
        /// target. Until then irritation decays.
        /// </summary>
        private void TryStartChase()
        {
            if (Irritation.IsMax && targetPlayer != null)
            {
                StartChase();

                return;
            }

            // Decay happens only when no chase starts.
            Irritation.TryDecrease();
        }

        private void StartChase()
        {
            idle.Reset();
            StopSearch(currentSearch);
            SwitchState(StegoState.Chase);
        }

        private void EndChase()
        {
            targetPlayer = null;
            Attacks.ResetSpecialAttack();
            // Zeroing irritation makes IsMax false, so TryStartChase does not restart the chase on
            // the next interval.
            Irritation.SetPercent(0);
            SwitchState(StegoState.Roaming);
        }

        private void SwitchState(StegoState state)
        {
            // Logged before switching, so the message reads old -> new.
            LogIfDebugBuild($"Stegosaurus: {(StegoState)currentBehaviourStateIndex} -> {state}");
            SwitchToBehaviourState((int)state);
        }

        public override void Update()
        {
            // base.Update runs first, so any movement it makes this frame is in the measurement
            // below.
            base.Update();

            float deltaTime = Time.deltaTime;
            Vector3 position = transform.position;
            float yaw = transform.eulerAngles.y;
            // Speed is the distance actually moved divided by the frame time: 0.05 units in 1/60 s
            // is 3 units per second. A zero deltaTime gives 0 rather than a division by zero.
            float speed = deltaTime > 0f ? Vector3.Distance(position, previousPosition) / deltaTime : 0f;
            // DeltaAngle takes the short way round, so a yaw going from 350 to 10 counts as +20
            // degrees, not -340.
            float turn = StegoLocomotion.MeasureTurn(Mathf.DeltaAngle(previousYaw, yaw), deltaTime);
            previousPosition = position;
            previousYaw = yaw;

            // The animator gets the measured speed, not agent.speed, so a body that doesn't move
            // shows as still.
            creatureAnimator.SetFloat("stegoSpeed", speed);
            locomotion.UpdateTurns(turn, speed, isEnemyDead || Attacks.IsAttacking, deltaTime);
        }

        /// <summary>
        /// Runs after the animator has posed the skeleton, so the foot IK works on this frame's
        /// pose.
        /// </summary>
        private void LateUpdate()
        {
            if (footIk == null)
            {
                return;
            }

            // While a gait state plays, the feet follow its phase, running and standing flags and
            // the turn. With no gait but a ground pose allowed, only the body is fitted; otherwise
            // the IK is reset.
            if (locomotion.TryGetGait(out AnimatorStateInfo state))
            {
                footIk.Apply(state.normalizedTime, StegoLocomotion.IsRunning(state), StegoLocomotion.IsStanding(state), locomotion.SignedTurn, Time.deltaTime);
            }
            else if (locomotion.AllowsGroundPose())
            {
                footIk.ApplyBodyOnly(Time.deltaTime);
            }
            else
            {
                footIk.Reset();
            }
        }

        public bool CanAttackPlayer(PlayerControllerB player)
        {
            return player.isPlayerControlled && !player.isPlayerDead && !isEnemyDead;
        }



        [ClientRpc]
        public void DoAnimationClientRpc(string animationName)
        {
            LogIfDebugBuild($"Stegosaurus animation: {animationName}");
            // Runs on every client, so each one sets the trigger on its own animator.
            creatureAnimator.SetTrigger(animationName);
        }

        [ClientRpc]
        public void StompHitCheckClientRpc(int attackId)
        {
            // Each client checks only its own local player, for the attack tagged attackId.
            Attacks.CheckLocalPlayerHit(StegoAttackType.Stomp, attackId);
        }

        [ClientRpc]
        public void TailHitCheckClientRpc(int attackId)
        {
            Attacks.CheckLocalPlayerHit(StegoAttackType.Tail, attackId);
        }

        /// <summary>
        /// RequireOwnership = false lets any client, not only the owner, report a kill to the
        /// server.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void PlayerKilledServerRpc(int playerId, bool stabbed)
        {
            Bodies.OnPlayerKilled(playerId, stabbed);
        }

        [ClientRpc]
        public void PinBodyToSpikeClientRpc(int playerId, int spikeIndex)
        {
            Bodies.PinBodyToSpike(playerId, spikeIndex);
        }



        public override void HitEnemy(int force = 1, PlayerControllerB? playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);

            // base.HitEnemy runs first; after that, a hit on a dead stegosaurus does nothing more.
            if (isEnemyDead)
            {
                return;
            }

            // With 10 HP, force 3 leaves 7 and starts a chase on the hitter. Force 10 leaves 0,
            // and only the owner then calls KillEnemy; other peers just return. A hit with no
            // player lowers HP without irritating it.
            enemyHP -= force;

            if (enemyHP <= 0)
            {
                if (IsOwner)
                {
                    KillEnemy();
                }

                return;
            }

            // A hit from a player irritates it at once, and the hitter becomes the target.
            if (playerWhoHit != null)
            {
                Irritation.SetMax();
                targetPlayer = playerWhoHit;
                StartChase();
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);

            LogIfDebugBuild("Stegosaurus killed");
            // base.KillEnemy marks it dead first; then area polling and attacks are stopped and
            // the idle clip is cleared.
            areas.Stop();
            Attacks.StopAll();
            idle.Reset();
        }

        public override void OnCollideWithEnemy(Collider other, EnemyAI? collidedEnemy = null)
        {
            base.OnCollideWithEnemy(other, collidedEnemy);

            // Another stegosaurus is left alone. The stomp damages the other enemy once it ends.
            if (IsServer && collidedEnemy != null && collidedEnemy.enemyType != enemyType)
            {
                Attacks.StartStompAttack(collidedEnemy);
            }
        }
    }
}
