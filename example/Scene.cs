/*
 * Runs a text scenario against the stegosaurus plug-in outside the game. The constructor resets
 * the engine, adds every BepInPlugin-marked type from the plug-in's assembly as a component, lays
 * a 200 by 200 ground box and assembles the stegosaurus with its animator layers, skeleton and hit
 * areas. Run reads the scenario line by line and hands each line to Execute, which adds, moves,
 * hits or bumps things, tilts the ground or waits. Waiting advances fixed 1/60 s frames through
 * Step: Step picks the walking-layer gait from the speed the AI wrote, steps the engine, then
 * prints new triggers and whatever Report finds changed. The reported dictionary keeps the last
 * printed value per key, so each change prints once.
 */
using BepInEx;
using GameNetcodeStuff;
using JPOGStegosaurus;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace StegoExample;

/// <summary>
/// The host's part, and no more: loads the plug-in as BepInEx would, builds the stegosaurus as its
/// prefab would, lays a ground box, plays the gait as the animator controller would, runs the
/// scenario's commands, and prints what happens.
/// </summary>
public sealed class Scene
{
    /// <summary>
    /// One frame of the fixed clock. Wait turns seconds into frames with it, and Step adds it to
    /// the gait's normalized time, so with clip length 1 a gait cycle takes 60 frames.
    /// </summary>
    public const float FrameTime = 1f / 60f;
    /// <summary>
    /// Above this stegoSpeed, in world units per second, Step plays the running gait; above 0.1 the
    /// walking one; otherwise idle.
    /// </summary>
    private const float RunThreshold = 5f;

    private readonly TextWriter output;
    private readonly Transform ground;
    /// <summary>
    /// Last value printed for each report key, such as the target or a name followed by " hp". A
    /// stored null means nothing to show, so a key that stays null never prints.
    /// </summary>
    private readonly Dictionary<string, string?> reported = [];
    public JPOGStegosaurusAI Stego { get; }
    public Dictionary<string, PlayerControllerB> Players { get; } = [];
    public Dictionary<string, EnemyAI> Enemies { get; } = [];

    /// <summary>
    /// How far the armature's nose is raised above the horizontal, in degrees.
    /// </summary>
    public float BodyPitch
    {
        get
        {
            // The pitch is Atan2 of the armature's forward height over its horizontal length.
            // Forward (0, 0.5, 0.866) gives 30, and a nose dipped downhill gives a negative value.
            Vector3 forward = Stego.transform.Find("Steg_hi").forward;
            return Mathf.Atan2(forward.y, Mathf.Sqrt(forward.x * forward.x + forward.z * forward.z)) * Mathf.Rad2Deg;
        }
    }

    public Scene(TextWriter output)
    {
        this.output = output;
        Engine.Reset();
        // Each class marked BepInPlugin gets its own GameObject and is added as a component, which
        // runs its BaseUnityPlugin constructor. This happens before the stegosaurus is built, and
        // the stegosaurus's Start reads Plugin.BoundConfig.
        foreach (Type type in typeof(Plugin).Assembly.GetTypes().Where(type => type.GetCustomAttribute<BepInPlugin>() != null))
        {
            new GameObject(type.Name).AddComponent(type);
        }

        GameObject groundObject = new("Ground");
        BoxCollider groundBox = groundObject.AddComponent<BoxCollider>();
        // A centre half a unit down with height 1 puts the top face at y 0, spanning -100 to 100
        // in x and z; this is the face that Place's rays land on.
        groundBox.center = new(0f, -0.5f, 0f);
        groundBox.size = new(200f, 1f, 200f);
        ground = groundObject.transform;

        Stego = BuildStegosaurus();
    }

