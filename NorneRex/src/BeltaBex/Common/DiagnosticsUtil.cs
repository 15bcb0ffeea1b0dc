using System.Diagnostics;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace BeltaBex.Common;

/// <summary>
/// Helpers that log only operations slower than a threshold, as a warning on the caller's mod
/// logger.
/// </summary>
public static class DiagnosticsUtil {
    /// <summary>
    /// Stops Stopwatch and logs time to the instance's Mod logger if over threshold.
    /// </summary>
    /// <typeparam name="T">Class where profiling occured</typeparam>
    /// <param name="stopwatch">Stopwatch instance to stop and measure</param>
    /// <param name="instance">Instance to retrieve Mod from</param>
    /// <param name="totalSecondsThreshold">Time in seconds required to log</param>
    /// <param name="label">Optional line shown in parentheses after the method name if logged</param>
    /// <param name="sourceMethodName">Method name this util is called from</param>
    /// <returns>true - stopped time is above threshold,
    /// false - stopped time is below</returns>
    public static bool StopAndLogTime<T>(this Stopwatch stopwatch, T instance, double totalSecondsThreshold, string? label = null, [CallerMemberName] string? sourceMethodName = null)
        where T : IModEntity {

        stopwatch.Stop();

        // The comparison is inclusive, so a threshold of 0 logs every call.
        if (stopwatch.Elapsed.TotalSeconds >= totalSecondsThreshold) {
            // When the instance has no mod, nothing is logged, but the return value still reports
            // whether the threshold was crossed.
            var logger = instance.Mod?.Logger;
            // With no note given, the message still contains empty parentheses, e.g. "Foo.OnTick
            // () took 0.06s".
            logger?.Warning($"{typeof(T).Name}.{sourceMethodName} ({label}) took {stopwatch.Elapsed.TotalSeconds:F2}s");
            return true;
        }
        
        return false;
    }

    /// <summary>
    /// Logs time to the instance's Mod logger if over threshold (Stopwatch keeps running).
    /// </summary>
    /// <typeparam name="T">Class where profiling occured</typeparam>
    /// <param name="stopwatch">Stopwatch instance to measure</param>
    /// <param name="instance">Instance to retrieve Mod from</param>
    /// <param name="totalSecondsThreshold">Time in seconds required to log</param>
    /// <param name="note">Optional line shown in parentheses after the method name if logged</param>
    /// <param name="callerName">Method name this util is called from</param>
    public static void LogTime<T>(this Stopwatch stopwatch, T instance, double totalSecondsThreshold, string? note = null, [CallerMemberName] string? callerName = null)
        where T : IModEntity {

        // Only reads the elapsed time without stopping, so repeated calls report cumulative time
        // since the last restart.
        if (stopwatch.Elapsed.TotalSeconds >= totalSecondsThreshold) {
            var logger = instance.Mod?.Logger;
            logger?.Warning($"{typeof(T).Name}.{callerName} ({note}) took {stopwatch.Elapsed.TotalSeconds:F2}s");
        }
    }

}
