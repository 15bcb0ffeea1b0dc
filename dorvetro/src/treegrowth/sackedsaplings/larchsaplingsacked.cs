/*
 * Implements a larch sapling block entity that counts in-game days from its first tick and, once
 * the final day has passed, grows into one of three randomly chosen larch schematics. Growth
 * happens only on the server, with the surrounding chunks loaded and the current temperature
 * between -27 and 6 °C. onGameTick runs every second to handle timing and growth, while
 * RequirementTickCheck runs every two seconds to refresh the temperature flag shown in the block
 * info. Start, final and elapsed days plus the flag are persisted through tree attributes.
 * Breaking the block drops a larch seed and the recorded soil block.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;

namespace dorvetro.src.treegrowth.sackedsaplings
{
    internal class larchsaplingsacked : saplingsackedbase
    {
        /// <summary>
        /// Null on the client because of the as-cast in Initialize. It is used only along the
        /// server-side growth path.
        /// </summary>
        private ICoreServerAPI sapi;

        // Add fields to store state
        private double growthFinalDay;
        /// <summary>
        /// Zero means timing has not started; the first tick with a positive growthDays stamps the
        /// current day here.
        /// </summary>
        private double growthStartDay;
        private double growthElapsedTime;
        /// <summary>
        /// "True" or "False" text for display only, null until the first two-second check.
        /// </summary>
        private string growthTemp;

        /// <summary>
        /// A single static generator shared by all larch saplings for schematic selection.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// Inclusive Celsius range tested against the current temperature at the block.
        /// </summary>
        const double minTempC = -27;
        const double maxTempC = 6;

        /// <summary>
        /// Display-only Fahrenheit equivalents, not used in any check.
        /// </summary>
        const double minTempF = -16;
        const double maxTempF = 43;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            sapi = api as ICoreServerAPI;

            // Register a game tick listener
            RegisterGameTickListener(onGameTick, 1000); // each second;
            // Keeps the displayed flag current independently of the growth tick.
            RegisterGameTickListener(RequirementTickCheck, 2000); // each 2 seconds;
        }

        /// <summary>
        /// Empty override, so the base placement logic is skipped. Timing starts on the first tick
        /// instead.
        /// </summary>
        public override void OnBlockPlaced(ItemStack byItemStack = null) { }

        public larchsaplingsacked() { }

        public larchsaplingsacked(ICoreServerAPI sapi)
        {
            this.sapi = sapi;


        }

        /// <summary>
        /// Absent keys default to 0 and null, which makes onGameTick start a fresh schedule. The
        /// client redraws the block after receiving data.
        /// </summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            growthFinalDay = tree.GetDouble("growthFinalDay", 0);
            growthStartDay = tree.GetDouble("growthStartDay", 0);
            growthElapsedTime = tree.GetDouble("growthElapsedTime", 0);
            growthTemp = tree.GetString("growthTemp", null);

            if (Api != null && Api.Side == EnumAppSide.Client)
            {
                Api.World.BlockAccessor.MarkBlockDirty(Pos);
            }
        }

        /// <summary>
        /// Writes the same four keys that FromTreeAttributes reads back.
        /// </summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetDouble("growthFinalDay", growthFinalDay);
            tree.SetDouble("growthStartDay", growthStartDay);
            tree.SetDouble("growthElapsedTime", growthElapsedTime);
            tree.SetString("growthTemp", growthTemp);

        }

        // Add GetBlockInfo override
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine($"Sapling: Larch");

            // Shows whole elapsed days against the configured total, for example "3/8".
            dsc.AppendLine($"Growth Stage: {growthElapsedTime}/{growthDays}");
            dsc.AppendLine($"Temp Range: {minTempC}C ({minTempF}F) - {maxTempC}C ({maxTempF}F)");
            dsc.AppendLine($"Growable Temp: {growthTemp}");
            dsc.AppendLine($"Soil: {soilTypeFinal}");
        }

        private void RequirementTickCheck(float dt)
        {
            if (IsTempCheck(Pos))
            {
                growthTemp = "True";
                return;
            }
            growthTemp = "False";
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
        }

        /// <summary>
        /// Example: growthDays 8 and a first tick at day 40.2 set the final day to 48.2. DoGrow
        /// becomes eligible on the first server tick after day 48.2 on which the chunks are loaded
        /// and the temperature is in range; otherwise it is retried every second.
        /// </summary>
        private void onGameTick(float dt)
        {
            if (growthDays > 0 && growthStartDay == 0)
            {
                growthStartDay = Api.World.Calendar.TotalDays;
                growthFinalDay = growthStartDay + growthDays;
                MarkDirty();
            }
            growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);

            bool tempIsGood = IsTempCheck(Pos);

            // The side test comes first so the chunk check, which relies on sapi, only runs on the
            // server.
            if (Api.Side == EnumAppSide.Server && growthFinalDay < Api.World.Calendar.TotalDays && AreSurroundingChunksLoaded(Pos))
            {

                if (tempIsGood)
                {
                    DoGrow();
                }

            }


        }

        /// <summary>
        /// Divides block coordinates by 32 to get the chunk coordinates and checks the 3×3 ring of
        /// chunk columns at that chunk height. It returns false on the first chunk that is not
        /// loaded.
        /// </summary>
        private bool AreSurroundingChunksLoaded(BlockPos centerPos)
        {
            int chunkSize = 32;

            // Get the current chunk coordinates
            int chunkX = centerPos.X / chunkSize;
            int chunkY = centerPos.Y / chunkSize;
            int chunkZ = centerPos.Z / chunkSize;

            // Check all adjacent chunks in X and Z axes, including diagonals
            for (int x = -1; x <= 1; x++) // -1, 0, +1 in X
            {
                for (int z = -1; z <= 1; z++) // -1, 0, +1 in Z
                {
                    int neighborChunkX = chunkX + x;
                    int neighborChunkZ = chunkZ + z;

                    // Check if the chunk at the neighbor position is loaded
                    if (sapi.World.BlockAccessor.GetChunk(neighborChunkX, chunkY, neighborChunkZ) == null)
                    {
                        return false; // At least one chunk is not loaded
                    }
                }
            }

            return true; // All surrounding chunks are loaded
        }





        /// <summary>
        /// Rolls 1–3 and loads, validates and places the matching schematic. Only one branch can
        /// match a roll, so exactly one placement is attempted.
        /// </summary>
        private void DoGrow()
        {
            if (sapi == null) { throw new NullReferenceException("sapi is null in DoGrow. Ensure the sapi field is initialized."); }
            if (sapi.World == null) { throw new NullReferenceException("sapi.World is null in DoGrow. Ensure the world context is properly initialized."); }
            if (sapi.World.BlockAccessor == null) { throw new NullReferenceException("sapi.World.BlockAccessor is null in DoGrow."); }

            // The upper bound of Random.Next is exclusive, so 4 gives rolls 1, 2 or 3.
            int randomRoll = random.Next(1, 4); // Generate a random number between 1 and 3 (inclusive)
            string treeName = "";

            if (randomRoll == 1)
            {
                treeName = "seltetia-larch1";
                AssetLocation location = new AssetLocation("dorvetro:worldgen/schematics/" + treeName + ".json");
                IAsset sapling = null;
                ICoreServerAPI api = sapi;
                if (api.Side == EnumAppSide.Server)
                {
                    sapling = api.Assets.Get(location);
                }

                // Returning here keeps the sapling in place, so the next tick retries growth.
                if (sapling == null)
                {
                    return; // Exit early if sapling is null
                }

                BlockSchematicPartial blockSchematicPartial = sapling.ToObject<BlockSchematicPartial>();
                if (blockSchematicPartial == null)
                {
                    api.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", treeName);
                    return;
                }

                // Replaces the sapling with air (block id 0) so the schematic's ReplaceOnlyAir
                // placement can fill its spot.
                api.World.BlockAccessor.SetBlock(0, Pos); // remove current sapling;

                // The copy is shifted back 11 blocks on X and Z, and the schematic is placed from
                // that point.
                BlockPos tmppos = Pos.Copy();
                tmppos.X += -11;
                tmppos.Z += -11;

                blockSchematicPartial.Place(api.World.BlockAccessor, api.World, tmppos, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            if (randomRoll == 2)
            {
                treeName = "seltetia-larch2";
                AssetLocation location = new AssetLocation("dorvetro:worldgen/schematics/" + treeName + ".json");
                IAsset sapling = null;
                ICoreServerAPI api = sapi;
                if (api.Side == EnumAppSide.Server)
                {
                    sapling = api.Assets.Get(location);
                }

                if (sapling == null)
                {
                    return; // Exit early if sapling is null
                }

                BlockSchematicPartial blockSchematicPartial = sapling.ToObject<BlockSchematicPartial>();
                if (blockSchematicPartial == null)
                {
                    api.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", treeName);
                    return;
                }

                api.World.BlockAccessor.SetBlock(0, Pos); // remove current sapling;

                BlockPos tmppos = Pos.Copy();
                // This variant is placed from a point 9 blocks back on both axes.
                tmppos.X += -9;
                tmppos.Z += -9;

                blockSchematicPartial.Place(api.World.BlockAccessor, api.World, tmppos, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            if (randomRoll == 3)
            {
                treeName = "seltetia-larch3";
                AssetLocation location = new AssetLocation("dorvetro:worldgen/schematics/" + treeName + ".json");
                IAsset sapling = null;
                ICoreServerAPI api = sapi;
                if (api.Side == EnumAppSide.Server)
                {
                    sapling = api.Assets.Get(location);
                }

                if (sapling == null)
                {
                    return; // Exit early if sapling is null
                }

                BlockSchematicPartial blockSchematicPartial = sapling.ToObject<BlockSchematicPartial>();
                if (blockSchematicPartial == null)
                {
                    api.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", treeName);
                    return;
                }

                api.World.BlockAccessor.SetBlock(0, Pos); // remove current sapling;

                BlockPos tmppos = Pos.Copy();
                // The shift differs per axis for this schematic: 8 on X and 10 on Z.
                tmppos.X += -8;
                tmppos.Z += -10;

                blockSchematicPartial.Place(api.World.BlockAccessor, api.World, tmppos, EnumReplaceMode.ReplaceOnlyAir, true);
            }


        }


        /// <summary>
        /// Both drops are spawned only on the server, centered in the block.
        /// </summary>
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            // Capture soilType before calling base.OnBlockBroken
            string savedSoilType = null;
            if (Api.Side == EnumAppSide.Server)
            {
                var entity = Api.World.BlockAccessor.GetBlockEntity(Pos) as larchsaplingsacked;
                if (entity != null)
                {
                    savedSoilType = entity.soilType;
                }
            }
            base.OnBlockBroken(byPlayer);
            if (Api.Side == EnumAppSide.Server)
            {
                // Use the local variable
                Item treeseedlarch = Api.World.GetItem(new AssetLocation("treeseed-larch"));
                if (treeseedlarch != null)
                {
                    Api.World.SpawnItemEntity(new ItemStack(treeseedlarch, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                }
                if (savedSoilType != null)
                {
                    Block block = Api.World.GetBlock(new AssetLocation(savedSoilType));
                    if (block != null)
                    {
                        Api.World.SpawnItemEntity(new ItemStack(block, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                    }
                }
            }
        }








        /// <summary>
        /// Compares the current temperature against the inclusive bounds. Example: -27 and 6 pass,
        /// while 6.1 fails.
        /// </summary>
        private bool IsTempCheck(BlockPos pos)
        {
            Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.WorldGenValues);
            float temperature = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues).Temperature;

            if (temperature >= minTempC && temperature <= maxTempC)
            {
                return true;
            }

            return false;
        }




    }
}