    private static JPOGStegosaurusAI BuildStegosaurus()
    {
        GameObject root = new("Stegosaurus");
        Animator animator = root.AddComponent<Animator>();
        // The order of this list sets the indices GetLayerIndex returns, so WalkingLayer is index
        // 1, the layer Step plays. Body Turns starts at weight 0.
        foreach ((string layer, string state, float weight) in new[] {
            ("MainBodyLayer", "Empty", 1f), ("WalkingLayer", "IdleWalking", 1f), ("TailLayer", "TailDefault", 1f),
            ("HeadLayer", "New State", 1f), ("Body Turns", "TurnCycle", 0f) })
        {
            // Length 1 and speed 1 make normalizedTime count whole cycles, and Step advances it by
            // FrameTime each frame.
            AnimatorStateInfo current = new() { shortNameHash = Animator.StringToHash(state), length = 1f, speed = 1f, speedMultiplier = 1f };
            animator.layers.Add(new Animator.Layer { name = layer, weight = weight, current = current });
        }

        // The skeleton is in the armature's units, a hundredth of the world's.
        Transform armature = Child(root.transform, "Steg_hi", Vector3.zero, Vector3.one * 100f);
        // With the armature's scale of 100, the pelvis bone d ends 2 units above the root and 1
        // behind it, and d_Spine1 ends 1 unit ahead at the same height.
        Transform pelvis = Child(Child(armature, "Scene_Root", Vector3.zero), "d", new(0f, 0.02f, -0.01f));
        Transform spine = Child(Child(pelvis, "d_Spine", new(0f, 0f, 0.01f)), "d_Spine1", new(0f, 0f, 0.01f));
        Child(Child(Child(spine, "d_Neck", new(0f, 0.002f, 0.01f)), "d_Neck1", new(0f, 0f, 0.005f)), "d_Head", new(0f, 0f, 0.005f));
        // Front legs hang from d_Spine1 and hind legs from d, 0.6 units to each side. Each chain
        // goes 0.2 down, then 0.8 down and 0.4 forward, then 1.25 down and 0.4 back, so each foot
        // ends 2.25 below its parent bone, straight under the hip.
        foreach ((Transform hip, string[] bones) in new[] { (spine, new[] { "d_UpperArm", "d_Forearm", "d_Hand" }), (pelvis, new[] { "d_Thigh", "d_Calf", "d_Foot" }) })
        {
            foreach ((string side, float x) in new[] { (".L", 0.006f), (".R", -0.006f) })
            {
                Transform knee = Child(Child(hip, bones[0] + side, new(x, -0.002f, 0f)), bones[1] + side, new(0f, -0.008f, 0.004f));
                Child(knee, bones[2] + side, new(0f, -0.0125f, -0.004f));
            }
        }

        // The animator and agent are wired by hand, as a prefab's references would be. Start later
        // reads creatureAnimator to build the locomotion and foot IK.
        JPOGStegosaurusAI stego = root.AddComponent<JPOGStegosaurusAI>();
        stego.creatureAnimator = animator;
        stego.agent = root.AddComponent<NavMeshAgent>();
        stego.enemyType = new EnemyType { enemyName = "Stegosaurus" };
        stego.enemyHP = 10;
        // The helpers read each box's localScale as its half size.
        stego.aggroArea = Child(root.transform, "AggroArea", new(0f, 1f, 0f), new(8f, 2f, 8f));
        // With half sizes, AggroArea covers 16 by 4 by 16 around the body. The front box spans 2
        // to 6 ahead of the root, the back box 3 to 7 behind, the stomp box 2 to 5 ahead and the
        // tail box 3.5 to 7.5 behind.
        stego.attackAreaFront = Child(root.transform, "AttackAreaFront", new(0f, 1f, 4f), new(2f, 2f, 2f));
        stego.attackAreaBack = Child(root.transform, "AttackAreaBack", new(0f, 1f, -5f), new(2f, 2f, 2f));
        stego.stompHitbox = Child(root.transform, "StompHitbox", new(0f, 1f, 3.5f), new(1.5f, 2f, 1.5f));
        stego.tailHitBox = Child(root.transform, "TailHitBox", new(0f, 1f, -5.5f), new(2f, 2f, 2f));
        // The four spikes sit 2 units up, in a row from 3 to 6 behind the root.
        stego.tailSpike1 = Child(root.transform, "TailSpike1", new(0f, 2f, -3f));
        stego.tailSpike2 = Child(root.transform, "TailSpike2", new(0f, 2f, -4f));
        stego.tailSpike3 = Child(root.transform, "TailSpike3", new(0f, 2f, -5f));
        stego.tailSpike4 = Child(root.transform, "TailSpike4", new(0f, 2f, -6f));
        return stego;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition, Vector3? localScale = null)
    {
        Transform child = new GameObject(name).transform;
        // Passing false keeps the new object's local values rather than holding a world pose. The
        // position and scale set next are therefore in the parent's space, so under the armature
        // 0.01 is one world unit.
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        child.localScale = localScale ?? Vector3.one;
        return child;
    }

    public PlayerControllerB AddPlayer(string name, float x, float z)
    {
        // The Players layer keeps Place's ray and the enemies' ground rays from landing on a
        // player's box.
        GameObject body = new(name) { layer = LayerMask.NameToLayer("Players") };
        body.AddComponent<BoxCollider>().size = new(1f, 2f, 1f);
        PlayerControllerB player = body.AddComponent<PlayerControllerB>();
        // The id is the player's index in allPlayerScripts, taken before appending: the first
        // player gets 0 and the second gets 1.
        player.playerClientId = (ulong)StartOfRound.Instance.allPlayerScripts.Length;
        StartOfRound.Instance.allPlayerScripts = [.. StartOfRound.Instance.allPlayerScripts, player];
        // Only the first player added becomes the local player, the one
        // MeetsStandardPlayerCollisionConditions accepts.
        GameNetworkManager.Instance.localPlayerController ??= player;
        Players[name] = player;
        Place(body.transform, x, z);
        return player;
    }

