/*
 * Keeps a per-chunk heat value that kills raise toward 1 and quiet time lowers, and lets callers
 * read it back by chunk position. Game code calls EnqueueKill, which only adds to a concurrent
 * queue. A background thread started by Start runs Tick about once per configured interval, and
 * each tick first decays every stored region and then drains the queue through ApplyKill. GetHeat
 * and GetStatistics take the same lock as Tick, so readers see the region map between ticks, never
 * in the middle of one. Regions are dropped once decay takes their heat to zero or below, and Stop
 * cancels the thread and joins it.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Numerics;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

#nullable enable
namespace Attrition
{
    // ----- Public read surface -------------------------------------------

    public readonly struct RegionHeatState
    {
        public readonly float Heat;
        /// <summary>
        /// Ticks since the last kill touched this chunk or its 5×5×5 neighbourhood; decay begins
        /// once this passes DecayDelayTicks.
        /// </summary>
        public readonly int QuietTicks;

        /// <summary>
        /// GetHeat returns this for chunks with no stored region. Tick removes regions whose heat
        /// reaches zero, so a fully decayed region reads the same as one that never existed.
        /// </summary>
        public static readonly RegionHeatState Empty = new(0f, 0);

        internal RegionHeatState(float heat, int quietTicks)
        {
            Heat = heat;
            QuietTicks = quietTicks;
        }
    }

    /// <summary>
    /// GetStatistics builds this snapshot under the service lock, so its fields agree with each
    /// other.
    /// </summary>
    public readonly struct HeatMapStatistics
    {
        public readonly int RegionCount;
        /// <summary>
        /// Counts regions with heat of at least 0.999, not only those at exactly 1.
        /// </summary>
        public readonly int SaturatedCount;
        public readonly float MaxHeat;
        public readonly float MeanHeat;
        public readonly long TotalKillsProcessed;
        public readonly int PendingKillQueueDepth;
        public readonly double AvgTickMs1Min;
        public readonly double AvgTickMs5Min;
        public readonly double AvgTickMs15Min;
        public readonly double MaxTickMs15Min;
        /// <summary>
        /// Rough size figure: 64 bytes per region plus 24 per queued kill.
        /// </summary>
        public readonly long EstimatedBytes;

        internal HeatMapStatistics(
            int regionCount,
            int saturatedCount,
            float maxHeat,
            float meanHeat,
            long totalKillsProcessed,
            int pendingKillQueueDepth,
            double avg1,
            double avg5,
            double avg15,
            double max15,
            long estimatedBytes)
        {
            RegionCount = regionCount;
            SaturatedCount = saturatedCount;
            MaxHeat = maxHeat;
            MeanHeat = meanHeat;
            TotalKillsProcessed = totalKillsProcessed;
            PendingKillQueueDepth = pendingKillQueueDepth;
            AvgTickMs1Min = avg1;
            AvgTickMs5Min = avg5;
            AvgTickMs15Min = avg15;
            MaxTickMs15Min = max15;
            EstimatedBytes = estimatedBytes;
        }
    }

    // ----- The service ---------------------------------------------------

    /// <summary>
    /// Heat per chunk from the kills of tracked creatures, ticking on its own thread every
    /// TickIntervalMs. Kills are queued from the game thread and applied on the next tick; decay
    /// follows the formula ModConfig.SimulateDecayTicks replays.
    /// </summary>
    public sealed class HeatMapService
    {
        /// <summary>
        /// Any thread fills this through EnqueueKill without taking _lock; only Tick drains it.
        /// </summary>
        private readonly ConcurrentQueue<Vec3i> _killQueue = new();
        /// <summary>
        /// Keyed by Key's packed chunk coordinates; read and written only under _lock.
        /// </summary>
        private readonly Dictionary<long, RegionData> _regions = new();
        private readonly object _lock = new();
        /// <summary>
        /// End time and duration of each tick, oldest first, pruned to 15 minutes at the end of
        /// every tick, for the averages in GetStatistics.
        /// </summary>
        private readonly Queue<(long AtMs, double Ms)> _tickTimes = new();
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        private readonly CancellationTokenSource _stop = new();
        private Thread? _thread;
        private long _totalKills;
        /// <summary>
        /// Volatile, so a config set from another thread is seen by the ticking thread; Tick copies
        /// it once so a whole tick uses one config.
        /// </summary>
        private volatile HeatMapConfig _config;

        public HeatMapService(HeatMapConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Replacing the config takes effect from the next tick.
        /// </summary>
        public HeatMapConfig Config
        {
            get => _config;
            set => _config = value;
        }

        public void Start()
        {
            // A background thread does not keep the process alive if Stop is never called.
            _thread = new Thread(Run) { IsBackground = true, Name = "Attrition heat map" };
            _thread.Start();
        }

        public void Stop()
        {
            // Cancelling also signals the wait handle Run sleeps on, so Join returns once any tick
            // in progress finishes.
            _stop.Cancel();
            _thread?.Join();
        }

        private void Run()
        {
            // -1 makes the first pass tick at once instead of waiting a full interval.
            long lastTick = -1;
            while (!_stop.IsCancellationRequested)
            {
                // The interval is read afresh each pass, so a changed TickIntervalMs applies at once.
                if (lastTick < 0 || _clock.ElapsedMilliseconds - lastTick >= _config.TickIntervalMs)
                {
                    lastTick = _clock.ElapsedMilliseconds;
                    Tick();
                }
                // Waits at most 100 ms before rechecking the interval, so a tick can start up to
                // about 100 ms late; cancellation ends the wait early.
                _stop.Token.WaitHandle.WaitOne(100);
            }
        }

        public void EnqueueKill(Vec3i chunk) => _killQueue.Enqueue(chunk);

        /// <summary>
        /// Packs the low 21 bits of each coordinate, so negatives wrap (-1 becomes 0x1FFFFF) and
        /// coordinates that differ by a multiple of 2^21 share a key. Example: (1, 2, 3) gives (1
        /// &lt;&lt; 42) | (2 &lt;&lt; 21) | 3.
        /// </summary>
        private static long Key(int cx, int cy, int cz) =>
            ((long)(cx & 0x1FFFFF) << 42) | ((long)(cy & 0x1FFFFF) << 21) | (long)(cz & 0x1FFFFF);

        /// <summary>
        /// One tick: quiet regions count up and decay past DecayDelayTicks, then the queued kills
        /// are applied.
        /// </summary>
        public void Tick()
        {
            long start = _clock.ElapsedTicks;
            HeatMapConfig cfg = _config;
            lock (_lock)
            {
                // ToArray copies the entries so regions can be removed inside the loop; RegionData
                // is a class, so changes to region still reach the stored objects.
                foreach (var (key, region) in _regions.ToArray())
                {
                    region.QuietTicks++;
                    // With DecayDelayTicks at 120, a region first decays on the 121st tick without
                    // a kill.
                    if (region.QuietTicks <= cfg.DecayDelayTicks) continue;
                    float lost = Math.Max(0f, 1f - region.Heat);
                    // The step is DecayBaseRatePerTick scaled from DecayFloorFraction at full
                    // heat, where lost is 0, up to 1 near zero heat. With a floor of 0.025 and
                    // exponent 3, heat 1 loses 0.025 × rate and heat 0.5 loses (0.025 + 0.975 ×
                    // 0.125) ≈ 0.147 × rate.
                    region.Heat -= cfg.DecayBaseRatePerTick * (cfg.DecayFloorFraction + (1f - cfg.DecayFloorFraction) * MathF.Pow(lost, cfg.DecayExponent));
                    // The last step can overshoot below zero; such regions are removed, not
                    // clamped.
                    if (region.Heat <= 0f) _regions.Remove(key);
                }

                // Kills are applied after decay, so a kill resets QuietTicks only after this
                // tick's decay step has already run.
                while (_killQueue.TryDequeue(out Vec3i chunk))
                {
                    ApplyKill(chunk, cfg);
                    _totalKills++;
                }

                // Converts Stopwatch ticks to milliseconds; start was taken before the lock, so
                // the figure includes any wait for it.
                double ms = (_clock.ElapsedTicks - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                _tickTimes.Enqueue((_clock.ElapsedMilliseconds, ms));
                while (_tickTimes.Count > 0 && _clock.ElapsedMilliseconds - _tickTimes.Peek().AtMs > 15 * 60_000) _tickTimes.Dequeue();
            }
        }

        /// <summary>
        /// A kill weighs 1 in its chunk, KernelInnerWeight in the 3×3×3 ring around it and
        /// KernelOuterWeight in the 5×5×5 ring. Heat is (kills/KillsToSuppress)^BuildExponent,
        /// saturating at 1 once KillsToSuppress weighted kills have added up.
        /// </summary>
        private void ApplyKill(Vec3i chunk, HeatMapConfig cfg)
        {
            // Clamped away from zero because 1 / exponent is used below.
            float exponent = Math.Max(0.01f, cfg.BuildExponent);
            for (int dx = -2; dx <= 2; dx++)
                for (int dy = -2; dy <= 2; dy++)
                    for (int dz = -2; dz <= 2; dz++)
                    {
                        // Chebyshev distance: ring 0 is the chunk itself, ring 1 its 26
                        // neighbours, ring 2 the other 98 of the 125.
                        int ring = Math.Max(Math.Abs(dx), Math.Max(Math.Abs(dy), Math.Abs(dz)));
                        float weight = ring == 0 ? 1f : ring == 1 ? cfg.KernelInnerWeight : cfg.KernelOuterWeight;
                        long key = Key(chunk.X + dx, chunk.Y + dy, chunk.Z + dz);
                        // Missing regions are created at heat 0, so one kill can add up to 125
                        // entries.
                        if (!_regions.TryGetValue(key, out RegionData? region)) _regions[key] = region = new RegionData();

                        // Heat is turned back into a weighted kill count, the weight is added, and
                        // the count becomes heat again. With KillsToSuppress 20 and exponent 3, a
                        // fresh centre gets (1/20)^3 = 0.000125. A second kill there reads back 20
                        // × 0.05 = 1 kill and gives (2/20)^3 = 0.001, and reaching 20 caps heat at
                        // 1.
                        float kills = cfg.KillsToSuppress * MathF.Pow(region.Heat, 1f / exponent) + weight;
                        region.Heat = MathF.Pow(Math.Min(1f, kills / cfg.KillsToSuppress), exponent);
                        // Every touched chunk, including the outer ring, restarts its decay delay.
                        region.QuietTicks = 0;
                    }
        }

        public RegionHeatState GetHeat(Vec3i chunk)
        {
            lock (_lock)
            {
                // Returns a copy, so callers cannot change stored regions.
                return _regions.TryGetValue(Key(chunk.X, chunk.Y, chunk.Z), out RegionData? region)
                    ? new RegionHeatState(region.Heat, region.QuietTicks)
                    : RegionHeatState.Empty;
            }
        }

        public HeatMapStatistics GetStatistics()
        {
            lock (_lock)
            {
                long now = _clock.ElapsedMilliseconds;
                double Average(long windowMs)
                {
                    // Enumerable.Average throws on an empty sequence, hence the 0 fallback;
                    // _tickTimes holds only 15 minutes, so the widest window covers every retained
                    // tick.
                    var inWindow = _tickTimes.Where(t => now - t.AtMs <= windowMs).Select(t => t.Ms).ToArray();
                    return inWindow.Length == 0 ? 0 : inWindow.Average();
                }
                int count = _regions.Count;
                // Max and Average would throw on an empty map, so a count of zero gives 0 for
                // both.
                return new HeatMapStatistics(
                    count,
                    _regions.Values.Count(r => r.Heat >= 0.999f),
                    count == 0 ? 0f : _regions.Values.Max(r => r.Heat),
                    count == 0 ? 0f : _regions.Values.Average(r => r.Heat),
                    _totalKills,
                    _killQueue.Count,
                    Average(60_000),
                    Average(5 * 60_000),
                    Average(15 * 60_000),
                    _tickTimes.Count == 0 ? 0 : _tickTimes.Max(t => t.Ms),
                    count * 64L + _killQueue.Count * 24L);
            }
        }
    }

    // Private state ---------------------------------------------
    internal sealed class RegionData
    {
        /// <summary>
        /// Changed in place by Tick and ApplyKill, always under the service lock.
        /// </summary>
        public float Heat;          
        public int QuietTicks; 
    }
}
