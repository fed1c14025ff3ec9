using GameNetcodeStuff;
using JPOGStegosaurus;
using StegoExample;
using System.IO;
using UnityEngine;
using Xunit;

// The engine stand-in is one static world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// A fresh scene built by the example, as the start builds it, stepped once so the stegosaurus has
/// started.
/// </summary>
public abstract class SceneTest
{
    protected readonly StringWriter Log = new();
    protected readonly Scene Scene;
    protected JPOGStegosaurusAI Stego => Scene.Stego;

    protected SceneTest()
    {
        Scene = new Scene(Log);
        Scene.Step();
    }

    /// <summary>
    /// Steps for the time, keeping the player at a point given in the stegosaurus's own frame.
    /// </summary>
    protected void Hold(PlayerControllerB player, Vector3 local, float seconds)
    {
        for (float time = 0f; time < seconds; time += Scene.FrameTime)
        {
            Vector3 point = Stego.transform.TransformPoint(local);
            Scene.Place(player.transform, point.x, point.z);
            Scene.Step();
        }
    }

    protected static Vector3 Ahead(float distance) => new(0f, 0f, distance);
}
