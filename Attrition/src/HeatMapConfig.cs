namespace Attrition;

/// <summary>
/// Being a record with init-only properties, a changed copy is made with a with-expression, and two
/// configs compare equal when every value matches.
/// </summary>
public record HeatMapConfig
{
    // ── Accumulation ──────────────────────────────────────────────────
    /// <summary>Confirmed kills in a neighbourhood (weighted 80/20) where the failure attractor
    /// <c>(2 · (1 − pOpp) · (1 − pTool))</c> reaches saturation. Lower values make the landscape
    /// flag a tool as high-leverage sooner.</summary>
    public float KillsToSuppress { get; init; } = 30f;
    public float BuildExponent { get; init; } = 3f;   // exponent on the slice-local score in the build model
    public float KernelInnerWeight { get; init; } = 0.8f;
    public float KernelOuterWeight { get; init; } = 0.6f;

    // ── Decay (Temperature-half) ──────────────────────────────────────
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
