/*
 * A sapling block entity that counts in-game days from its first tick. Once its growth period has
 * passed and the current temperature at its position is within a fixed Celsius range, the server
 * removes the sapling and places one of three pine tree schematics around it. A one-second tick
 * drives the day count and the growth attempt. A two-second tick refreshes a text flag shown in
 * the block info. The start day, end day, elapsed days and flag are saved to and loaded from the
 * tree attributes, so growth resumes after a reload, and breaking the block drops a pine seed and
 * possibly a soil block.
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
    class pinesaplingsacked : saplingsackedbase
    {
        /// <summary>
        /// Set only when running on the server and null on the client, so the methods that use it
        /// are reached only behind a server-side check.
        /// </summary>
        private ICoreServerAPI sapi;
        /// <summary>
        /// Calendar day after which growth may happen: the start day plus the inherited growthDays.
        /// </summary>
        private double growthFinalDay;
        /// <summary>
        /// Calendar day of the first tick that saw a positive growthDays. A value of 0 means the
        /// clock has not started, and 0 is also what loads when the key is absent.
        /// </summary>
        private double growthStartDay;
        /// <summary>
        /// Whole days since the start, floored; used only for display.
        /// </summary>
        private double growthElapsedTime;
        /// <summary>
        /// Holds "True" or "False" from the last two-second check, or null before the first check
        /// or load. It is only displayed; growth calls IsTempCheck itself.
        /// </summary>
        private string growthTemp;
        /// <summary>
        /// Static, so all pine saplings share one generator for picking a schematic.
        /// </summary>
        private static readonly System.Random random = new System.Random();

        /// <summary>
        /// Inclusive Celsius bounds that the current temperature is tested against.
        /// </summary>
        private const double minTempC = -28;
        private const double maxTempC = 25;

        /// <summary>
        /// Fahrenheit values used only in the info text: -28 C is -18.4 F, shown as -18, and 25 C
        /// is exactly 77 F.
        /// </summary>
        private const double minTempF = -18;
        private const double maxTempF = 77;
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // The cast yields null on the client, which is why sapi is only used on the server
            // path.
            sapi = api as ICoreServerAPI;
            RegisterGameTickListener(onGameTick, 1000);
            RegisterGameTickListener(RequirementTickCheck, 2000);
        }

        /// <summary>
        /// Overrides without calling the base, so no placement logic runs here.
        /// </summary>
        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
        }

        public pinesaplingsacked()
        {
        }

        /// <summary>
        /// Lets a caller supply the server API directly; Initialize later reassigns it from the API
        /// it is given.
        /// </summary>
        public pinesaplingsacked(ICoreServerAPI sapi) : base()
        {
            this.sapi = sapi;
        }

        /// <summary>
        /// Missing keys load as 0 or null, so a fresh sapling is treated as not yet started.
        /// </summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            growthFinalDay = tree.GetDouble("growthFinalDay");
            growthStartDay = tree.GetDouble("growthStartDay");
            growthElapsedTime = tree.GetDouble("growthElapsedTime");
            growthTemp = tree.GetString("growthTemp");


             // On the client, a refresh from the server marks the block dirty so it is redrawn
             // with the new state.
             if (this.Api != null && this.Api.Side == EnumAppSide.Client)
             {
                 this.Api.World.BlockAccessor.MarkBlockDirty(this.Pos);
    
             }
        }
        /// <summary>
        /// Must write the same four keys that FromTreeAttributes reads, or the growth clock
        /// restarts after a reload.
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
            dsc.AppendLine("Sapling: Pine");
            // Shows elapsed whole days over the target, e.g. "2/3".
            dsc.AppendLine("Growth Stage: " + growthElapsedTime + "/" + growthDays);
            dsc.AppendLine("Temp Range: " + minTempC + "C (" + minTempF + "F) - " + maxTempC + "C (" + maxTempF + "F)");
            dsc.AppendLine("Growable Temp: " + growthTemp);
            dsc.AppendLine("Soil: " + soilTypeFinal);
        }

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
            // Starts the clock on the first tick and marks the entity dirty so the start and end
            // days get saved. Example: TotalDays 100.25 and growthDays 3 give a final day of
            // 103.25. At 102.9 the elapsed value is floor(2.65) = 2, and at 103.3 growth is
            // attempted.
            if (growthDays > 0 && growthStartDay == 0)
            {
                growthStartDay = Api.World.Calendar.TotalDays;
                growthFinalDay = growthStartDay + growthDays;
                MarkDirty();
            }

            growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);

            bool tempCheck = IsTempCheck(Pos);

            // The side test comes first, so the chunk check, which uses sapi, never runs on the
            // client. If chunks are missing or the temperature is out of range, nothing changes
            // and the next tick tries again.
            if (Api.Side == EnumAppSide.Server && growthFinalDay < Api.World.Calendar.TotalDays && AreSurroundingChunksLoaded(Pos))
            {
                if (tempCheck)
                {
                    DoGrow();
                }
            }
        }
        /// <summary>
        /// Returns false if any chunk in the 3x3 ring around the position's chunk, at the same
        /// chunk height, is null. Example: X=70 and Z=40 give chunk 2 and chunk 1, so X chunks 1..3
        /// and Z chunks 0..2 are checked.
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
        /// Throws if the server API chain is missing. Otherwise it picks 1, 2 or 3 (the upper bound
        /// of Next is exclusive) and places the matching schematic.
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


            int randomInt = random.Next(1, 4);
            string schem = "";


            if (randomInt == 1)
            {
                schem = "ndl-pine1";
                var schematicLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schem}.json");
                IAsset schematicAsset = null;
                if (sapi.Side == EnumAppSide.Server)
                {
                    schematicAsset = sapi.Assets.Get(schematicLocation);
                }

                // A missing asset returns before anything changes, so the sapling stays and a
                // later tick retries with a new random pick.
                if (schematicAsset == null)
                {
                    return;
                }

                BlockSchematicPartial schematic = schematicAsset.ToObject<BlockSchematicPartial>();
                if (schematic == null)
                {
                    sapi.World.Logger.Warning("Could not load schematic {0}", new object[] { schem });
                    return;
                }

                
                // Removes the sapling block (block id 0) before the tree is written.
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                
                // Moves a copy of Pos by per-schematic X/Z offsets; Y and Pos itself are
                // unchanged.
                var newPos = Pos.Copy();
                newPos.X += -14;
                newPos.Z += -12;
                // ReplaceAllNoAir writes the schematic's non-air blocks and leaves world blocks
                // wherever the schematic holds air.
                schematic.Place(sapi.World.BlockAccessor, sapi.World, newPos, EnumReplaceMode.ReplaceAllNoAir, true);
            }
            else if (randomInt == 2)
            {
                schem = "ndl-pine2";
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
                newPos.X += -10;
                newPos.Z += -11;
                schematic.Place(sapi.World.BlockAccessor, sapi.World, newPos, EnumReplaceMode.ReplaceAllNoAir, true);
            }


            else if (randomInt == 3)
            {
                schem = "ndl-pine3";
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
                newPos.X += -13;
                newPos.Z += -11;
                schematic.Place(sapi.World.BlockAccessor, sapi.World, newPos, EnumReplaceMode.ReplaceAllNoAir, true);
            }

        }

        /// <summary>
        /// Reads soilType from the block entity at Pos before base.OnBlockBroken runs, so the value
        /// is already held afterwards. Then, on the server, it drops one pine seed and, if that
        /// soil code resolves to a block, one of that block, both at the block centre.
        /// </summary>
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            string soilTypeLocal = null;

            if (Api.Side == EnumAppSide.Server)
            {
                var sapling = Api.World.BlockAccessor.GetBlockEntity(Pos) as pinesaplingsacked;
                if (sapling != null)
                {
                    soilTypeLocal = sapling.soilType;
                }
            }

            base.OnBlockBroken(byPlayer);

            if (Api.Side == EnumAppSide.Server)
            {

                var a = Api.World.GetItem(new AssetLocation("treeseed-pine"));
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
        /// when it lies within -28..25 C inclusive, e.g. 25.0 passes and 25.1 fails.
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
