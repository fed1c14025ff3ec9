/*
 * Plays one of three idle animations chosen with the AI's random source, through a coroutine run
 * on the AI component. The coroutine sends the animation to clients, waits a fixed time, then
 * clears IsPlaying and sets IsDone. Reset stops a running coroutine and clears both flags.
 */
using System.Collections;
using System.Diagnostics;
using UnityEngine;

namespace JPOGStegosaurus;

internal class StegoIdleHelper(JPOGStegosaurusAI stegoAI)
{
    private readonly JPOGStegosaurusAI stegoAI = stegoAI;
    public bool IsPlaying { get; private set; }
    public bool IsDone { get; private set; }
    private Coroutine? idleCoroutine;

    [Conditional("DEBUG")]
    private void LogIfDebugBuild(string text)
    {
        Plugin.Logger.LogInfo(text);
    }

    public void PlayRandom() {
        string animation;
        float duration;
        // Next(0, 3) yields 0, 1 or 2, so each idle has its own case; durations are seconds.
        switch (stegoAI.enemyRandom.Next(0, 3)) {
            case 0:
                (animation, duration) = ("scratch", 4.5f);
                break;
            case 1:
                (animation, duration) = ("stretch", 4.1f);
                break;
            default:
                (animation, duration) = ("tailShow", 3.8f);
                break;
        }
        IsPlaying = true;
        IsDone = false;
        idleCoroutine = stegoAI.StartCoroutine(IdleRoutine(animation, duration));
    }

    private IEnumerator IdleRoutine(string animation, float duration) {
        stegoAI.DoAnimationClientRpc(animation);
        yield return new WaitForSeconds(duration);
        IsPlaying = false;
        IsDone = true;
        idleCoroutine = null;
    }

    /// <summary>
    /// Unlike natural completion, Reset leaves IsDone false.
    /// </summary>
    public void Reset() {
        if (idleCoroutine != null) {
            stegoAI.StopCoroutine(idleCoroutine);
            idleCoroutine = null;
        }
        IsPlaying = false;
        IsDone = false;
    }
}
