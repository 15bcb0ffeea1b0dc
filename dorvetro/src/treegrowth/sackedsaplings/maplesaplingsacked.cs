/*
 * Runs a maple sapling block entity that, once a set number of in-game days has passed, replaces
 * itself with one of five tree schematics chosen at random. Initialize registers two timers. A
 * one-second tick records the start and target day, counts elapsed days and, on the server,
 * triggers growth once the target day has passed, the 3x3 chunk ring around the sapling is loaded
 * and the current temperature is in range. A two-second tick only refreshes the temperature status
 * text. The growth fields are saved to and restored from tree attributes so the countdown survives
 * reloads, and breaking the sapling drops a maple seed plus the stored soil block.
 */
using System;
using System.Text;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.API.Util;
using Vintagestory.ServerMods;
using dorvetro;
using dorvetro.src.treegrowth;
using dorvetro.src.treegrowth.sackedsaplings;

namespace dorvetro.src.treegrowth.sackedsaplings
{
    class maplesaplingsacked : saplingsackedbase
    {
        /// <summary>
        /// Set in Initialize by casting the API to the server type. On the client that cast yields
        /// null, so AreSurroundingChunksLoaded and DoGrow are only reached behind server-side
        /// checks.
        /// </summary>
        private ICoreServerAPI sapi;
        /// <summary>
        /// Shared by all maple saplings; only DoGrow draws from it.
        /// </summary>
        private static readonly Random random = new Random();

        // Growth tracking
        private double growthFinalDay   = 0;
        /// <summary>
        /// Zero means the countdown has not started. On the first tick where growthDays is
        /// positive, onGameTick sets this to the current TotalDays and sets growthFinalDay to that
        /// value plus growthDays.
        /// </summary>
        private double growthStartDay   = 0;
        /// <summary>
        /// Whole days elapsed since growthStartDay, recomputed every tick. It is only displayed;
        /// the growth decision uses growthFinalDay.
        /// </summary>
        private double growthElapsedTime = 0;
        /// <summary>
        /// Holds "True" or "False" as text, written by RequirementTickCheck and shown in block
        /// info. It is null until the first two-second check, or when no value was saved.
        /// </summary>
        private string growthTemp       = null!;

        // Temperature limits (°C / °F) for maple
        private const double minTempC = -10;
        /// <summary>
        /// IsTempCheck compares the current temperature against the Celsius pair inclusively, so
        /// -10 and 33 both count as growable; the Fahrenheit pair is only printed by GetBlockInfo.
        /// </summary>
        private const double maxTempC = 33;
        private const double minTempF = 14;
        private const double maxTempF = 91;

        // ── Init

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            sapi = api as ICoreServerAPI;
            // The one-second tick advances the countdown and triggers growth. The two-second tick
            // only updates growthTemp for display; onGameTick reads the temperature itself rather
            // than using growthTemp.
            RegisterGameTickListener(onGameTick, 1000);
            RegisterGameTickListener(RequirementTickCheck, 2000);
        }

        /// <summary>
        /// The empty body replaces the base class's placement handling, so none of it runs for this
        /// sapling.
        /// </summary>
        public override void OnBlockPlaced(ItemStack? byItemStack = null) { }

        // ── Constructors

        public maplesaplingsacked() { }

        /// <summary>
        /// Initialize later overwrites sapi with its own cast, so a value passed here lasts only
        /// until the entity is initialized.
        /// </summary>
        public maplesaplingsacked(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        // ── Serialization

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Keys and defaults mirror ToTreeAttributes. A missing key reads as 0, which
            // onGameTick treats as a countdown not yet started.
            growthFinalDay    = tree.GetDouble("growthFinalDay",    0);
            growthStartDay    = tree.GetDouble("growthStartDay",    0);
            growthElapsedTime = tree.GetDouble("growthElapsedTime", 0);
            growthTemp        = tree.GetString("growthTemp", null!);
            // On the client, marking the block dirty asks for it to be redrawn with the freshly
            // received state.
            if (Api != null && Api.Side == EnumAppSide.Client)
                Api.World.BlockAccessor.MarkBlockDirty(Pos);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // Each key written here must match the one read in FromTreeAttributes, or the value
            // falls back to its default after a reload.
            tree.SetDouble("growthFinalDay",    growthFinalDay);
            tree.SetDouble("growthStartDay",    growthStartDay);
            tree.SetDouble("growthElapsedTime", growthElapsedTime);
            tree.SetString("growthTemp",        growthTemp);
        }

