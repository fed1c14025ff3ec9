/*
 * Keeps an irritation level inside 0..Max that moves in configured steps, each direction limited
 * to one step per its interval as measured by Time.time. Increases are refused in the Chase state
 * while decreases apply in any state. SetPercent, SetMax and StopChaseThreshold express levels
 * relative to Max.
 */
using System.Diagnostics;
using UnityEngine;

namespace JPOGStegosaurus;

internal class StegoIrritationHelper(JPOGStegosaurusAI stegoAI)
{
    private const float StopChasePercent = 20f;

    private readonly JPOGStegosaurusAI stegoAI = stegoAI;
    public float Level { get; private set; }
    public float Max { get; private set; }
    public bool IsMax => Level >= Max;
    /// <summary>
    /// Twenty percent of Max, e.g. Max 50 gives 10.
    /// </summary>
    public float StopChaseThreshold => Max / 100f * StopChasePercent;
    private float incrementAmount;
    private float decrementAmount;
    private float incrementInterval;
    private float decrementInterval;
    private float lastIncrementTime;
    private float lastDecrementTime;

    [Conditional("DEBUG")]
    private void LogIfDebugBuild(string text)
    {
        Plugin.Logger.LogInfo(text);
    }

    public void Configure(float max, float incrementAmount, float incrementInterval, float decrementAmount, float decrementInterval) {
        Max = max;
        this.incrementAmount = incrementAmount;
        this.incrementInterval = incrementInterval;
        this.decrementAmount = decrementAmount;
        this.decrementInterval = decrementInterval;
    }

    public void SetPercent(float percent) {
        // Not clamped; with Max 80, percent 50 gives 40.
        Level = Max / 100f * percent;
    }

    public void SetMax() {
        Level = Max;
    }

    /// <summary>
    /// Rate limited, and never rises while chasing. The level stays clamped to 0..Max. Returns
    /// whether a step was applied.
    /// </summary>
    public bool TryIncrease()
    {
        if (stegoAI.currentBehaviourStateIndex == (int)StegoState.Chase || Time.time - lastIncrementTime < incrementInterval)
        {
            return false;
        }
        Level = Mathf.Clamp(Level + incrementAmount, 0f, Max);
        // The timer moves only when a step is applied, so refused calls do not delay the next one.
        lastIncrementTime = Time.time;
        return true;
    }

    public void TryDecrease()
    {
        if (Time.time - lastDecrementTime < decrementInterval)
        {
            return;
        }
        // Decreasing from a level already at 0 still consumes the interval.
        Level = Mathf.Clamp(Level - decrementAmount, 0f, Max);
        lastDecrementTime = Time.time;
    }
}
