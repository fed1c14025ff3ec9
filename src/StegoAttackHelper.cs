/*
 * Runs timed tail, stomp and frontal tail attacks as coroutines on the stegosaurus and sends hit
 * checks to clients by RPC. An attack starts only when none is running. The routine plays an
 * animation, waits out a wind-up, then sends a hit-check RPC tagged with a per-attack id every
 * 0.05 s until the attack's total duration has passed. CheckLocalPlayerHit uses that id to kill
 * the local player at most once per attack. The frontal tail variant also damages nearby enemies
 * each tick and reports completion through the special-attack flags.
 */
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace JPOGStegosaurus
{
    internal class StegoAttackHelper
    {
        public bool IsAttacking { get; private set; }
        public bool SpecialAttackStarted { get; private set; }
        public bool SpecialAttackFinished { get; private set; }

        private readonly JPOGStegosaurusAI stegoAI;
        private Coroutine? attackCoroutine;
        /// <summary>
        /// Enemies already damaged by the current frontal tail attack, cleared at the start of
        /// every attack.
        /// </summary>
        private readonly HashSet<EnemyAI> hitEntities = [];
        /// <summary>
        /// Incremented per attack so one attack's hit checks can be told apart from the next.
        /// </summary>
        private int attackId;
        private int lastCheckedAttackId = -1;
        private bool localPlayerHit;

        private const float HitCheckInterval = 0.05f;
        private const int EntityDamage = 5;
        private const float SpecialAttackEntityRange = 5f;
        private const float SpecialAttackMaxPlayerDistance = 10f;

        public StegoAttackHelper(JPOGStegosaurusAI stegoAI)
        {
            this.stegoAI = stegoAI;
        }



        [Conditional("DEBUG")]
        private void LogIfDebugBuild(string text)
        {
            Plugin.Logger.LogInfo(text);
        }



        public void StartTailAttack()
        {
            TryStartAttack(StegoAttackType.Tail);
        }

        public void StartStompAttack(EnemyAI? entityTarget = null)
        {
            TryStartAttack(StegoAttackType.Stomp, entityTarget);
        }

        public void StartSpecialTailAttack()
        {
            // Flags change only when the attack really started, so a refused request leaves the
            // previous state.
            if (TryStartAttack(StegoAttackType.SpecialTail))
            {
                SpecialAttackStarted = true;
                SpecialAttackFinished = false;
            }
        }

        public void ResetSpecialAttack()
        {
            SpecialAttackStarted = false;
            SpecialAttackFinished = false;
        }

        public bool IsTargetInSpecialAttackRange()
        {
            return this.stegoAI.targetPlayer != null
                && Vector3.Distance(this.stegoAI.transform.position, this.stegoAI.targetPlayer.transform.position) <= SpecialAttackMaxPlayerDistance;
        }

        /// <summary>
        /// Clears IsAttacking so another attack can start at once, and leaves the special-attack
        /// flags unchanged.
        /// </summary>
        public void StopAll()
        {
            if (attackCoroutine != null)
            {
                this.stegoAI.StopCoroutine(attackCoroutine);
                attackCoroutine = null;
            }
            IsAttacking = false;
        }

        private bool TryStartAttack(StegoAttackType type, EnemyAI? entityTarget = null)
        {
            // A request made during a running attack is dropped rather than queued.
            if (IsAttacking || this.stegoAI.isEnemyDead)
            {
                return false;
            }

            IsAttacking = true;
            attackCoroutine = this.stegoAI.StartCoroutine(AttackRoutine(type, entityTarget));

            return true;
        }

        private IEnumerator AttackRoutine(StegoAttackType type, EnemyAI? entityTarget)
        {
            (string animation, float delay, float duration) = type switch
            {
                StegoAttackType.Tail       => ("tailAttack",        0.3f,  2.8f),
                StegoAttackType.Stomp      => ("stompAttack",       2.0f,  2.2f),
                _                          => ("tailFrontalAttack", 0f,   5.7f),
            };

            attackId++;
            hitEntities.Clear();
            this.stegoAI.DoAnimationClientRpc(animation);

            float startTime = Time.time;

            yield return new WaitForSeconds(delay);

            // Duration counts from the start, wind-up included. A tail attack (0.3 s delay, 2.8 s
            // total) sends hit checks for about 2.5 s, roughly 50 ticks, while a stomp (2.0 s, 2.2
            // s) gets only about 0.2 s, roughly 4 ticks.
            while (Time.time - startTime < duration && !this.stegoAI.isEnemyDead)
            {
                if (type == StegoAttackType.Stomp)
                {
                    this.stegoAI.StompHitCheckClientRpc(attackId);
                }
                else
                {
                    // Every type other than Stomp, the frontal variant included, uses the tail
                    // hitbox check.
                    this.stegoAI.TailHitCheckClientRpc(attackId);
                }

                if (type == StegoAttackType.SpecialTail)
                {
                    HitEntitiesNearTail();
                }

                yield return new WaitForSeconds(HitCheckInterval);
            }

            // Pads the wait out to the full duration when the loop ended early, for example on the
            // enemy's death. An overshoot past the duration gives a negative value and no wait.
            float remaining = duration - (Time.time - startTime);

            if (remaining > 0f)
            {
                yield return new WaitForSeconds(remaining);
            }

            // A stomp with an entity target deals its damage once, after the whole animation, and
            // only if the target is still alive.
            if (type == StegoAttackType.Stomp && entityTarget != null && !entityTarget.isEnemyDead)
            {
                DamageEntity(entityTarget);
            }

            if (type == StegoAttackType.SpecialTail)
            {
                SpecialAttackFinished = true;
            }

            IsAttacking = false;
            attackCoroutine = null;
        }

        private void HitEntitiesNearTail()
        {
            foreach (EnemyAI entity in RoundManager.Instance.SpawnedEnemies)
            {
                // Skips enemies of the stegosaurus's own type, dead or unkillable enemies, and
                // ones already hit this attack.
                if (entity == null
                    || entity.enemyType == this.stegoAI.enemyType
                    || entity.isEnemyDead
                    || !entity.enemyType.canDie
                    || hitEntities.Contains(entity))
                {
                    continue;
                }

                // Range is measured from the first tail spike and must be strictly under 5 units.
                if (Vector3.Distance(entity.transform.position, this.stegoAI.tailSpike1.position) < SpecialAttackEntityRange)
                {
                    hitEntities.Add(entity);
                    DamageEntity(entity);
                }
            }
        }

        private void DamageEntity(EnemyAI entity)
        {
            entity.HitEnemyOnLocalClient(EntityDamage);
        }

        public void CheckLocalPlayerHit(StegoAttackType type, int id)
        {
            // A new id starts a fresh attack for this client, and repeated checks with the same id
            // reuse the hit flag.
            if (id != lastCheckedAttackId)
            {
                lastCheckedAttackId = id;
                localPlayerHit = false;
            }

            if (localPlayerHit || this.stegoAI.isEnemyDead)
            {
                return;
            }

            Transform hitbox = type == StegoAttackType.Stomp
                ? this.stegoAI.stompHitbox
                : this.stegoAI.tailHitBox;
            // The stomp box follows the hitbox's rotation while the tail box stays axis-aligned,
            // and localScale again gives half extents.
            Quaternion rotation = type == StegoAttackType.Stomp
                ? hitbox.rotation
                : Quaternion.identity;

            Collider[] hits = Physics.OverlapBox(
                hitbox.position,
                hitbox.localScale,
                rotation,
                StegoAreaHelper.PlayerLayerMask
            );

            foreach (Collider hit in hits)
            {
                PlayerControllerB? hitPlayer = this.stegoAI.MeetsStandardPlayerCollisionConditions(hit);
                
                if (hitPlayer != null && this.stegoAI.CanAttackPlayer(hitPlayer))
                {
                    localPlayerHit = true;
                    // Stomp hits kill by crushing and every other type by stabbing, which the body
                    // helper may turn into a pinned corpse.
                    this.stegoAI.Bodies.KillLocalPlayer(
                        type == StegoAttackType.Stomp ? CauseOfDeath.Crushing : CauseOfDeath.Stabbing
                    );

                    return;
                }
            }
        }
    }
}
