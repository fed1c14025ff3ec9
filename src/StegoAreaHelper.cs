/*
 * Runs a once-per-second loop as a coroutine on the stegosaurus that scans three box volumes for
 * attackable players. What it finds becomes irritation increases, a chosen target, or attack
 * requests on the attack helper. Each tick checks the aggro box, then the back box, then the front
 * box, all through one shared overlap buffer. The attack helper refuses to start an attack while
 * one is running, so a tail attack started by the back check makes a stomp request from the front
 * check in the same tick do nothing.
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
    internal class StegoAreaHelper
    {
        private readonly JPOGStegosaurusAI stegoAI;

        private Coroutine? checkCoroutine;
        /// <summary>
        /// Shared scratch buffer: at most 16 colliders are read per query, and any further overlaps
        /// are dropped.
        /// </summary>
        private readonly Collider[] overlapBuffer = new Collider[16];

        private const float CheckInterval = 1f;
        internal const int PlayerLayerMask = 8;

        public StegoAreaHelper(JPOGStegosaurusAI stegoAI)
        {
            this.stegoAI = stegoAI;
        }



        [Conditional("DEBUG")]
        private void LogIfDebugBuild(string text)
        {
            Plugin.Logger.LogInfo(text);
        }



        public void Start()
        {
            // Stopping first keeps only one scan loop running if Start is called twice.
            Stop();
            checkCoroutine = this.stegoAI.StartCoroutine(CheckAreasRoutine());
        }

        public void Stop()
        {
            if (checkCoroutine != null)
            {
                this.stegoAI.StopCoroutine(checkCoroutine);
                checkCoroutine = null;
            }
        }

        private IEnumerator CheckAreasRoutine()
        {
            while (!this.stegoAI.isEnemyDead)
            {
                CheckAggroArea();
                CheckBackArea();
                CheckFrontArea();

                yield return new WaitForSeconds(CheckInterval);
            }
        }

        public List<PlayerControllerB> GetPlayersInArea(Transform area, bool useAreaRotation = true)
        {
            List<PlayerControllerB> players = [];

            Quaternion rotation = useAreaRotation ? area.rotation : Quaternion.identity;

            // localScale is passed as the box's half extents, so a scale of 2 covers 4 units per
            // axis.
            int hits = Physics.OverlapBoxNonAlloc(
                area.position,
                area.localScale,
                overlapBuffer,
                rotation,
                PlayerLayerMask
            );

            for (int i = 0; i < hits; i++)
            {
                // A player with several colliders can appear more than once in the buffer, so
                // Contains keeps each player once.
                if (overlapBuffer[i].GetComponent<PlayerControllerB>() is PlayerControllerB player
                    && !players.Contains(player)
                    && this.stegoAI.CanAttackPlayer(player))
                {
                    players.Add(player);
                }
            }

            return players;
        }

        private void CheckAggroArea()
        {
            if (this.stegoAI.Irritation.IsMax)
            {
                return;
            }

            // At most one successful increase happens per tick. A success that does not reach max
            // stops the loop, a success that reaches max targets that player, and a failed attempt
            // moves on to the next player.
            foreach (PlayerControllerB player in GetPlayersInArea(this.stegoAI.aggroArea))
            {
                if (this.stegoAI.Irritation.TryIncrease())
                {
                    if (!this.stegoAI.Irritation.IsMax)
                    {
                        break;
                    }

                    this.stegoAI.targetPlayer = player;

                    return;
                }
            }
        }

        private void CheckFrontArea()
        {
            List<PlayerControllerB> playersInArea = GetPlayersInArea(this.stegoAI.attackAreaFront);

            if (playersInArea.Count == 0)
            {
                return;
            }

            // In Chase the front box triggers a stomp, and otherwise players there only raise
            // irritation.
            if (this.stegoAI.currentBehaviourStateIndex == (int)StegoState.Chase)
            {
                this.stegoAI.Attacks.StartStompAttack();

                return;
            }

            if (!this.stegoAI.Irritation.IsMax)
            {
                this.stegoAI.Irritation.TryIncrease();
            }
        }

        private void CheckBackArea()
        {
            List<PlayerControllerB> playersInArea = GetPlayersInArea(this.stegoAI.attackAreaBack);

            if (playersInArea.Count == 0)
            {
                return;
            }

            this.stegoAI.Attacks.StartTailAttack();

            if (!this.stegoAI.Irritation.IsMax)
            {
                this.stegoAI.Irritation.TryIncrease();
            }
        }
    }
}