    public EnemyAI AddEnemy(string name, float x, float z, int hp)
    {
        GameObject body = new(name);
        // The collider is a trigger, so Place and the ground rays ignore it.
        body.AddComponent<BoxCollider>().isTrigger = true;
        HostEnemy enemy = body.AddComponent<HostEnemy>();
        // Each enemy gets a new EnemyType object. The stegosaurus compares these by reference in
        // OnCollideWithEnemy, so it counts each one as another kind, even one named Stegosaurus.
        enemy.enemyType = new EnemyType { enemyName = name };
        enemy.enemyHP = hp;
        enemy.agent = body.AddComponent<NavMeshAgent>();
        // Speed 0 makes EnemyAI.Update return before moving it, so only the move command changes
        // its position.
        enemy.agent.speed = 0f;
        Enemies[name] = enemy;
        Place(body.transform, x, z);
        return enemy;
    }

    /// <summary>
    /// Tilts the ground about the x axis and sets the stegosaurus back on it.
    /// </summary>
    public void TiltGround(float degrees)
    {
        ground.rotation = Quaternion.Euler(degrees, 0f, 0f);
        // Only the stegosaurus is set back onto the tilted face; players and enemies keep their
        // old heights. A tilt of θ about x puts the face at y = -z·tan θ, so 10 degrees at z 10
        // gives about -1.76.
        Place(Stego.transform, Stego.transform.position.x, Stego.transform.position.z);
    }

