using Vintagestory.API.Common;

namespace Footprints.src.managers
{
    /// <summary>
    /// Counts the prints the renderer holds and how many are in sight, and logs the counts now and
    /// then.
    /// </summary>
    public class FootprintStatsLogger
    {
        public const long LogIntervalMs = 60_000;

        private readonly ILogger logger;
        private readonly IWorldAccessor world;
        private long lastLogMs = -LogIntervalMs;

        public int Total;
        public int Visible;

        public FootprintStatsLogger(ILogger logger, IWorldAccessor world)
        {
            this.logger = logger;
            this.world = world;
        }

        /// <summary>
        /// Logs the counts if a log interval has passed since the last time.
        /// </summary>
        public void TryLog()
        {
            if (logger == null || world.ElapsedMilliseconds - lastLogMs < LogIntervalMs) return;
            lastLogMs = world.ElapsedMilliseconds;
            logger.VerboseDebug($"[Footprints] {Total} footprints, {Visible} within render distance");
        }
    }

    /// <summary>
    /// Shows the prints within the render distance of the local player and hides the others, a few
    /// times a second.
    /// </summary>
    public class LODManager
    {
        public const int IntervalMs = 250;

        private EntityPlayer localPlayer;
        private FootprintRenderer renderer;
        private long listenerId = -1;

        public FootprintStatsLogger statsLogger { get; private set; } = new(null, null);

        public void StartFootprintProcessing(EntityPlayer localPlayer, FootprintRenderer renderer)
        {
            if (localPlayer == null || listenerId >= 0) return;
            this.localPlayer = localPlayer;
            this.renderer = renderer;
            statsLogger = new FootprintStatsLogger(localPlayer.Api.Logger, localPlayer.World);
            listenerId = localPlayer.Api.Event.RegisterGameTickListener(_ => Process(), IntervalMs);
        }

        private void Process()
        {
            float maxSq = Core.ConfigClient.RenderDistance * Core.ConfigClient.RenderDistance;
            var pos = localPlayer.Pos;
            int visible = 0;
            foreach (var footprint in renderer.footprints.Values)
            {
                footprint.Visible = pos.SquareDistanceTo(footprint.Position.X, footprint.Position.Y, footprint.Position.Z) <= maxSq;
                if (footprint.Visible) visible++;
            }
            statsLogger.Total = renderer.footprints.Count;
            statsLogger.Visible = visible;
        }

        public void StopFootprintProcessing()
        {
            if (listenerId >= 0) localPlayer.Api.Event.UnregisterGameTickListener(listenerId);
            listenerId = -1;
        }
    }
}
