/*
 * A sapling block entity that counts in-game days from its first tick. Once the growth period has
 * passed and the current temperature at its position is within a warm Celsius range, the server
 * removes it and places one of five purpleheart tree schematics around it. A one-second tick
 * advances the day count and tries to grow, while a two-second tick refreshes a displayed
 * temperature flag. The growth days and flag are persisted through the tree attributes, so a
 * reload resumes where it left off. Breaking the block drops a purpleheart seed and, when the
 * inherited soilType names a known block, that soil block.
 */
using System;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using dorvetro.src.treegrowth.sackedsaplings;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.API;
using Vintagestory.ServerMods;

namespace dorvetro.src.treegrowth.sackedsaplings
{
    class purpleheartsaplingsacked : saplingsackedbase
    {
        /// <summary>
        /// Obtained by casting the API in Initialize, so it is null on the client. Every use sits
        /// behind a server-side test.
        /// </summary>
        private ICoreServerAPI sapi;
        /// <summary>
        /// Day after which growth may be tried: the start day plus the inherited growthDays.
        /// </summary>
        private double growthFinalDay;
        /// <summary>
        /// Calendar day when counting began; 0 means counting has not started, and 0 is also the
        /// default when the key is missing.
        /// </summary>
        private double growthStartDay;
        /// <summary>
        /// Floored days since the start, shown in the block info.
        /// </summary>
        private double growthElapsedTime;
        /// <summary>
        /// Holds "True" or "False", or null before the first check. It is display only; onGameTick
        /// tests the temperature itself.
        /// </summary>
        private string growthTemp;
        /// <summary>
        /// Static, so one generator serves every purpleheart sapling.
        /// </summary>
        private static readonly System.Random random = new System.Random();

        /// <summary>
        /// Inclusive Celsius range tested against the current temperature.
        /// </summary>
        private const double minTempC = 17;
        private const double maxTempC = 50;

        /// <summary>
        /// Fahrenheit values for display only: 17 C is 62.6 F, shown as 62, and 50 C is exactly 122
        /// F.
        /// </summary>
        private const double minTempF = 62;
        private const double maxTempF = 122;
        /// <summary>
        /// Sets sapi only on the server, then registers growth every 1000 ms and the temperature
        /// flag every 2000 ms.
        /// </summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            sapi = api as ICoreServerAPI;
            RegisterGameTickListener(onGameTick, 1000);
            RegisterGameTickListener(RequirementTickCheck, 2000);
        }

