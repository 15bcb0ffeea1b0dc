using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace DecidousLeaves
{
    // Shared state + the bridge to Eco's foliage hide mask.
    //
    // The dormant leaf positions are fed to
    //
    //   vsecomachina.Integration.Rendering.DevFoliageHideMask.SetPositions(List<BlockPos>)
    //
    // via reflection, and a retessellation is nudged afterwards.
    //
    // SetPositions is a whole-snapshot API (not add/remove), so the tick tracks
    // the complete dormant set and pushes it whenever it changes.
    public static class LeafDormancy
    {
        /// <summary>
        /// capi is set only by Init on the client. Mesh pushes, chunk marking and the season
        /// refresh all need it.
        /// </summary>
        private static ICoreClientAPI capi;
        /// <summary>
        /// anyapi is the climate source for EvaluateDormant. On the client Init sets it; on the
        /// server InitServer fills it only if it is still unset.
        /// </summary>
        private static ICoreAPI anyapi;

        // ---- Eco reflection targets ----------------------------------------
        private static MethodInfo setPositionsMethod;   // static void SetPositions(IEnumerable<BlockPos>)
        /// <summary>
        /// Set under setLock by every change to the dormant set. OnTick clears it when it takes a
        /// snapshot.
        /// </summary>
        private static bool maskDirty = false;           // true -> re-push the snapshot
        private static MethodInfo ecoRetessMethod;
        private static object ecoRenderSys;
        /// <summary>
        /// Makes the retessellation targets resolve only once, even if the lookup fails.
        /// </summary>
        private static bool ecoRetessDone = false;

        // ---- shared state ---------------------------------------------------
        // ForceHide/ForceClear bypass the temperature check.
        public static volatile bool ForceHide = false;
        /// <summary>
        /// ForceHide is checked before ForceClear, so if both are set, hiding wins.
        /// </summary>
        public static volatile bool ForceClear = false;

        // The dormant SET fed to Eco, keyed by a packed position long so we can
        // diff/dedupe. Guarded by setLock.
        private static readonly HashSet<long> dormantPacked = new HashSet<long>();
        /// <summary>
        /// Holds the same keys as dormantPacked. The stored BlockPos values are what get pushed in
        /// the snapshot.
        /// </summary>
        private static readonly Dictionary<long, BlockPos> packedToPos = new Dictionary<long, BlockPos>();
        private static readonly object setLock = new object();

        // Chunks whose render must be refreshed after the set changes. Marked
        // dirty via IBlockAccessor.MarkBlockDirty on the tick.
        private static readonly HashSet<long> dirtyChunks = new HashSet<long>();

        // Climate decision cache per column; vine decision cache per position.
        private static readonly Dictionary<long, bool> climateCache = new Dictionary<long, bool>();
        /// <summary>
        /// Keyed by PackPos. It is capped at 20000 entries in VineShouldHide.
        /// </summary>
        private static readonly Dictionary<long, bool> vineCache = new Dictionary<long, bool>();
        /// <summary>
        /// -1 means no season decided yet. TryLiveSeasonRefresh never switches back to -1.
        /// </summary>
        private static int lastSeasonState = -1;
        /// <summary>
        /// The element count of the last snapshot that was pushed. OnTick skips a push whose count
        /// equals this.
        /// </summary>
        private static int lastPushCount = -1;

        // ---- leaf filtering --------------------------------------------------
        // Evergreen wood codes — never hidden (overridable via config).
        private static HashSet<string> EvergreenWoods = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {"acacia","baldcypress","bamboo","ebony","cypress",
         "mediterraneancypress","kapok","pine","purpleheart","redwood"};

        /// <summary>
        /// Matched as substrings, so "leaves" also covers "leavesbranchy" and similar codes.
        /// </summary>
        private static readonly string[] TreeBlockHints = new string[]
        { "leaves", "leaf", "leavesbranchy", "leavesnarrow", "log", "branch" };

        // Replaces the evergreen keep list.
        public static void SetKeepList(string[] woods)
        {
            // A null list keeps the current keep list. Empty or blank entries are dropped and the
            // rest are trimmed.
            if (woods == null) return;
            var built = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var w in woods)
            {
                if (string.IsNullOrWhiteSpace(w)) continue;
                built.Add(w.Trim());
            }
            // The whole set is swapped at once, so readers see either the old list or the new one,
            // never one half-built.
            EvergreenWoods = built;
        }

        public static void Init(ICoreClientAPI api)
        {
            capi = api;
            anyapi = api;

            ResolveEcoRefs(api);
            // Ticks every 3000 ms and drives the season refresh, snapshot pushes and chunk
            // marking.
            api.Event.RegisterGameTickListener(OnTick, 3000);
        }

        // Server-side: just provide a climate source for IsDormantAt (render is client-only).
        public static void InitServer(ICoreAPI api)
        {
            // On a shared client and server process the client API set by Init is kept.
            if (anyapi == null) anyapi = api;
        }

        // Live temperature only, for deciduous leaf codes.
        public static bool IsDormantAt(AssetLocation code, BlockPos pos)
        {
            if (!IsDecidous(code)) return false;
            return EvaluateDormant(pos);
        }

        // Returns true when this position should be treated as "dormant".
        private static bool EvaluateDormant(BlockPos pos)
        {
            // Both force flags come before the cache, so toggling them takes effect without
            // clearing it.
            if (ForceHide) return true;
            if (ForceClear) return false;
            var api = anyapi;
            if (api == null) return false;

            // Height is ignored, so every Y in an 8x8 column shares one answer. For example X
            // 17..23 and Z 0..7 give column (2, 0).
            long ck = ColumnKey(pos);
            lock (climateCache)
            {
                bool cached;
                // A cached decision stays until TryLiveSeasonRefresh or ForceAll clears the cache.
                if (climateCache.TryGetValue(ck, out cached)) return cached;
            }
            try
            {
                var climate = api.World.BlockAccessor.GetClimateAt(pos, EnumGetClimateMode.NowValues, 0);
                // Only the enter threshold is used here. The leave threshold matters only in
                // TryLiveSeasonRefresh.
                bool dorm = climate.Temperature < WinterLeavesModSystem.EnterDormancyTemp;
                lock (climateCache) { climateCache[ck] = dorm; }
                return dorm;
            }
            catch { return false; }
        }

        // ---- DevFoliageHideMask reflection + set accounting -----------------

        private static void ResolveEcoRefs(ICoreClientAPI api)
        {
            try
            {
                // Looked up by assembly-qualified name. Without that mod loaded this warns and
                // leaves setPositionsMethod null, which turns OnTick off.
                var mask = Type.GetType("vsecomachina.Integration.Rendering.DevFoliageHideMask, vsecomachina");
                if (mask == null) { Warn("DevFoliageHideMask not found"); return; }
                setPositionsMethod = mask.GetMethod("SetPositions", BindingFlags.Public | BindingFlags.Static);
                if (setPositionsMethod == null) Warn("SetPositions method not found");
            }
            catch (Exception e) { Warn("ResolveEcoRefs: " + e.Message); }
        }

        // Nudge retessellation after the mask changes. Lazy.
        private static void TriggerEcoRetess()
        {
            // The Instance lookup happens on the first call only. If it returned null then, later
            // calls keep invoking on null.
            if (!ecoRetessDone)
            {
                ecoRetessDone = true;
                try
                {
                    var sys = Type.GetType("vsecomachina.Systems.TaperedWoodRenderOnlyClientSystem, vsecomachina");
                    // Instance is read once. A render system created after this call is not seen.
                    ecoRenderSys = sys?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                    ecoRetessMethod = sys?.GetMethod("RequestRetessellateAllTrackedChunks",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
                catch { /* non-fatal */ }
            }
            try { ecoRetessMethod?.Invoke(ecoRenderSys, null); } catch { }
        }

        // ---- block hooks ------------------------------------------------------

        public static bool RecordAndCheck(AssetLocation code, BlockPos pos)
        {
            // Evergreen codes return false here and never enter the dormant set.
            if (!IsDecidous(code)) return false;
            bool dormant = EvaluateDormant(pos);
            long p = PackPos(pos);
            lock (setLock)
            {
                bool was = dormantPacked.Contains(p);
                if (dormant && !was)
                {
                    dormantPacked.Add(p);
                    // A copy is stored so that later changes to the caller's BlockPos instance
                    // can't change the stored entry.
                    packedToPos[p] = pos.Copy();
                    maskDirty = true;
                    // Chunks are marked only on a real transition. Repeated tessellation in the
                    // same state adds no work.
                    MarkChunk(pos);
                }
                else if (!dormant && was)
                {
                    dormantPacked.Remove(p);
                    packedToPos.Remove(p);
                    maskDirty = true;
                    MarkChunk(pos);
                }
            }
            return dormant;
        }

        /// <summary>
        /// Each field keeps 21 bits. The uint cast makes negative coordinates wrap instead of
        /// spilling into the other fields.
        /// </summary>
        private static long ColumnKey(BlockPos pos) {
            // Pack x, z (in 8-block columns) and dimension into a 64-bit key.
            return ((long)((uint)(pos.X >> 3) & 0x1FFFFF) << 42) |
                   ((long)((uint)(pos.Z >> 3) & 0x1FFFFF) << 21) |
                   ((uint)(pos.dimension & 0x1FFFFF));
        }

        // A vine hides when a dormant deciduous tree block touches its column
        // (directly above or beside any vine block of it). Cached by position;
        // cleared on season change / force toggle.
        public static bool VineShouldHide(BlockPos pos)
        {
            // ForceHide is still honoured further down in IsDormantTreeBlock.
            if (ForceClear && !ForceHide) return false;
            var api = anyapi;
            if (api == null) return false;

            long key = PackPos(pos);
            lock (vineCache)
            {
                bool cached;
                if (vineCache.TryGetValue(key, out cached)) return cached;
            }

            bool hide = ResolveVineHidden(api.World.BlockAccessor, pos);
            lock (vineCache)
            {
                // When the cache passes 20000 entries it is dropped whole rather than evicted
                // piece by piece.
                if (vineCache.Count > 20000) vineCache.Clear();
                vineCache[key] = hide;
            }
            return hide;
        }

        private static bool ResolveVineHidden(IBlockAccessor ba, BlockPos start)
        {
            // Walk upward through the vine column, checking each vine block's
            // neighbours for a dormant deciduous tree.
            int x = start.X, y = start.Y, z = start.Z;
            // Climbs at most 32 vine blocks, so a very tall vine past that reads as visible.
            for (int i = 0; i < 32; i++)
            {
                if (TouchesDormantDeciduousTree(ba, x, y, z))
                    return true;

                // Keeps the start's dimension, while neighbour checks in IsDormantTreeBlock use
                // dimension 0.
                var up = new BlockPos(x, y + 1, z, start.dimension);
                Block above = ba.GetBlock(up);
                if (above == null || above.Code == null) return false;
                string ap = above.Code.Path;
                // Any block code containing "vine" continues the climb. Anything else ends it with
                // false.
                if (ap != null && ap.Contains("vine")) { y++; continue; }
                return false;
            }
            return false;
        }

        private static bool TouchesDormantDeciduousTree(IBlockAccessor ba, int x, int y, int z)
        {
            // Leaves/logs above or beside the vine.
            if (IsDormantTreeBlock(ba, x, y + 1, z)) return true;
            if (IsDormantTreeBlock(ba, x + 1, y, z)) return true;
            if (IsDormantTreeBlock(ba, x - 1, y, z)) return true;
            if (IsDormantTreeBlock(ba, x, y, z + 1)) return true;
            if (IsDormantTreeBlock(ba, x, y, z - 1)) return true;
            return false;
        }

        private static bool IsDormantTreeBlock(IBlockAccessor ba, int x, int y, int z)
        {
            // Dimension 0 is used whatever the vine's dimension.
            var pos = new BlockPos(x, y, z, 0);
            Block b = ba.GetBlock(pos);
            if (b == null || b.Code == null) return false;
            // Only deciduous tree blocks count as the "tree".
            if (!IsDeciduousTree(b.Code)) return false;
            // ForceHide skips the climate lookup. ForceClear is handled by the early return in
            // VineShouldHide.
            if (ForceHide) return true;
            return EvaluateDormant(pos);
        }

        // True for any deciduous wood's foliage/log/branch (not air, dirt, etc).
        private static bool IsDeciduousTree(AssetLocation code)
        {
            if (code == null) return false;
            string p = code.Path;
            bool looks = false;
            for (int i = 0; i < TreeBlockHints.Length; i++)
                if (p.Contains(TreeBlockHints[i])) { looks = true; break; }
            if (!looks) return false;
            // The evergreen check is token-wise, so "log-pine-ud" is excluded but "pinelog" would
            // not be.
            return !IsBlacklisted(p); // reuse the evergreen deny list
        }

        // Shared vine-cache invalidation.
        public static void ClearVineCache() { lock (vineCache) { vineCache.Clear(); } }

        // Adds/removes a hidden vine position in the dormant set.
        public static void RecordVineHidden(BlockPos pos) {
            long p = PackPos(pos);
            lock (setLock) {
                // Vine positions share the dormant set with leaves, so one snapshot covers both.
                if (!dormantPacked.Contains(p)) { dormantPacked.Add(p); packedToPos[p] = pos.Copy(); maskDirty = true; MarkChunk(pos); }
            }
        }
        public static void RecordVineVisible(BlockPos pos) {
            long p = PackPos(pos);
            lock (setLock) {
                if (dormantPacked.Contains(p)) { dormantPacked.Remove(p); packedToPos.Remove(p); maskDirty = true; MarkChunk(pos); }
            }
        }

        // ---- public classifier -------------------------------------------------
        public static bool IsDeciduousTreePublic(AssetLocation code) { return IsDeciduousTree(code); }
        public static bool IsDormantServer(BlockPos p) { return EvaluateDormant(p); }

        // ---- live season-flip safety net -------------------------------------
        // Runs each tick. Re-evaluates the climate at the player's position; on a
        // threshold crossing drops the caches, empties the dormant set when
        // leafing, and marks the surroundings for re-render.
        private static void TryLiveSeasonRefresh()
        {
            try
            {
                var player = capi?.World?.Player?.Entity;
                if (player == null) return;
                var pos = player.Pos.AsBlockPos;
                float temperature = capi.World.BlockAccessor
                    .GetClimateAt(pos, EnumGetClimateMode.NowValues, 0).Temperature;
                // Hysteresis. Between the two thresholds the last state is kept. Before any state
                // exists this gives -1, so nothing happens until the temperature leaves the band.
                int season = temperature < WinterLeavesModSystem.EnterDormancyTemp ? 1
                      : temperature > WinterLeavesModSystem.LeaveDormancyTemp ? 0
                      : lastSeasonState;
                // Only a real flip goes further, so a steady season costs one climate lookup per
                // tick.
                if (season == lastSeasonState || season == -1) return;
                lastSeasonState = season;
                // Drop the caches so stale decisions can't mask the change.
                lock (climateCache) climateCache.Clear();
                ClearVineCache();

                if (season == 0 /* leafing — bare -> dense */)
                {
                    // Going bare does not fill the set. The set fills again as retessellation runs
                    // RecordAndCheck on each leaf.
                    lock (setLock) { dormantPacked.Clear(); packedToPos.Clear(); maskDirty = true; }
                    // Push an EMPTY snapshot to Eco right away.
                    if (setPositionsMethod != null)
                    {
                        // Pushed at once so the mask empties this tick. Setting lastPushCount to 0
                        // stops OnTick from pushing the same empty list again.
                        try { setPositionsMethod.Invoke(null, new object[] { new List<BlockPos>() }); }
                        catch { }
                        lastPushCount = 0;
                    }
                }

                // The re-render of surrounding chunks is what makes leaves call RecordAndCheck
                // under the new season.
                MarkWideAreaDirty();
                TriggerEcoRetess();
            }
            catch { }
        }

        // Marks a 17x7x17 grid of chunks around the player (8 out each side
        // horizontally, 2 down and 4 up) for re-render.
        private static void MarkWideAreaDirty()
        {
            var player = capi?.World?.Player?.Entity;
            if (player == null) return;
            try
            {
                var ba = capi.World.BlockAccessor;
                var p = capi.World.Player.Entity.Pos.AsBlockPos;
                // Steps are whole chunks, so each offset lands in a neighbouring chunk.
                int cs = ba.ChunkSize;
                lock (setLock)
                {
                    for (int dx = -8; dx <= 8; dx++)
                        for (int dy = -2; dy <= 4; dy++)
                            for (int dz = -8; dz <= 8; dz++)
                            {
                                int bx = p.X + dx * cs;
                                // Y is clamped to at least 1, so the downward offsets near the
                                // bottom collapse onto the lowest chunk.
                                int by = Math.Max(1, p.Y + dy * cs);
                                int bz = p.Z + dz * cs;
                                // Integer division truncates toward zero, so negative X or Z fold
                                // onto the same chunk index as the first positive chunk.
                                dirtyChunks.Add(PackChunk(bx / cs, by / cs, bz / cs));
                            }
                }
            }
            catch { }
        }

        private static void OnTick(float dt)
        {
            // Runs before the snapshot so a season flip's changes go out on this same tick.
            TryLiveSeasonRefresh();

            // Build + push the full dormant snapshot when the set changed.
            List<BlockPos> snapshot = null;
            List<long> dirty = null;
            lock (setLock)
            {
                if (maskDirty)
                {
                    snapshot = new List<BlockPos>(packedToPos.Count);
                    foreach (var kv in packedToPos) snapshot.Add(kv.Value);
                    // The snapshot and the flag reset happen under one lock, so a change made
                    // after this is caught on the next tick.
                    maskDirty = false; // any mutation after this re-sets it true
                }
                if (dirtyChunks.Count > 0)
                {
                    // Copied and cleared under the lock. The marking itself runs outside it.
                    dirty = new List<long>(dirtyChunks);
                    dirtyChunks.Clear();
                }
            }

            // Skipped without SetPositions, or when an empty set was already pushed. A set that
            // changes but keeps its size is pushed too.
            if (setPositionsMethod != null && snapshot != null && (snapshot.Count > 0 || lastPushCount != 0))
            {
                try { setPositionsMethod.Invoke(null, new object[] { snapshot }); lastPushCount = snapshot.Count; }
                catch (Exception e) { Warn("SetPositions: " + e.Message); }
            }

            // Queue chunk re-renders by marking the centre block of each chunk dirty.
            if (dirty != null)
            {
                var blockAcc = capi.World.BlockAccessor;
                int cs = blockAcc.ChunkSize;
                foreach (long packed in dirty)
                {
                    int cx, cy, cz;
                    UnpackChunk(packed, out cx, out cy, out cz);
                    // One block per chunk is enough to queue that chunk for re-render. For example
                    // cs=32 and chunk (2,1,0) mark (80,48,16).
                    var bp = new BlockPos(cx * cs + cs / 2, cy * cs + cs / 2, cz * cs + cs / 2, 0);
                    try { blockAcc.MarkBlockDirty(bp, null); }
                    catch { }
                }
            }
        }

        public static void ForceAll(bool hide)
        {
            ForceHide = hide;
            // The two flags are always opposite after this. Plain temperature mode is not restored
            // from here.
            ForceClear = !hide;
            lock (climateCache) climateCache.Clear();
            ClearVineCache();
            // A forced clear pushes whatever the set then holds. Entries leave only as leaves
            // re-tessellate or the season flips.
            lock (setLock) maskDirty = true; // re-push (possibly empty) snapshot
            MarkWideAreaDirty();
            TriggerEcoRetess();
        }

        // A block counts as "decidous" unless its code holds a wood on our
        // evergreen deny list.
        public static bool IsDecidous(AssetLocation code)
        {
            if (code == null) return false;
            return !IsBlacklisted(code.Path);
        }

        // True when any '-'-separated token of the path is an evergreen wood.
        private static bool IsBlacklisted(string path)
        {
            if (path == null) return false;
            int start = 0;
            // Runs to path.Length so the last token is checked too. For example
            // "leaves-grown-pine" yields "leaves", "grown" and "pine", and "pine" matches.
            for (int i = 0; i <= path.Length; i++)
            {
                if (i == path.Length || path[i] == '-')
                {
                    // Empty tokens from "--" or a leading dash are skipped.
                    if (i > start)
                    {
                        string tok = path.Substring(start, i - start);
                        if (EvergreenWoods.Contains(tok)) return true;
                    }
                    start = i + 1;
                }
            }
            return false;
        }

        private static long PackChunk(int cx, int cy, int cz) {
            // 21 bits per axis. Negative indices are stored as their low 21 bits and unpack as
            // non-negative.
            return ((long)((uint)cx & 0x1FFFFF) << 42) | ((long)((uint)cy & 0x1FFFFF) << 21) | (uint)(cz & 0x1FFFFF);
        }

        private static void UnpackChunk(long ck, out int cx, out int cy, out int cz) {
            cx = (int)((ck >> 42) & 0x1FFFFF);
            cy = (int)((ck >> 21) & 0x1FFFFF);
            cz = (int)(ck & 0x1FFFFF);
        }

        private static long PackPos(BlockPos p) {
            // X 22 bits, Y 11 bits (0..2047), Z 22 bits, dimension 9 bits. Together they fill all
            // 64 bits.
            return ((long)(uint)p.X & 0x3FFFFF) << 42 | ((long)p.Y & 0x7FF) << 31 | ((long)(uint)p.Z & 0x3FFFFF) << 9 | ((uint)p.dimension & 0x1FF);
        }

        private static void MarkChunk(BlockPos pos) {
            // 32 is used when the block accessor can't be reached.
            int cs = 32;
            try { cs = capi.World.BlockAccessor.ChunkSize; } catch { }
            // Called only under setLock, which also guards dirtyChunks.
            dirtyChunks.Add(PackChunk(pos.X / cs, pos.Y / cs, pos.Z / cs));
        }

        private static void Warn(string m) { capi?.Logger?.Warning("[DecidousLeaves] {0}", m); }
    }
}
