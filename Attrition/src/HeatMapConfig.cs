namespace Attrition;

/// <summary>
/// Being a record with init-only properties, a changed copy is made with a with-expression, and two
/// configs compare equal when every value matches.
/// </summary>
public record HeatMapConfig
{
    // ── Accumulation ──────────────────────────────────────────────────
    /// <summary>Weighted kills in a neighbourhood (the chunk itself, then its inner and outer
    /// rings) at which the chunk's heat reaches 1. Lower values make heat build sooner.</summary>
    public float KillsToSuppress { get; init; } = 30f;
    public float BuildExponent { get; init; } = 3f;   // heat = (kills / KillsToSuppress)^BuildExponent
    public float KernelInnerWeight { get; init; } = 0.8f;
    public float KernelOuterWeight { get; init; } = 0.6f;

    // ── Decay ───────────────────────────────────────────────────────
    public int DecayDelayTicks { get; init; } = 120;
    /// <summary>
    /// Decay starts only after DecayDelayTicks have elapsed.
    /// </summary>
    public float DecayBaseRatePerTick { get; init; } = 0.01f;
    public float DecayExponent { get; init; } = 2f;
    public float DecayFloorFraction { get; init; } = 0.05f; // 5%

    // ── Dissipation safety net ────────────────────────────────────────
    public float DissipationMinOverflow { get; init; } = 0.01f;

    // ── Tick cadence ──────────────────────────────────────────────────
    public int TickIntervalMs { get; init; } = 5000; // 5s batch
}