        /// <summary>
        /// Empty override that does not call the base, so placement triggers nothing here.
        /// </summary>
        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
        }

        public purpleheartsaplingsacked()
        {
        }

        /// <summary>
        /// Stores a supplied server API; Initialize overwrites it with the API it receives.
        /// </summary>
        public purpleheartsaplingsacked(ICoreServerAPI sapi) : base()
        {
            this.sapi = sapi;
        }

        /// <summary>
        /// Absent keys come back as 0 or null, which onGameTick reads as a sapling whose clock has
        /// not started.
        /// </summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            growthFinalDay = tree.GetDouble("growthFinalDay");
            growthStartDay = tree.GetDouble("growthStartDay");
            growthElapsedTime = tree.GetDouble("growthElapsedTime");
            growthTemp = tree.GetString("growthTemp");


             // On the client, marks the block dirty so updated state from the server is redrawn.
             if (this.Api != null && this.Api.Side == EnumAppSide.Client)
             {
                 this.Api.World.BlockAccessor.MarkBlockDirty(this.Pos);
    
             }
        }
        /// <summary>
        /// Key names must match those read in FromTreeAttributes; a mismatch would reset the clock
        /// on reload.
        /// </summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetDouble("growthFinalDay", growthFinalDay);
            tree.SetDouble("growthStartDay", growthStartDay);
            tree.SetDouble("growthElapsedTime", growthElapsedTime);
            tree.SetString("growthTemp", growthTemp);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine("Sapling: Purpleheart");
            // Elapsed whole days over the target, e.g. "4/6".
            dsc.AppendLine("Growth Stage: " + growthElapsedTime + "/" + growthDays);
            dsc.AppendLine("Temp Range: " + minTempC + "C (" + minTempF + "F) - " + maxTempC + "C (" + maxTempF + "F)");
            dsc.AppendLine("Growable Temp: " + growthTemp);
            dsc.AppendLine("Soil: " + soilTypeFinal);
        }

        /// <summary>
        /// Refreshes only the displayed flag; growth does not read it.
        /// </summary>
        private void RequirementTickCheck(float dt)
        {
            if (IsTempCheck(Pos) == true)
            {
                growthTemp = "True";
            }
            else
            {
                growthTemp = "False";
            }
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
        }

        private void onGameTick(float dt)
        {
            // The first tick with a positive growthDays fixes the start and end days and marks the
            // entity dirty so they are saved. Example: TotalDays 50.5 and growthDays 6 give a
            // final day of 56.5. At 54.0 the elapsed value is floor(3.5) = 3, and growth is tried
            // once TotalDays passes 56.5.
            if (growthDays > 0 && growthStartDay == 0)
            {
                growthStartDay = Api.World.Calendar.TotalDays;
                growthFinalDay = growthStartDay + growthDays;
                MarkDirty();
            }

            growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);

            bool tempCheck = IsTempCheck(Pos);

            // Checking the side first keeps the chunk test, which needs sapi, off the client.
            // Growth waits for a loaded 3x3 chunk area and an in-range temperature, and is retried
            // every second until both hold.
            if (Api.Side == EnumAppSide.Server && growthFinalDay < Api.World.Calendar.TotalDays && AreSurroundingChunksLoaded(Pos))
            {
                if (tempCheck)
                {
                    DoGrow();
                }
            }
        }
        /// <summary>
        /// Looks at the nine chunks around the position's chunk at the same chunk height and
        /// returns false on the first null. Example: X=100 and Z=65 give chunk 3 and chunk 2, so X
        /// chunks 2..4 and Z chunks 1..3 are checked.
        /// </summary>
        bool AreSurroundingChunksLoaded(BlockPos centerPos)
        {
            int chunkSize = 32;
            int chunkX = centerPos.X / chunkSize;
            int chunkY = centerPos.Y / chunkSize;
            int chunkZ = centerPos.Z / chunkSize;

            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    int neighborChunkX = chunkX + dx;
                    int neighborChunkZ = chunkZ + dz;

                    var chunk = sapi.World.BlockAccessor.GetChunk(neighborChunkX, chunkY, neighborChunkZ);
                    if (chunk == null)
                    {
                        return false;
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Throws if the server API, its world or its block accessor is null, then chooses 1 to 5
        /// (Next excludes 6) and places that purpleheart schematic.
        /// </summary>
        private void DoGrow()
        {
            if (sapi == null)
            {
                throw new NullReferenceException("sapi is null in DoGrow. Ensure the sapi field is initialized.");
            }

            if (sapi.World == null)
            {
                throw new NullReferenceException("sapi.World is null in DoGrow. Ensure the world context is properly initialized.");
            }

            if (sapi.World.BlockAccessor == null)
            {
                throw new NullReferenceException("sapi.World.BlockAccessor is null in DoGrow.");
            }


            int randomInt = random.Next(1, 6);
            string schem = "";


            // These are separate if statements rather than else-if; randomInt holds one value, so
            // exactly one block runs.
            if (randomInt == 1)
            {
                schem = "ndl-purpleheart1";
                var schematicLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schem}.json");
                IAsset schematicAsset = null;
                if (sapi.Side == EnumAppSide.Server)
                {
                    schematicAsset = sapi.Assets.Get(schematicLocation);
                }

                // A missing asset exits before the sapling is touched, so a later tick tries again
                // with a new pick.
                if (schematicAsset == null)
                {
                    return;
                }

                BlockSchematicPartial schematic = schematicAsset.ToObject<BlockSchematicPartial>();
                if (schematic == null)
                {
                    sapi.World.Logger.Warning("NDL-ExpandedGrowth: Could not load schematic {0}", new object[] { schem });
                    return;
                }

                
                // Clears the sapling block (block id 0) so the tree replaces it.
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                
                // The offset applies to a copy, leaving Pos as it was; only X and Z shift, so the
                // schematic starts at the sapling's height.
                var newPos = Pos.Copy();
                newPos.X += -16;
                newPos.Z += -17;
                // ReplaceAllNoAir places only the schematic's non-air blocks, keeping world blocks
                // where the schematic has air.
                schematic.Place(sapi.World.BlockAccessor, sapi.World, newPos, EnumReplaceMode.ReplaceAllNoAir, true);
            }
            if (randomInt == 2)
            {
                schem = "ndl-purpleheart2";
                var schematicLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schem}.json");
                IAsset schematicAsset = null;
                if (sapi.Side == EnumAppSide.Server)
                {
                    schematicAsset = sapi.Assets.Get(schematicLocation);
                }

                if (schematicAsset == null)
                {
                    return;
                }

                BlockSchematicPartial schematic = schematicAsset.ToObject<BlockSchematicPartial>();
                if (schematic == null)
                {
                    sapi.World.Logger.Warning("NDL-ExpandedGrowth: Could not load schematic {0}", new object[] { schem });
                    return;
                }

               
                sapi.World.BlockAccessor.SetBlock(0, Pos);

               
                var newPos = Pos.Copy();
                newPos.X += -16;
                newPos.Z += -13;
                // This schematic uses a smaller Z shift (-13) than schematics 1, 4 and 5, which
                // all use -16/-17.
                schematic.Place(sapi.World.BlockAccessor, sapi.World, newPos, EnumReplaceMode.ReplaceAllNoAir, true);
            }
            if (randomInt == 3)
            {
                schem = "ndl-purpleheart3";
                var schematicLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schem}.json");
                IAsset schematicAsset = null;
                if (sapi.Side == EnumAppSide.Server)
                {
                    schematicAsset = sapi.Assets.Get(schematicLocation);
                }

                if (schematicAsset == null)
                {
                    return;
                }

                BlockSchematicPartial schematic = schematicAsset.ToObject<BlockSchematicPartial>();
                if (schematic == null)
                {
                    sapi.World.Logger.Warning("NDL-ExpandedGrowth: Could not load schematic {0}", new object[] { schem });
                    return;
                }

               
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                var newPos = Pos.Copy();
                newPos.X += -14;
                // Shifted by -14 on both axes.
                newPos.Z += -14;
                schematic.Place(sapi.World.BlockAccessor, sapi.World, newPos, EnumReplaceMode.ReplaceAllNoAir, true);
            }
            if (randomInt == 4)
            {
                schem = "ndl-purpleheart4";
                var schematicLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schem}.json");
                IAsset schematicAsset = null;
                if (sapi.Side == EnumAppSide.Server)
                {
                    schematicAsset = sapi.Assets.Get(schematicLocation);
                }

                if (schematicAsset == null)
                {
                    return;
                }

                BlockSchematicPartial schematic = schematicAsset.ToObject<BlockSchematicPartial>();
                if (schematic == null)
                {
                    sapi.World.Logger.Warning("NDL-ExpandedGrowth: Could not load schematic {0}", new object[] { schem });
                    return;
                }

               
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                var newPos = Pos.Copy();
                newPos.X += -16;
                newPos.Z += -17;
                schematic.Place(sapi.World.BlockAccessor, sapi.World, newPos, EnumReplaceMode.ReplaceAllNoAir, true);
            }
            if (randomInt == 5)
            {
                schem = "ndl-purpleheart5";
                var schematicLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schem}.json");
                IAsset schematicAsset = null;
                if (sapi.Side == EnumAppSide.Server)
                {
                    schematicAsset = sapi.Assets.Get(schematicLocation);
                }

                if (schematicAsset == null)
                {
                    return;
                }

                BlockSchematicPartial schematic = schematicAsset.ToObject<BlockSchematicPartial>();
                if (schematic == null)
                {
                    sapi.World.Logger.Warning("NDL-ExpandedGrowth: Could not load schematic {0}", new object[] { schem });
                    return;
                }

               
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                
                var newPos = Pos.Copy();
                newPos.X += -16;
                newPos.Z += -17;
                schematic.Place(sapi.World.BlockAccessor, sapi.World, newPos, EnumReplaceMode.ReplaceAllNoAir, true);
            }

        }

        /// <summary>
        /// Takes soilType from the block entity at Pos before calling the base, so it is already
        /// held afterwards. On the server it then spawns one purpleheart seed and, if the soil code
        /// resolves to a block, one of that block, both at the block centre (+0.5 on each axis).
        /// </summary>
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            string soilTypeLocal = null;

            if (Api.Side == EnumAppSide.Server)
            {
                var sapling = Api.World.BlockAccessor.GetBlockEntity(Pos) as purpleheartsaplingsacked;
                if (sapling != null)
                {
                    soilTypeLocal = sapling.soilType;
                }
            }

            base.OnBlockBroken(byPlayer);

            if (Api.Side == EnumAppSide.Server)
            {

                var a = Api.World.GetItem(new AssetLocation("treeseed-purpleheart"));
                if (a != null)
                {
                    Api.World.SpawnItemEntity(new ItemStack(a, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                }

                if (soilTypeLocal != null)
                {
                    // **Drop soil item**
                    var soilBlock = Api.World.GetBlock(new AssetLocation(soilTypeLocal));
                    if (soilBlock != null)
                    {
                        Api.World.SpawnItemEntity(new ItemStack(soilBlock, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                    }
                }
            }

        }

        /// <summary>
        /// Reads the current (NowValues) temperature at the entity's own Pos and returns true only
        /// within 17..50 C inclusive, e.g. 16.9 fails and 17.0 passes.
        /// </summary>
        private bool IsTempCheck(BlockPos pos)
        {
            var position = Pos; // Store position in a variable
            Api.World.BlockAccessor.GetClimateAt(position, EnumGetClimateMode.WorldGenValues);

            var temp = Api.World.BlockAccessor.GetClimateAt(position, EnumGetClimateMode.NowValues).Temperature;

            if (temp >= minTempC && temp <= maxTempC)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

    }
}
