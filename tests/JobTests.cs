/*
 * Drives the stegosaurus plug-in through a simulated scene, with one test for each of its jobs.
 * Each test places players or enemies with the Scene helpers and moves time forward with
 * Scene.Wait, Scene.Step or Hold. It then checks the stegosaurus's state, the animation lines
 * written to Log, and the damage done. Most tests share the Scene, Stego and Log members. The
 * config and slope tests also build a Scene of their own and step it once before reading from it.
 */
using BepInEx;
using GameNetcodeStuff;
using JPOGStegosaurus;
using StegoExample;
using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// One test a job, through the plug-in as the example's scene joins it.
/// </summary>
public class JobTests : SceneTest
{
    /// <summary>
    /// Transform.Find splits on '/' and walks one child name at a time, so every bone chain starts
    /// below the model's root; "d_Thigh.R/d_Calf.R/d_Foot.R" becomes
    /// "Steg_hi/Scene_Root/d/d_Thigh.R/d_Calf.R/d_Foot.R".
    /// </summary>
    private static string BonePath(string bones) => "Steg_hi/Scene_Root/d/" + bones;

    private static void StandStill(JPOGStegosaurusAI stego)
    {
        // Runs one AI interval straight after the switch, so the idle state takes effect now
        // rather than at the next interval.
        stego.SwitchToBehaviourState((int)StegoState.Idle);
        stego.DoAIInterval();
    }