        // ── Block info

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine("Sapling: Maple");
            // Example: three whole days after the start, with growthDays 7, this shows "Growth
            // Stage: 3/7".
            dsc.AppendLine("Growth Stage: " + growthElapsedTime + "/" + growthDays);
            dsc.AppendLine("Temp Range: " + minTempC + "C (" + minTempF + "F) - " + maxTempC + "C (" + maxTempF + "F)");
            dsc.AppendLine("Growable Temp: " + growthTemp);
            dsc.AppendLine("Soil: " + soilTypeFinal);
        }

        // ── Requirement tick (2000ms)

        private void RequirementTickCheck(float dt)
        {
            // The result is kept as text only for GetBlockInfo.
            if (IsTempCheck(Pos))
                growthTemp = "True";
            else
                growthTemp = "False";
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
        }

        // ── Main game tick (1000ms)

        private void onGameTick(float dt)
        {
            // Initialise start/final day on first tick with a valid growthDays
            if (growthDays > 0 && growthStartDay == 0)
            {
                // Example: started at TotalDays 120.4 with growthDays 7, growthFinalDay becomes
                // 127.4. MarkDirty flags the change so it is saved and sent on.
                growthStartDay = Api.World.Calendar.TotalDays;
                growthFinalDay = growthStartDay + growthDays;
                MarkDirty();
            }

            // Continuing the example, at TotalDays 123.9 this yields floor(3.5) = 3.
            growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);
            bool tempInRange  = IsTempCheck(Pos);

            // Growth requires all of these: server side, a target day strictly in the past (at
            // exactly 127.4 it still waits), all nine surrounding chunks loaded, and an in-range
            // temperature. Any failed condition is retried on the next one-second tick. If
            // growthDays is never positive, growthFinalDay stays 0 and this day condition holds
            // from the first tick.
            if (Api.Side == EnumAppSide.Server
                && growthFinalDay < Api.World.Calendar.TotalDays
                && AreSurroundingChunksLoaded(Pos))
            {
                if (tempInRange)
                {
                    DoGrow();
                }
            }
        }

        // ── Helper: check 3x3 chunk neighbourhood is loaded

        private bool AreSurroundingChunksLoaded(BlockPos centerPos)
        {
            int chunkSize = GlobalConstants.ChunkSize;
            // Integer division maps a block coordinate to its chunk index; if ChunkSize is 32, X
            // 1000 gives chunk 31.
            int chunkX = centerPos.X / chunkSize;
            int chunkY = centerPos.Y / chunkSize;
            int chunkZ = centerPos.Z / chunkSize;

            // Walks the 3x3 ring of chunks at the sapling's own chunk height and returns false on
            // the first chunk GetChunk reports as null.
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    int checkChunkX = chunkX + dx;
                    int checkChunkZ = chunkZ + dz;

                    if (sapi.World.BlockAccessor.GetChunk(checkChunkX, chunkY, checkChunkZ) == null)
                        return false;
                }
            }
            return true;
        }

        // ── Growth: pick random schematic and place it

        private void DoGrow()
        {
            // These checks throw with a named message rather than letting a bare null dereference
            // occur later during placement.
            if (sapi == null)
                throw new NullReferenceException("sapi is null in DoGrow. Ensure the sapi field is initialized.");
            if (sapi.World == null)
                throw new NullReferenceException("sapi.World is null in DoGrow. Ensure the world context is properly initialized.");
            if (sapi.World.BlockAccessor == null)
                throw new NullReferenceException("sapi.World.BlockAccessor is null in DoGrow.");

            // Next(1, 6) excludes the upper bound, so index is 1 to 5 with equal odds, one value
            // per schematic branch below.
            int index  = random.Next(1, 6);
            string schematicName = "";

            AssetLocation loc;
            IAsset? asset;
            BlockSchematicPartial? schem;

            // Every branch follows the same steps. It builds the asset path from the schematic
            // name and loads it only on the server. It returns silently if the asset is missing,
            // or logs a warning and returns if the asset does not deserialise. Otherwise it clears
            // the sapling block and places the schematic at a shifted origin. Because the early
            // returns leave the sapling in place, a later tick tries again with a fresh random
            // pick.
            if (index == 1)
            {
                schematicName = "seltetia-maple1";
                loc = new AssetLocation($"dorvetro:worldgen/schematics/{schematicName}.json");
                asset = null;
                if (sapi.Side == EnumAppSide.Server)
                    asset = sapi.Assets.Get(loc);
                if (asset == null)
                {
                    return;
                }
                schem = asset.ToObject<BlockSchematicPartial>();
                if (schem == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicName);
                    return;
                }
                // Block id 0 is written over the sapling before Place, because ReplaceOnlyAir
                // below only fills air positions.
                sapi.World.BlockAccessor.SetBlock(0, Pos);
                BlockPos pos1 = Pos.Copy();
                // The placement origin is shifted from the sapling by a per-schematic amount; for
                // example, a sapling at (100, 64, 200) gives an origin of (91, 64, 192) here.
                pos1.X += -9;
                pos1.Z += -8;

                // ReplaceOnlyAir keeps any existing non-air blocks, so nearby terrain or
                // structures stay and the schematic fills in around them.
                schem.Place(sapi.World.BlockAccessor, sapi.World, pos1, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            else if (index == 2)
            {
                schematicName = "seltetia-maple2";
                loc = new AssetLocation($"dorvetro:worldgen/schematics/{schematicName}.json");
                asset = null;
                if (sapi.Side == EnumAppSide.Server)
                    asset = sapi.Assets.Get(loc);
                if (asset == null)
                {
                    return;
                }
                schem = asset.ToObject<BlockSchematicPartial>();
                if (schem == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicName);
                    return;
                }
                sapi.World.BlockAccessor.SetBlock(0, Pos);
                BlockPos pos1 = Pos.Copy();
                pos1.X += -9;
                pos1.Z += -8;
                schem.Place(sapi.World.BlockAccessor, sapi.World, pos1, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            else if (index == 3)
            {
                schematicName = "seltetia-maple3";
                loc = new AssetLocation($"dorvetro:worldgen/schematics/{schematicName}.json");
                asset = null;
                if (sapi.Side == EnumAppSide.Server)
                    asset = sapi.Assets.Get(loc);
                if (asset == null)
                {
                    return;
                }
                schem = asset.ToObject<BlockSchematicPartial>();
                if (schem == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicName);
                    return;
                }
                sapi.World.BlockAccessor.SetBlock(0, Pos);
                BlockPos pos1 = Pos.Copy();
                pos1.X += -9;
                // This schematic and the next use a Z shift of -10 instead of -8.
                pos1.Z += -10;
                schem.Place(sapi.World.BlockAccessor, sapi.World, pos1, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            else if (index == 4)
            {
                schematicName = "seltetia-maple4";
                loc = new AssetLocation($"dorvetro:worldgen/schematics/{schematicName}.json");
                asset = null;
                if (sapi.Side == EnumAppSide.Server)
                    asset = sapi.Assets.Get(loc);
                if (asset == null)
                {
                    return;
                }
                schem = asset.ToObject<BlockSchematicPartial>();
                if (schem == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicName);
                    return;
                }
                sapi.World.BlockAccessor.SetBlock(0, Pos);
                BlockPos pos1 = Pos.Copy();
                pos1.X += -9;
                pos1.Z += -10;
                schem.Place(sapi.World.BlockAccessor, sapi.World, pos1, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            else if (index == 5)
            {
                schematicName = "seltetia-maple5";
                loc = new AssetLocation($"dorvetro:worldgen/schematics/{schematicName}.json");
                asset = null;
                if (sapi.Side == EnumAppSide.Server)
                    asset = sapi.Assets.Get(loc);
                if (asset == null)
                {
                    return;
                }
                schem = asset.ToObject<BlockSchematicPartial>();
                if (schem == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicName);
                    return;
                }
                sapi.World.BlockAccessor.SetBlock(0, Pos);
                BlockPos pos1 = Pos.Copy();
                // The last maple schematic uses X -10 and Z -9, so a sapling at (100, 64, 200)
                // gives an origin of (90, 64, 191).
                pos1.X += -10;
                pos1.Z += -9;
                schem.Place(sapi.World.BlockAccessor, sapi.World, pos1, EnumReplaceMode.ReplaceOnlyAir, true);
            }
        }

        // ── Drop seed + soil when broken

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            string? soilType = null;
            if (Api.Side == EnumAppSide.Server)
            {
                // On the server, the entity at Pos is looked up and its soilType is read before
                // the base handler runs; the value is used after that call to drop the soil.
                maplesaplingsacked? sapling = Api.World.BlockAccessor.GetBlockEntity(Pos) as maplesaplingsacked;
                if (sapling != null)
                    soilType = sapling.soilType;
            }

            base.OnBlockBroken(byPlayer);

            if (Api.Side == EnumAppSide.Server)
            {
                // Both drops spawn at the block's centre, Pos plus 0.5 on each axis. An item or
                // block code that does not resolve produces no drop.
                Item item = Api.World.GetItem(new AssetLocation("treeseed-maple"));
                if (item != null)
                    Api.World.SpawnItemEntity(new ItemStack(item, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));

                if (soilType != null)
                {
                    Block block = Api.World.GetBlock(new AssetLocation(soilType));
                    if (block != null)
                        Api.World.SpawnItemEntity(new ItemStack(block, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                }
            }
        }

        // ── Temperature helper

        private bool IsTempCheck(BlockPos pos)
        {
            // Only the NowValues result is used. Its temperature is compared inclusively against
            // the Celsius limits.
            Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.WorldGenValues, 0);
            float temp = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues, 0).Temperature;
            if (temp >= minTempC && temp <= maxTempC)
                return true;
            return false;
        }
    }
}
