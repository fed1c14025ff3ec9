/*
 * Handles what follows a kill. The local client kills its own player, waits for the corpse and
 * reports the kill through a server RPC. OnPlayerKilled then turns the creature away and, for
 * stabbing deaths, picks a tail spike and requests a pin through a client RPC. The corpse and any
 * detached head are attached to the spikes and drip blood until the body is freed, after which
 * everything is released back to physics. Each wait for a corpse is bounded by a two-second
 * timeout.
 */
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace JPOGStegosaurus
{
    internal class StegoBodyHelper
    {
        private readonly JPOGStegosaurusAI stegoAI;

        private const float BodySpawnTimeout = 2f;
        private const float TurnAwayDuration = 2f;
        private const float TurnAwaySpeed = 60f;
        private const int SlicedInHalfDeathAnimation = 7;
        private const float SlicedInHalfChance = 0.4f;
        private const float BloodDropInterval = 0.75f;
        private const float BloodDripDuration = 20f;

        public StegoBodyHelper(JPOGStegosaurusAI stegoAI)
        {
            this.stegoAI = stegoAI;
        }



        [Conditional("DEBUG")]
        private void LogIfDebugBuild(string text)
        {
            Plugin.Logger.LogInfo(text);
        }



        public void KillLocalPlayer(CauseOfDeath causeOfDeath)
        {
            this.stegoAI.StartCoroutine(KillLocalPlayerRoutine(causeOfDeath));
        }

        private IEnumerator KillLocalPlayerRoutine(CauseOfDeath causeOfDeath)
        {
            PlayerControllerB localPlayer = GameNetworkManager.Instance.localPlayerController;

            if (localPlayer == null || localPlayer.isPlayerDead || this.stegoAI.isEnemyDead)
            {
                yield break;
            }

            // Only stabbing deaths can use the sliced animation, with a 40% chance, and all others
            // use animation 0.
            bool slicedInHalf = causeOfDeath == CauseOfDeath.Stabbing && UnityEngine.Random.value < SlicedInHalfChance;
            int deathAnimation = slicedInHalf ? SlicedInHalfDeathAnimation : 0;

            localPlayer.KillPlayer(Vector3.zero, true, causeOfDeath, deathAnimation);

            yield return WaitForDeadBody(localPlayer);

            // If no corpse appears within the timeout, the kill is not reported and the player is
            // released from any enemy animation.
            if (localPlayer.deadBody == null)
            {
                localPlayer.inAnimationWithEnemy = null;

                yield break;
            }

            this.stegoAI.PlayerKilledServerRpc((int)localPlayer.playerClientId, causeOfDeath == CauseOfDeath.Stabbing);
        }



        public void OnPlayerKilled(int playerId, bool stabbed)
        {
            if (stabbed)
            {
                // Next has an exclusive upper bound, so the spike index is 0 to 3, one per tail
                // spike.
                this.stegoAI.PinBodyToSpikeClientRpc(playerId, this.stegoAI.enemyRandom.Next(0, 4));
            }

            this.stegoAI.StartCoroutine(TurnAwayRoutine());
        }

        private IEnumerator TurnAwayRoutine()
        {
            Quaternion rotateTo = Quaternion.Euler(0f, RoundManager.Instance.YRotationThatFacesTheFarthestFromPosition(
                this.stegoAI.transform.position + Vector3.up * 0.6f, 25f, 6), 0f);
            Quaternion rotateFrom = this.stegoAI.transform.rotation;
            float startTime = Time.timeSinceLevelLoad;

            while (Time.timeSinceLevelLoad - startTime < TurnAwayDuration && !this.stegoAI.isEnemyDead)
            {
                // Yielding first means the first rotation step happens on the next frame. At 60
                // degrees per second for at most 2 seconds, the turn is capped near 120 degrees.
                yield return null;

                this.stegoAI.transform.rotation = Quaternion.RotateTowards(this.stegoAI.transform.rotation, rotateTo, TurnAwaySpeed * Time.deltaTime);
            }
        }



        public void PinBodyToSpike(int playerId, int spikeIndex)
        {
            this.stegoAI.StartCoroutine(PinBodyToSpikeRoutine(playerId, spikeIndex));
        }

        private IEnumerator PinBodyToSpikeRoutine(int playerId, int spikeIndex)
        {
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];

            yield return WaitForDeadBody(player);

            DeadBodyInfo body = player.deadBody;

            if (body == null)
            {
                yield break;
            }

            Transform[] spikes = [
                this.stegoAI.tailSpike1,
                this.stegoAI.tailSpike2,
                this.stegoAI.tailSpike3,
                this.stegoAI.tailSpike4
            ];

            // The clamp keeps an index received over the network within the four spikes.
            spikeIndex = Mathf.Clamp(spikeIndex, 0, spikes.Length - 1);

            Transform spike = spikes[spikeIndex];

            // The head goes on the next spike, wrapping round, so a body on index 3 puts the head
            // on index 0.
            Transform headSpike = spikes[(spikeIndex + 1) % spikes.Length];

            body.attachedTo = spike;
            body.attachedLimb = body.bodyParts[5];
            body.matchPositionExactly = true;
            body.MakeCorpseBloody();

            this.stegoAI.StartCoroutine(SpikedBodyRoutine(player, body, spike, headSpike));
        }

        private IEnumerator SpikedBodyRoutine(PlayerControllerB player, DeadBodyInfo body, Transform spike, Transform headSpike)
        {
            Transform? head = body.detachedHead ? body.detachedHeadObject : null;
            Rigidbody? headRigidbody = head != null ? head.GetComponent<Rigidbody>() : null;

            if (head != null)
            {
                // The detached head is parented to its spike at the spike's origin and made
                // kinematic so physics does not pull it off.
                head.SetParent(headSpike);
                head.localPosition = Vector3.zero;

                if (headRigidbody != null)
                {
                    headRigidbody.isKinematic = true;
                }
            }

            body.canBeGrabbedBackByPlayers = true;

            float endTime = Time.time + BloodDripDuration;

            // Polls every 0.75 s until the creature dies, the player stops being dead, the body
            // changes, or the body leaves this spike.
            while (!this.stegoAI.isEnemyDead && player.isPlayerDead && player.deadBody == body && body != null && body.attachedTo == spike)
            {
                // Blood drips only in the first 20 s. Ticks at 0, 0.75 … 19.5 s give 27 drops,
                // after which the loop only keeps watching.
                if (Time.time < endTime)
                {
                    player.DropBlood(Vector3.down);
                }

                yield return new WaitForSeconds(BloodDropInterval);
            }

            if (body != null)
            {
                body.canBeGrabbedBackByPlayers = false;

                // Detaches only if the body is still on this spike, so if it was grabbed, its new
                // attachment is left alone.
                if (body.attachedTo == spike)
                {
                    body.attachedTo = null;
                    body.attachedLimb = null;
                    body.matchPositionExactly = false;
                }
            }

            if (head != null)
            {
                Transform? parent = RoundManager.Instance.mapPropsContainer != null
                    ? RoundManager.Instance.mapPropsContainer.transform : null;

                // Falls back to the scene root when there is no props container, and true keeps
                // the world position before the head is moved to the body.
                head.SetParent(parent, true);

                if (body != null)
                {
                    head.position = body.bodyParts[0].transform.position;
                }
                
                if (headRigidbody != null)
                {
                    headRigidbody.isKinematic = false;
                }
            }
        }

        /// <summary>
        /// Returns once the body appears or 2 s pass, without saying which, so callers check
        /// deadBody themselves.
        /// </summary>
        private static IEnumerator WaitForDeadBody(PlayerControllerB player)
        {
            float startTime = Time.timeSinceLevelLoad;

            while (player.deadBody == null && Time.timeSinceLevelLoad - startTime < BodySpawnTimeout)
            {
                yield return null;
            }
        }
    }
}