    [Fact]
    public void PluginLoadsAndTheEditedConfigFileSetsTheIrritation()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string file = Path.Combine(folder, "JPOGStegosaurus.cfg");
        File.WriteAllText(file, "[Irritation]\nMax = 40\n");
        string defaultFolder = Paths.ConfigPath;
        TextWriter console = Console.Out;
        StringWriter logged = new();
        // The config folder and the console are static and shared by every test, so they are
        // redirected only inside the try, and the finally always puts both back.
        Paths.ConfigPath = folder;
        Console.SetOut(logged);
        try
        {
            Scene scene = new(TextWriter.Null);
            scene.Step();

            Assert.Contains("Plugin JPOGStegosaurus is loaded!", logged.ToString());
            Assert.Equal(40f, scene.Stego.Irritation.Max);
            // The file held only Max, so this entry shows that loading wrote the other settings
            // back into the file.
            Assert.Contains("DecreaseInterval = 1", File.ReadAllText(file));
        }
        finally
        {
            Paths.ConfigPath = defaultFolder;
            Console.SetOut(console);
        }
    }

    [Fact]
    public void PlayerInTheAggroBoxIrritatesItIntoAChase()
    {
        PlayerControllerB bob = Scene.AddPlayer("bob", 30f, 30f);

        Hold(bob, new Vector3(6f, 0f, 0f), 12f);

        Assert.Same(bob, Stego.targetPlayer);
        Assert.Equal((int)StegoState.Chase, Stego.currentBehaviourStateIndex);
    }

    [Fact]
    public void PlayerInFrontIsStompedDuringAChase()
    {
        PlayerControllerB alice = Scene.AddPlayer("alice", 0f, 4f);
        // One point of damage from a player is enough to start a chase; the hit test below checks
        // this.
        Stego.HitEnemyOnLocalClient(1, alice);

        Hold(alice, Ahead(4f), 10f);

        Assert.Contains("animation: stompAttack", Log.ToString());
        Assert.Equal(CauseOfDeath.Crushing, alice.causeOfDeath);
    }

    [Fact]
    public void PlayerBehindMeetsTheTailAttack()
    {
        PlayerControllerB alice = Scene.AddPlayer("alice", 0f, -5f);

        Hold(alice, Ahead(-5f), 1.5f);

        Assert.Contains("animation: tailAttack", Log.ToString());
        Assert.Equal(CauseOfDeath.Stabbing, alice.causeOfDeath);
    }

    [Fact]
    public void SpecialTailAttackHitsAKillableEnemyOfAnotherKindOncePerChase()
    {
        PlayerControllerB bob = Scene.AddPlayer("bob", 0f, 6f);
        EnemyAI raptor = Scene.AddEnemy("raptor", 0f, -3.5f, 10);
        EnemyAI sibling = Scene.AddEnemy("sibling", 0f, -3.5f, 10);
        sibling.enemyType = Stego.enemyType;
        EnemyAI undying = Scene.AddEnemy("undying", 0f, -3.5f, 10);
        undying.enemyType.canDie = false;
        Stego.HitEnemyOnLocalClient(1, bob);

        Scene.Wait(10f);

        // Splitting on the marker gives one more piece than there are matches, so 2 means exactly
        // one frontal tail attack in the whole chase. The raptor drops from 10 to 5, while the
        // stegosaurus's own kind and the enemy that cannot die keep 10.
        Assert.Equal(2, Log.ToString().Split("animation: tailFrontalAttack").Length);
        Assert.Equal([5, 10, 10], new[] { raptor.enemyHP, sibling.enemyHP, undying.enemyHP });
    }

    [Fact]
    public void StabbedBodyIsPinnedToASpikeAndLetGoWhenTheStegosaurusDies()
    {
        PlayerControllerB alice = Scene.AddPlayer("alice", 0f, -5f);
        Hold(alice, Ahead(-5f), 3f);
        DeadBodyInfo body = alice.deadBody;

        // The body must hang from one of the four spike transforms.
        Assert.Contains(body.attachedTo, new[] { Stego.tailSpike1, Stego.tailSpike2, Stego.tailSpike3, Stego.tailSpike4 });
        Assert.True(body.bodyBloodied && body.canBeGrabbedBackByPlayers && alice.bloodDrops > 0);

        Stego.HitEnemyOnLocalClient(100);
        Scene.Wait(1f);

        // Killing the stegosaurus must free the body and stop players from grabbing it back.
        Assert.Null(body.attachedTo);
        Assert.False(body.canBeGrabbedBackByPlayers);
    }

    [Fact]
    public void TurnsAwayAfterAKill()
    {
        // Uphill ahead, so the farthest free direction lies downhill.
        Scene.TiltGround(-10f);
        StandStill(Stego);
        Scene.AddPlayer("alice", 0f, -5f);

        Scene.Wait(3.5f);

        // The ground rises ahead, so the yaw must land between 110 and 121 degrees after the turn.
        Assert.InRange(Stego.transform.eulerAngles.y, 110f, 121f);
    }

    [Fact]
    public void IdleClipPlaysAndEnds()
    {
        Stego.SwitchToBehaviourState((int)StegoState.Idle);

        Scene.Wait(5f);

        Assert.Matches("animation: (scratch|stretch|tailShow)", Log.ToString());
        Assert.Equal((int)StegoState.Roaming, Stego.currentBehaviourStateIndex);
    }

    [Fact]
    public void HitFromAPlayerStartsAChaseAndEnoughDamageKillsIt()
    {
        PlayerControllerB bob = Scene.AddPlayer("bob", 0f, 6f);

        Stego.HitEnemyOnLocalClient(1, bob);
        Scene.Wait(0.5f);

        Assert.Equal((int)StegoState.Chase, Stego.currentBehaviourStateIndex);
        Assert.Same(bob, Stego.targetPlayer);
        Assert.True(Stego.Irritation.IsMax && Stego.Attacks.IsAttacking);

        Stego.HitEnemyOnLocalClient(20, bob);

        Assert.True(Stego.isEnemyDead);
        Assert.False(Stego.Attacks.IsAttacking);
    }

    [Fact]
    public void EnemyThatBumpsIntoItIsStomped()
    {
        EnemyAI raptor = Scene.AddEnemy("raptor", 0f, 3f, 10);

        // Calls the collision handler directly, because no physics contact is simulated here.
        Stego.OnCollideWithEnemy(raptor.GetComponent<Collider>(), raptor);
        Scene.Wait(4.5f);

        Assert.Contains("animation: stompAttack", Log.ToString());
        Assert.Equal(5, raptor.enemyHP);
    }

    [Fact]
    public void OnASlopeTheBodyPitchesAndTheFeetStayOnTheGround()
    {
        string[] feet = ["d_Spine/d_Spine1/d_UpperArm.L/d_Forearm.L/d_Hand.L", "d_Thigh.R/d_Calf.R/d_Foot.R"];
        StandStill(Stego);
        Scene.Wait(1.5f);
        // These are the foot heights on flat ground, kept per foot, to compare against the slope.
        float[] flatHeights = Array.ConvertAll(feet, foot => Stego.transform.Find(BonePath(foot)).position.y);

        Scene sloped = new(TextWriter.Null);
        sloped.TiltGround(10f);
        sloped.Step();
        StandStill(sloped.Stego);
        sloped.Wait(1.5f);

        // On ground tilted by 10 degrees the body's pitch must come out near 10 degrees with the
        // opposite sign.
        Assert.InRange(sloped.BodyPitch, -11f, -9f);
        for (int i = 0; i < feet.Length; i++)
        {
            Vector3 foot = sloped.Stego.transform.Find(BonePath(feet[i])).position;
            // The tilted ground's height at a foot is -z·tan 10°; a foot at z = -2 gives about
            // 0.35. The foot's height above that ground must match its flat height within 5 cm.
            float groundHeight = -foot.z * Mathf.Tan(10f * Mathf.Deg2Rad);
            Assert.InRange(foot.y - groundHeight - flatHeights[i], -0.05f, 0.05f);
        }
    }

    [Fact]
    public void RunningAndTurningGivesTheTurnLayerWeight()
    {
        PlayerControllerB bob = Scene.AddPlayer("bob", 12f, 0f);
        Animator animator = Stego.creatureAnimator;
        int turns = animator.GetLayerIndex("Body Turns");
        float heaviest = 0f;

        Stego.HitEnemyOnLocalClient(1, bob);
        // The layer weight changes while the stegosaurus turns, so the largest weight over 60
        // single frames is kept instead of only the last one.
        for (int frame = 0; frame < 60; frame++)
        {
            Scene.Step();
            heaviest = Mathf.Max(heaviest, animator.GetLayerWeight(turns));
        }

        Assert.True(heaviest > 0.5f);
    }
}