    public static void Place(Transform transform, float x, float z)
    {
        RaycastHit[] hits = new RaycastHit[1];
        // One ray starts 1000 up and runs 2000 down against the Default layer, ignoring triggers,
        // so it meets the ground box and not players or enemies. With no hit, the height falls
        // back to 0.
        int count = Physics.RaycastNonAlloc(new(x, 1000f, z), Vector3.down, hits, 2000f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
        transform.position = new(x, count > 0 ? hits[0].point.y : 0f, z);
    }

    public void Wait(float seconds)
    {
        // The frame count is seconds divided by FrameTime, rounded: 1.5 s gives 90 frames, while
        // anything under half a frame, or negative, gives none.
        for (int frame = (int)MathF.Round(seconds / FrameTime); frame > 0; frame--)
        {
            Step();
        }
    }

    /// <summary>
    /// One frame: the controller's gait after "stegoSpeed", the engine's frame, then the controller
    /// takes the triggers set during it.
    /// </summary>
    public void Step()
    {
        Animator animator = Stego.creatureAnimator;
        int gait = animator.GetLayerIndex("WalkingLayer");
        // stegoSpeed was last written by the AI's Update in the previous engine frame, so the gait
        // follows it one frame late.
        float speed = animator.GetFloat("stegoSpeed");
        string state = speed > RunThreshold ? "RunningAnimation" : speed > 0.1f ? "WalkingAnimation" : "IdleWalking";
        // The chosen state starts at the current normalizedTime plus one frame, so the cycle's
        // phase carries over when the gait changes.
        animator.Play(Animator.StringToHash(state), gait, animator.GetCurrentAnimatorStateInfo(gait).normalizedTime + FrameTime);

        Engine.Step(FrameTime);

        // Triggers set during the engine frame are printed and then cleared, so each prints once.
        foreach (string trigger in animator.triggers)
        {
            Print($"animation: {trigger}");
        }
        animator.triggers.Clear();
        Report();
    }

    private void Report()
    {
        if (Changed("state", ((StegoState)Stego.currentBehaviourStateIndex).ToString(), out string? state))
        {
            Print($"state: {state}");
        }
        if (Changed("irritation", $"{Stego.Irritation.Level:0}/{Stego.Irritation.Max:0}", out string? irritation))
        {
            Print($"irritation: {irritation}");
        }
        if (Changed("target", Stego.targetPlayer?.name, out string? target))
        {
            Print($"target: {target ?? "none"}");
        }
        foreach ((string name, PlayerControllerB player) in Players)
        {
            // Only the switch to dead prints; the value going back to null is recorded silently.
            if (Changed(name + " dead", player.isPlayerDead ? "dead" : null, out string? dead) && dead != null)
            {
                Print($"{name} killed: {player.causeOfDeath}, death animation {player.deadBody?.deathAnimation}");
            }
            // Both pinning and release print, since any change in the attached transform's name
            // counts.
            if (Changed(name + " spike", player.deadBody?.attachedTo?.name, out string? spike))
            {
                Print(spike != null ? $"{name}'s body pinned to {spike}" : $"{name}'s body let go");
            }
        }
        // The stegosaurus is appended under the name stegosaurus, so its HP and death are reported
        // like the host enemies'.
        foreach ((string name, EnemyAI enemy) in Enemies.Append(new("stegosaurus", Stego)))
        {
            if (Changed(name + " hp", enemy.enemyHP.ToString(), out string? hp))
            {
                Print($"{name} HP: {hp}");
            }
            if (Changed(name + " dead", enemy.isEnemyDead ? "dead" : null, out string? dead) && dead != null)
            {
                Print($"{name} dies");
            }
        }
    }

    private bool Changed(string key, string? value, out string? current)
    {
        current = value;
        // A known key counts as changed when its value differs; a new key counts only if its value
        // is not null. For the target key, null first gives false, a name then gives true, and the
        // same name again gives false.
        bool changed = reported.TryGetValue(key, out string? previous) ? previous != value : value != null;
        reported[key] = value;
        return changed;
    }

    /// <summary>
    /// The time is padded to six characters with two decimals, so 1.5 s prints as [  1.50].
    /// </summary>
    private void Print(string text) => output.WriteLine($"[{Time.time,6:F2}] {text}");

    /// <summary>
    /// Runs the scenario's lines; one that can't be read is printed as an error and skipped.
    /// </summary>
    public void Run(IEnumerable<string> lines)
    {
        int number = 0;
        foreach (string line in lines.Select(line => line.Trim()))
        {
            // The counter includes blank and # lines, so the number in an error message is the
            // line's place in the scenario.
            number++;
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }
            output.WriteLine($"> {line}");
            // Splitting drops repeated spaces. words[0] always exists here, because the trimmed
            // line is not empty.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                if (!Execute(words))
                {
                    output.WriteLine($"error: line {number}: unknown command or wrong number of arguments: {line}");
                }
            }
            catch (Exception exception) when (exception is FormatException or OverflowException or KeyNotFoundException)
            {
                // Only bad or out-of-range numbers and unknown names become error lines; any other
                // exception ends the run.
                output.WriteLine($"error: line {number}: {exception.Message}");
            }
        }
    }

    private bool Execute(string[] words)
    {
        // The command word and the word count pick the case together, so a known command with the
        // wrong number of words falls to default and is reported.
        switch (words[0], words.Length)
        {
            case ("ground", 2):
                TiltGround(Number(words[1]));
                break;
            case ("player", 4):
                AddPlayer(words[1], Number(words[2]), Number(words[3]));
                break;
            case ("enemy", 5):
                AddEnemy(words[1], Number(words[2]), Number(words[3]), int.Parse(words[4], CultureInfo.InvariantCulture));
                break;
            case ("move", 4):
                // A name is looked up among players first, then enemies. An unknown name throws
                // KeyNotFoundException, and the stegosaurus itself cannot be moved this way.
                Transform moved = Players.TryGetValue(words[1], out PlayerControllerB? player) ? player.transform : Enemies[words[1]].transform;
                Place(moved, Number(words[2]), Number(words[3]));
                break;
            case ("hit", 3):
                // The form is hit followed by a player and a force: the player is passed as the
                // hitter and the force as the damage.
                Stego.HitEnemyOnLocalClient(int.Parse(words[2], CultureInfo.InvariantCulture), Players[words[1]]);
                break;
            case ("bump", 2):
                EnemyAI enemy = Enemies[words[1]];
                // Calls the stegosaurus's collision handler directly with the enemy's trigger
                // collider, as if the two had touched.
                Stego.OnCollideWithEnemy(enemy.GetComponent<Collider>(), enemy);
                break;
            case ("wait", 2):
                Wait(Number(words[1]));
                Print($"stegosaurus at {Stego.transform.position}, yaw {Stego.transform.eulerAngles.y:F0}, body pitch {BodyPitch:F1}");
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// Invariant culture makes 1.5 parse the same under any locale, while 1,5 throws
    /// FormatException.
    /// </summary>
    private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);
}

/// <summary>
/// An enemy of the host's for the scenario: it loses HP when hit and dies at 0.
/// </summary>
public sealed class HostEnemy : EnemyAI
{
    public override void HitEnemy(int force = 1, PlayerControllerB? playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead)
        {
            return;
        }
        // Hits on a dead enemy are ignored. Force 2 on 3 HP leaves 1, and a second such hit takes
        // it to -1 and kills it.
        enemyHP -= force;
        if (enemyHP <= 0)
        {
            KillEnemy();
        }
    }
}
