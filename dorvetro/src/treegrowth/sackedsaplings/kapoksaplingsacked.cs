/*
 * Implements a sapling block entity that waits a set number of in-game days and then, if the
 * current temperature at its block lies between 15 and 50 °C, replaces itself with one of four
 * randomly chosen kapok schematics. Initialize registers two tick listeners. onGameTick, every
 * second, records the start and final days, updates the elapsed count and triggers growth on the
 * server. RequirementTickCheck, every two seconds, refreshes the temperature flag shown by
 * GetBlockInfo. The timing fields and the flag are written to tree attributes so a reload keeps
 * the schedule. Breaking the block drops a kapok seed plus the recorded soil block.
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
    internal class kapoksaplingsacked : saplingsackedbase
    {
        /// <summary>
        /// Holds a value only when Initialize gets a server API, since the as-cast yields null on
        /// the client, or when the second constructor is used. It is read by DoGrow and
        /// AreSurroundingChunksLoaded, which are reached only on the server path of onGameTick.
        /// </summary>
        private ICoreServerAPI sapi;

        // Add fields to store state
        private double growthFinalDay;
        /// <summary>
        /// A start day of 0 marks timing as not yet begun; onGameTick stamps it once and then
        /// derives the final day from it.
        /// </summary>
        private double growthStartDay;
        /// <summary>
        /// Whole days since the start day, recomputed every second and shown as the numerator of
        /// "Growth Stage".
        /// </summary>
        private double growthElapsedTime;
        /// <summary>
        /// Holds the text "True" or "False", set by RequirementTickCheck. It stays null until the
        /// first check after a fresh placement.
        /// </summary>
        private string growthTemp;

        /// <summary>
        /// Static, so all kapok saplings draw from one generator when choosing a schematic.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// Inclusive Celsius bounds that IsTempCheck compares against the current temperature.
        /// </summary>
        const double minTempC = 15;
        const double maxTempC = 50;

        /// <summary>
        /// Fahrenheit values are only displayed in the block info and play no part in the check.
        /// </summary>
        const double minTempF = 59;
        const double maxTempF = 122;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            sapi = api as ICoreServerAPI;

            // Register a game tick listener
            RegisterGameTickListener(onGameTick, 1000); // each second;
            // The display flag updates on its own two-second timer, separate from the one-second
            // growth check that calls IsTempCheck directly.
            RegisterGameTickListener(RequirementTickCheck, 2000); // each 2 seconds;
        }

        /// <summary>
        /// Overrides placement with no body, so the base placement handling does not run. Growth
        /// timing starts later in onGameTick once growthDays is positive.
        /// </summary>
        public override void OnBlockPlaced(ItemStack byItemStack = null) { }

        public kapoksaplingsacked() { }

        /// <summary>
        /// Supplies the server API directly. Initialize still overwrites sapi with its own cast
        /// when it runs.
        /// </summary>
        public kapoksaplingsacked(ICoreServerAPI sapi)
        {
            this.sapi = sapi;


        }

        /// <summary>
        /// Missing keys fall back to 0 and null, so an entity saved without timing data restarts
        /// its schedule on the next tick. On the client the block is marked dirty so it redraws
        /// with the received values.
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
        /// Keys must match those read in FromTreeAttributes, or the values are lost on reload.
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
            dsc.AppendLine($"Sapling: Kapok");

            // Example: with 5 days elapsed and growthDays of 12, this shows "Growth Stage: 5/12".
            dsc.AppendLine($"Growth Stage: {growthElapsedTime}/{growthDays}");
            dsc.AppendLine($"Temp Range: {minTempC}C ({minTempF}F) - {maxTempC}C ({maxTempF}F)");
            dsc.AppendLine($"Growable Temp: {growthTemp}");
            dsc.AppendLine($"Soil: {soilTypeFinal}");

        }

        /// <summary>
        /// Only feeds the displayed flag. The growth decision in onGameTick does its own
        /// temperature check.
        /// </summary>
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
        /// Example: growthDays 12 and TotalDays 100.4 on the first tick give a start of 100.4 and a
        /// final day of 112.4. At 105.9 the elapsed count is floor(5.5) = 5. Growth is attempted on
        /// every tick after 112.4 on which the chunks are loaded and the temperature is in range;
        /// if any condition fails, the next tick tries again.
        /// </summary>
        private void onGameTick(float dt)
        {
            if (growthDays > 0 && growthStartDay == 0)
            {
                growthStartDay = Api.World.Calendar.TotalDays;
                growthFinalDay = growthStartDay + growthDays;
                // Marks the entity dirty so the newly stamped start and final days are saved and
                // synced.
                MarkDirty();
            }
            growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);

            bool tempIsGood = IsTempCheck(Pos);

            // Short-circuit order means the chunk check, which uses sapi, runs only on the server
            // side.
            if (Api.Side == EnumAppSide.Server && growthFinalDay < Api.World.Calendar.TotalDays && AreSurroundingChunksLoaded(Pos))
            {

                if (tempIsGood)
                {
                    DoGrow();
                }

            }


        }

        /// <summary>
        /// Converts the block position to chunk coordinates by dividing by 32, then requires all
        /// nine chunks in the 3×3 ring at the same chunk height to be loaded. Example: X=70, Z=40
        /// gives chunk (2,1), so chunks X 1–3 by Z 0–2 are checked. Any null chunk returns false at
        /// once.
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
        /// Rolls a number from 1 to 4 and runs the matching branch. Each branch loads a schematic
        /// asset, deserializes it, clears the sapling block and places the schematic from a shifted
        /// corner position. Each branch returns after placing.
        /// </summary>
        private void DoGrow()
        {
            if (sapi == null) { throw new NullReferenceException("sapi is null in DoGrow. Ensure the sapi field is initialized."); }
            if (sapi.World == null) { throw new NullReferenceException("sapi.World is null in DoGrow. Ensure the world context is properly initialized."); }
            if (sapi.World.BlockAccessor == null) { throw new NullReferenceException("sapi.World.BlockAccessor is null in DoGrow."); }

            // Random.Next excludes the upper bound, so 5 yields rolls 1–4 with equal chance.
            int randomRoll = random.Next(1, 5); // Generate a random number between 1 and 4 (inclusive)
            string treeName = "";

            if (randomRoll == 1)
            {
                treeName = "seltetia-kapok2x2-1";
                AssetLocation location = new AssetLocation("dorvetro:worldgen/schematics/" + treeName + ".json");
                IAsset sapling = null;
                ICoreServerAPI api = sapi;
                if (api.Side == EnumAppSide.Server)
                {
                    sapling = api.Assets.Get(location);
                }

                // A missing asset returns before the sapling is removed. Because the final day has
                // still passed, the next tick calls DoGrow again.
                if (sapling == null)
                {
                    return; // Exit early if sapling is null
                }

                BlockSchematicPartial blockSchematicPartial = sapling.ToObject<BlockSchematicPartial>();
                if (blockSchematicPartial == null)
                {
                    api.World.Logger.Warning("Could not load schematic {0}", treeName);
                    return;
                }

                // Block id 0 is air. Clearing the sapling first lets ReplaceOnlyAir fill this spot
                // with the trunk.
                api.World.BlockAccessor.SetBlock(0, Pos); // remove current sapling;

                // Pos is copied so the entity's own position is not shifted. The schematic is
                // placed from this offset point, 11 blocks back in X and Z.
                BlockPos tmppos = Pos.Copy();
                tmppos.X += -11;
                tmppos.Z += -11;

                // ReplaceOnlyAir leaves existing blocks in place, so terrain and structures
                // overlapping the tree are not overwritten.
                blockSchematicPartial.Place(api.World.BlockAccessor, api.World, tmppos, EnumReplaceMode.ReplaceOnlyAir, true);

                return;
            }
            if (randomRoll == 2)
            {
                treeName = "seltetia-kapok2x2-2";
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
                tmppos.X += -11;
                tmppos.Z += -11;

                blockSchematicPartial.Place(api.World.BlockAccessor, api.World, tmppos, EnumReplaceMode.ReplaceOnlyAir, true);
                return;
            }
            // The older variants use larger offsets, -18 here and -19 in the last branch, for
            // their own schematics.
            if (randomRoll == 3)
            {
                treeName = "seltetia-oldkapok2x2-1";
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
                tmppos.X += -18;
                tmppos.Z += -18;

                blockSchematicPartial.Place(api.World.BlockAccessor, api.World, tmppos, EnumReplaceMode.ReplaceOnlyAir, true);
                return;
            }
            if (randomRoll == 4)
            {
                treeName = "seltetia-oldkapok2x2-2";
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
                tmppos.X += -19;
                tmppos.Z += -19;

                blockSchematicPartial.Place(api.World.BlockAccessor, api.World, tmppos, EnumReplaceMode.ReplaceOnlyAir, true);
                return;
            }


        }


        /// <summary>
        /// Drops are spawned at the block's center by adding 0.5 on each axis. Both drops happen
        /// only on the server.
        /// </summary>
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            // Capture soilType before calling base.OnBlockBroken
            string savedSoilType = null;
            if (Api.Side == EnumAppSide.Server)
            {
                // Looks up the entity registered at Pos as this class, normally this same object,
                // to read its soil type.
                var entity = Api.World.BlockAccessor.GetBlockEntity(Pos) as kapoksaplingsacked;
                if (entity != null)
                {
                    savedSoilType = entity.soilType;
                }
            }
            base.OnBlockBroken(byPlayer);
            if (Api.Side == EnumAppSide.Server)
            {
                // Use the local variable
                Item treeseedlarch = Api.World.GetItem(new AssetLocation("treeseed-kapok"));
                if (treeseedlarch != null)
                {
                    Api.World.SpawnItemEntity(new ItemStack(treeseedlarch, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                }
                if (savedSoilType != null)
                {
                    // The saved soil code is resolved as a block. An unknown code yields null and
                    // drops nothing.
                    Block block = Api.World.GetBlock(new AssetLocation(savedSoilType));
                    if (block != null)
                    {
                        Api.World.SpawnItemEntity(new ItemStack(block, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                    }
                }
            }
        }










        /// <summary>
        /// Takes the current temperature at the block and accepts it when it lies within the
        /// Celsius bounds, ends included. Example: 15.0 passes, while 14.9 and 50.1 fail.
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
