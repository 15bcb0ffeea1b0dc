using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace DecidousLeaves
{
    // Server-side snow handling for dormant deciduous canopies:
    //   * a Harmony prefix on Block.PerformSnowLevelUpdate that vetoes the
    //     update when the position sits on a dormant leaf, and
    //   * a background column sweep around online players while it is winter,
    //     so snow already resting on a dormant canopy gets cleared too.
    public static class SnowPatch
    {
        private static HarmonyLib.Harmony harmony;
        private static ICoreServerAPI sapi;

        // Column sweep state — shared by the two tick listeners.
        private static readonly Queue<long> queue = new Queue<long>();
        private static readonly HashSet<long> queued = new HashSet<long>();
        // Columns are swept 32x32 blocks at a time.
        private const int ChunkSize = 32;
        private static readonly Dictionary<long, int> sweptState = new Dictionary<long, int>();

        public static void Apply(ICoreServerAPI api)
        {
            sapi = api;
            // The patch is applied once, but each Apply call registers another pair of tick
            // listeners.
            if (harmony == null)
            {
                try
                {
                    harmony = new HarmonyLib.Harmony("deciduousleaves.snow");
                    var target = AccessTools.Method(typeof(Block), "PerformSnowLevelUpdate");
                    // Prefix is private static, hence NonPublic. Harmony binds its ba and pos
                    // parameters to the target's arguments of the same names.
                    var hook = typeof(SnowPatch).GetMethod("Prefix", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                    if (target != null && hook != null) harmony.Patch(target, prefix: new HarmonyMethod(hook));
                }
                catch (System.Exception e) { api.Logger.Warning("[DecidousLeaves] SnowPatch: " + e.Message); }
            }
            // Every 4 s: scan a ring around each online player and enqueue any
            // 32-block column that needs sweeping. ProcessQueue drains the queue
            // every 250 ms.
            api.Event.RegisterGameTickListener(EnqueueNearbyColumns, 4000);
            api.Event.RegisterGameTickListener(ProcessQueue, 250);
        }

        // Removes the Harmony patch.
        public static void Unapply()
        {
            // Removes only patches under this Harmony id.
            try { harmony?.UnpatchAll("deciduousleaves.snow"); } catch { }
            harmony = null;
        }

        // Vetoes the snow level update when a dormant deciduous leaf is found at
        // the position or up to two blocks below it, passing only through air and
        // snow layers on the way down. Any other block lets the update run.
        private static bool Prefix(IBlockAccessor ba, BlockPos pos)
        {
            try
            {
                // Returning true lets the original method run. Returning false vetoes it.
                if (ba == null || pos == null) return true;
                // Looks at the position and at most two blocks below it.
                for (int depth = 0; depth <= 2; depth++)
                {
                    BlockPos p = new BlockPos(pos.X, pos.Y - depth, pos.Z, 0);
                    Block block = ba.GetBlock(p);
                    if (block == null || block.Code?.Path == null) return true;
                    string path = block.Code.Path;
                    if (IsDormantLeaf(block, p, path)) return false;
                    // Anything but air or a snow layer is conclusive on its own.
                    if (block.BlockId != 0 && !path.Contains("snowlayer") && !path.Contains("air")) return true;
                }
            }
            catch { }
            // Any exception lets the snow update run.
            return true;
        }

        // Enqueue any 32-block column around an online player that needs sweeping
        // for the current season.
        private static void EnqueueNearbyColumns(float dt)
        {
            try
            {
                var ba = sapi.World.BlockAccessor;
                foreach (IPlayer player in sapi.World.AllOnlinePlayers)
                {
                    EntityPlayer ep = player.Entity;
                    if (ep == null) continue;
                    // Column at the player's chunk, plus a ring of columns around it.
                    int pcx = (int)ep.Pos.X / ChunkSize;
                    int pcz = (int)ep.Pos.Z / ChunkSize;
                    for (int dcx = -3; dcx <= 3; dcx++)
                    for (int dcz = -3; dcz <= 3; dcz++)
                    {
                        int cx = pcx + dcx, cz = pcz + dcz;
                        // The high 32 bits hold cx and the low 32 bits hold cz as unsigned.
                        // ProcessQueue splits them apart the same way.
                        long key = ((long)cx << 32) ^ (uint)cz;
                        // The queued set keeps a column from being queued twice while it waits.
                        if (queued.Contains(key)) continue;
                        int state = WinterState(ba, cx, cz);
                        // Outside winter the swept mark is dropped, so the column is swept again
                        // in the next winter.
                        if (state != 1 /* not winter */) { sweptState.Remove(key); continue; }
                        int swept;
                        // A column swept under winter rules is not queued again this winter.
                        if (sweptState.TryGetValue(key, out swept) && swept == state) continue;
                        queued.Add(key);
                        queue.Enqueue(key);
                    }
                }
            }
            catch (System.Exception e) { sapi.Logger.Warning("[DecidousLeaves] enqueue: " + e.Message); }
        }

        // Sweep queued columns and clear any snow sitting on a dormant canopy.
        private static void ProcessQueue(float dt)
        {
            try
            {
                var ba = sapi.World.BlockAccessor;
                // Two columns per 250 ms tick is at most 8 columns a second. Each column reads up
                // to 32x32x4 blocks.
                int budget = 2; // columns per tick, hard cap — server must not stall
                while (budget-- > 0 && queue.Count > 0)
                {
                    long key = queue.Dequeue();
                    queued.Remove(key);
                    int cx = (int)(key >> 32);
                    int cz = (int)(key & 0xFFFFFFFFL);
                    SweepColumn(ba, cx, cz);
                    // Marked swept even if nothing was cleared, so it is not swept again.
                    sweptState[key] = 1; // swept under winter rules
                }
            }
            catch (System.Exception e) { sapi.Logger.Warning("[DecidousLeaves] sweep: " + e.Message); }
        }

        // 1 = winter (snow should be gone), 0 otherwise.
        private static int WinterState(IBlockAccessor ba, int cx, int cz)
        {
            try
            {
                // Climate is sampled once per column, at its centre and at sea level.
                BlockPos p = new BlockPos(cx * ChunkSize + 16, sapi.World.SeaLevel, cz * ChunkSize + 16, 0);
                return ba.GetClimateAt(p, EnumGetClimateMode.NowValues, 0).Temperature
                     < WinterLeavesModSystem.EnterDormancyTemp ? 1 : 0;
            }
            catch { return 0; }
        }

        // Walks every column in the chunk and removes snow over dormant canopies.
        // Scans from rain-map height + 1 down to 2 below.
        private static void SweepColumn(IBlockAccessor ba, int cx, int cz)
        {
            int x0 = cx * ChunkSize;
            int z0 = cz * ChunkSize;
            for (int lx = 0; lx < ChunkSize; lx++)
            for (int lz = 0; lz < ChunkSize; lz++)
            {
                int x = x0 + lx, z = z0 + lz;
                int rainY;
                try { rainY = ba.GetRainMapHeightAt(x, z); }
                catch { continue; }
                // Columns with no rain-map height are skipped.
                if (rainY <= 0) continue;
                // Four layers are checked, from one above the rain-map height down to two below
                // it.
                for (int y = rainY + 1; y >= rainY - 2; y--)
                {
                    var p = new BlockPos(x, y, z, 0);
                    Block b = ba.GetBlock(p);
                    if (b == null) continue;
                    if (b.Code?.Path == null || !b.Code.Path.Contains("snowlayer")) continue;
                    // Only clear snow that's sitting on a dormant canopy.
                    if (!SnowOnDormantCanopy(ba, p)) continue;
                    // Block id 0 replaces the snow layer. The dirty mark sends the change to
                    // clients.
                    try { ba.SetBlock(0, p); ba.MarkBlockDirty(p, null); }
                    catch { }
                }
            }
        }

        // A snowlayer counts as resting on a dormant canopy iff walking down up to
        // three blocks finds a dormant deciduous leaf before anything that would stop
        // snow. Stops at any non-air, non-snowlayer, non-dormant-leaf block so a snow
        // patch on a rock or on the ground is left alone.
        private static bool SnowOnDormantCanopy(IBlockAccessor ba, BlockPos snowPos)
        {
            // Starts one block under the snow and goes at most three deep.
            for (int dy = 1; dy <= 3; dy++)
            {
                var p = new BlockPos(snowPos.X, snowPos.Y - dy, snowPos.Z, 0);
                Block b = ba.GetBlock(p);
                if (b == null || b.Code?.Path == null) return false;
                string path = b.Code.Path;
                if (IsDormantLeaf(b, p, path)) return true;
                if (b.BlockId != 0 && !path.Contains("snowlayer") && !path.Contains("air")) return false;
            }
            return false;
        }

        // A dormant leaf is a leaf block whose code is one of our decidous trees and
        // whose dormancy decision (LeafDormancy.IsDormantServer) says "winter".
        private static bool IsDormantLeaf(Block b, BlockPos p, string path)
        {
            // A substring check, so any code with "leaf" in it passes on to the evergreen and
            // climate checks.
            if (!path.Contains("leaves") && !path.Contains("leaf")) return false;
            if (!LeafDormancy.IsDecidous(b.Code)) return false;
            return LeafDormancy.IsDormantServer(p);
        }
    }
}
