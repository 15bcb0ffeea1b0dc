/*
 * Runs an oak sapling block entity that waits a number of in-game days and then replaces itself
 * with one of five oak schematics picked at random. Initialize starts a one-second tick, which
 * sets the start and target day, updates the elapsed-day count and, on the server, grows the tree
 * once the target day has passed, the surrounding 3x3 chunks are loaded and the present
 * temperature fits the oak range. It also starts a two-second tick that only rewrites the
 * temperature status shown to players. Growth state is persisted through tree attributes, and
 * breaking the sapling returns an oak seed together with the recorded soil block.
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
    class oaksaplingsacked : saplingsackedbase
    {
        /// <summary>
        /// Filled in Initialize from the API cast to the server type, which gives null on the
        /// client. The methods that use it run only on the server path.
        /// </summary>
        private ICoreServerAPI sapi;
        /// <summary>
        /// A single generator shared by every oak sapling and used only by DoGrow.
        /// </summary>
        private static readonly Random random = new Random();

        // Growth tracking
        private double growthFinalDay   = 0;
        /// <summary>
        /// A value of 0 marks a countdown that has not begun. onGameTick replaces it with the
        /// current TotalDays as soon as growthDays is positive.
        /// </summary>
        private double growthStartDay   = 0;
        /// <summary>
        /// Recomputed each tick as whole days since growthStartDay and used only for the block info
        /// line.
        /// </summary>
        private double growthElapsedTime = 0;
        /// <summary>
        /// Status text "True" or "False" set by RequirementTickCheck. It is null before the first
        /// two-second check and after loading a save that lacks the key.
        /// </summary>
        private string growthTemp       = null!;

        // Temperature limits (°C / °F) for oak
        private const double minTempC = -8;
        /// <summary>
        /// Only the Celsius limits -8 to 32 gate growth. The Fahrenheit values are the same limits,
        /// shown rounded.
        /// </summary>
        private const double maxTempC = 32;
        /// <summary>
        /// GetBlockInfo prints the range as "Temp Range: -8C (18F) - 32C (90F)".
        /// </summary>
        private const double minTempF = 18;
        private const double maxTempF = 90;

        // ── Init

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            sapi = api as ICoreServerAPI;
            // Growth runs on the one-second listener. The two-second listener only refreshes
            // growthTemp, which onGameTick does not consult.
            RegisterGameTickListener(onGameTick, 1000);
            RegisterGameTickListener(RequirementTickCheck, 2000);
        }

        /// <summary>
        /// The empty override means no base placement logic runs when this sapling is placed.
        /// </summary>
        public override void OnBlockPlaced(ItemStack? byItemStack = null) { }

        // ── Constructors

        public oaksaplingsacked() { }

        /// <summary>
        /// The sapi stored here is replaced when Initialize assigns its own cast.
        /// </summary>
        public oaksaplingsacked(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        // ── Serialization

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Reads the same keys ToTreeAttributes writes. Absent keys give 0 or null, and a 0
            // start day makes onGameTick begin the countdown afresh.
            growthFinalDay    = tree.GetDouble("growthFinalDay",    0);
            growthStartDay    = tree.GetDouble("growthStartDay",    0);
            growthElapsedTime = tree.GetDouble("growthElapsedTime", 0);
            growthTemp        = tree.GetString("growthTemp", null!);
            // Client side only: the block is marked for redraw so the loaded state shows up.
            if (Api != null && Api.Side == EnumAppSide.Client)
                Api.World.BlockAccessor.MarkBlockDirty(Pos);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // Renaming a key here without changing FromTreeAttributes would reset that field on
            // every reload.
            tree.SetDouble("growthFinalDay",    growthFinalDay);
            tree.SetDouble("growthStartDay",    growthStartDay);
            tree.SetDouble("growthElapsedTime", growthElapsedTime);
            tree.SetString("growthTemp",        growthTemp);
        }

        // ── Block info

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine("Sapling: Oak");
            // With 2 of 5 days elapsed this reads "Growth Stage: 2/5".
            dsc.AppendLine("Growth Stage: " + growthElapsedTime + "/" + growthDays);
            dsc.AppendLine("Temp Range: " + minTempC + "C (" + minTempF + "F) - " + maxTempC + "C (" + maxTempF + "F)");
            dsc.AppendLine("Growable Temp: " + growthTemp);
            dsc.AppendLine("Soil: " + soilTypeFinal);
        }

        // ── Requirement tick (2000ms)

        private void RequirementTickCheck(float dt)
        {
            // Stored as a string purely for the info panel.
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
                // Example: a start at TotalDays 40.25 with growthDays 5 gives growthFinalDay
                // 45.25. MarkDirty records the new values so they persist and reach clients.
                growthStartDay = Api.World.Calendar.TotalDays;
                growthFinalDay = growthStartDay + growthDays;
                MarkDirty();
            }

            // At TotalDays 42.9 this gives floor(2.65) = 2.
            growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);
            bool tempInRange  = IsTempCheck(Pos);

            // The tree grows only when every condition holds: server side, a final day strictly
            // below TotalDays, all nine neighbouring chunks loaded, and a temperature inside the
            // oak range. Otherwise it checks again a second later. A growthDays that is never
            // positive leaves growthFinalDay at 0, which satisfies the day condition at once.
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
            // Block coordinates become chunk indices by integer division; if ChunkSize is 32, Z 65
            // gives chunk 2.
            int chunkX = centerPos.X / chunkSize;
            int chunkY = centerPos.Y / chunkSize;
            int chunkZ = centerPos.Z / chunkSize;

            // Checks nine chunks at the sapling's chunk height, one step in each X and Z
            // direction, and stops with false at the first null chunk.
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
            // These throw descriptive exceptions before any world change is attempted.
            if (sapi == null)
                throw new NullReferenceException("sapi is null in DoGrow. Ensure the sapi field is initialized.");
            if (sapi.World == null)
                throw new NullReferenceException("sapi.World is null in DoGrow. Ensure the world context is properly initialized.");
            if (sapi.World.BlockAccessor == null)
                throw new NullReferenceException("sapi.World.BlockAccessor is null in DoGrow.");

            // The upper bound 6 is exclusive, so each of the five branches has an equal
            // one-in-five chance.
            int index  = random.Next(1, 6);
            string schematicName = "";

            AssetLocation loc;
            IAsset? asset;
            BlockSchematicPartial? schem;

            // Each branch loads its schematic only on the server and stops without change if the
            // asset is missing. If deserialisation fails, it logs a warning and stops. Otherwise
            // it clears the sapling and places the schematic at an offset origin. A failed branch
            // leaves the sapling, so a later tick picks again.
            if (index == 1)
            {
                schematicName = "seltetia-oak1";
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
                // The sapling's block is set to id 0 first, because ReplaceOnlyAir would otherwise
                // leave it standing where the schematic overlaps.
                sapi.World.BlockAccessor.SetBlock(0, Pos);
                BlockPos pos1 = Pos.Copy();
                // Origin shift for this schematic: a sapling at (100, 64, 200) places it from (93,
                // 64, 193).
                pos1.X += -7;
                pos1.Z += -7;

                // ReplaceOnlyAir preserves every non-air block already present, so the schematic
                // only fills empty space.
                schem.Place(sapi.World.BlockAccessor, sapi.World, pos1, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            else if (index == 2)
            {
                schematicName = "seltetia-oak2";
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
                pos1.X += -7;
                pos1.Z += -7;
                schem.Place(sapi.World.BlockAccessor, sapi.World, pos1, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            else if (index == 3)
            {
                schematicName = "seltetia-oak3";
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
                // This schematic is shifted by 6 on both axes rather than 7.
                pos1.X += -6;
                pos1.Z += -6;
                schem.Place(sapi.World.BlockAccessor, sapi.World, pos1, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            else if (index == 4)
            {
                schematicName = "seltetia-oak2x2-1";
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
                // A wider shift of X -10 and Z -12; from (100, 64, 200) the origin is (90, 64,
                // 188).
                pos1.X += -10;
                pos1.Z += -12;
                schem.Place(sapi.World.BlockAccessor, sapi.World, pos1, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            else if (index == 5)
            {
                schematicName = "seltetia-oak2x2-2";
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
                // The largest X shift of the five: from (100, 64, 200) the origin is (85, 64,
                // 191).
                pos1.X += -15;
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
                // The soil code is captured on the server before base.OnBlockBroken and used
                // afterwards for the second drop.
                oaksaplingsacked? sapling = Api.World.BlockAccessor.GetBlockEntity(Pos) as oaksaplingsacked;
                if (sapling != null)
                    soilType = sapling.soilType;
            }

            base.OnBlockBroken(byPlayer);

            if (Api.Side == EnumAppSide.Server)
            {
                // The seed and soil spawn at the block centre. Each drop is skipped if its code
                // does not resolve to an item or block.
                Item item = Api.World.GetItem(new AssetLocation("treeseed-oak"));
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
            // The first climate call's result is not used. The second call supplies the current
            // temperature, which passes when it lies between -8 and 32 inclusive.
            Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.WorldGenValues, 0);
            float temp = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues, 0).Temperature;
            if (temp >= minTempC && temp <= maxTempC)
                return true;
            return false;
        }
    }
}
