/*
 * Runs a sacked King Crimson Maple sapling that turns into one of three tree schematics once its
 * growth time has passed and the local temperature is in range. Initialize starts two timers. A
 * one-second tick records the start and final growth days on its first run, updates the elapsed
 * day count and, on the server, calls DoGrow when the final day has passed, the surrounding chunks
 * are loaded and the temperature fits. A two-second tick only refreshes the "True"/"False"
 * temperature text shown in the block info. The timing values and that text are saved through tree
 * attributes, and breaking the block drops a crimson king maple seed plus the soil block recorded
 * for it.
 */
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;

namespace dorvetro.src.treegrowth.sackedsaplings
{
    // I could aach this to the sackedsaplings base class. but I think its cleaner to do it this way.
    internal class crimsonsaplingsacked : saplingsackedbase
    {
        /// <summary>
        /// Set in Initialize by casting, so it stays null on the client. Its users, DoGrow and
        /// AreSurroundingChunksLoaded, are reached only from the server branch of onGameTick.
        /// </summary>
        ICoreServerAPI sapi;
        /// <summary>
        /// Holds "True" or "False" after the first requirement check and null before it. A null
        /// value prints as empty in the block info.
        /// </summary>
        private string growthTemp = null; // Tracks temperature requirement status

        // Growth temperature constants
        private const double minTempC = -2;
        /// <summary>
        /// The Celsius bounds are inclusive. IsTempCheck below writes -2 and 19 as literals, so
        /// changing the range means editing both places.
        /// </summary>
        private const double maxTempC = 19;
        /// <summary>
        /// The Fahrenheit values appear only in GetBlockInfo.
        /// </summary>
        private const double minTempF = 28; // Equivalent to -2C
        private const double maxTempF = 66; // Equivalent to 19C

        /// <summary>
        /// It is static, so all crimson saplings share one generator for picking a schematic
        /// variant.
        /// </summary>
        private static readonly Random random = new Random();
        /// <summary>
        /// Whole days since growthStartDay, recomputed every tick and used for display.
        /// </summary>
        public double growthElapsedTime = 0;
        /// <summary>
        /// Zero means growth timing has not started; onGameTick replaces it with the current total
        /// days on the first tick where growthDays is positive.
        /// </summary>
        public double growthStartDay = 0;
        /// <summary>
        /// The start day plus growthDays; the tree may grow on any server tick after this day.
        /// </summary>
        public double growthFinalDay = 0;
        public override void Initialize(ICoreAPI api)
        {
            

            base.Initialize(api);
            sapi = api as ICoreServerAPI;
            // Both listeners run on client and server; onGameTick limits the growth decision
            // itself to the server.
            RegisterGameTickListener(onGameTick, 1000);
            // Every two seconds this refreshes only the displayed temperature flag. onGameTick
            // calls IsTempCheck directly and does not read that flag.
            RegisterGameTickListener(RequirementTickCheck, 2000);
        }

        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            // Leave this empty to prevent the DirtyPos logic from being invoked
        }

        /// <summary>
        /// Parameterless constructor used when the game creates the block entity from its
        /// registered class.
        /// </summary>
        public crimsonsaplingsacked()
        {
        }

        /// <summary>
        /// Presets sapi; Initialize still overwrites it with the cast of the api it receives.
        /// </summary>
        public crimsonsaplingsacked(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Missing keys default to 0, so an entity loaded without timing data restarts its
            // growth clock on the next tick.
            growthFinalDay = tree.GetDouble("growthFinalDay", 0);
            growthStartDay = tree.GetDouble("growthStartDay", 0);
            growthElapsedTime = tree.GetDouble("growthElapsedTime", 0);
            growthTemp = tree.GetString("growthTemp", null);
            // On the client the block is redrawn after new data arrives. Api can be null if
            // attributes load before Initialize, hence the null check.
            if (Api != null && Api.Side == EnumAppSide.Client)
            {
                Api.World.BlockAccessor.MarkBlockDirty(Pos);
            }
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // These keys must match FromTreeAttributes exactly for the values to survive saving
            // and syncing.
            tree.SetDouble("growthFinalDay", growthFinalDay);
            tree.SetDouble("growthStartDay", growthStartDay);
            tree.SetDouble("growthElapsedTime", growthElapsedTime);
            tree.SetString("growthTemp", growthTemp);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine("Sapling: King Crimson Maple");
            // Shows whole elapsed days against the required days; for example, three days into a
            // five-day growth it prints "3/5".
            dsc.AppendLine("Growth Stage: " + growthElapsedTime + "/" + growthDays);
            dsc.AppendLine("Temp Range: " + minTempC + "C (" + minTempF + "F) - " + maxTempC + "C (" + maxTempF + "F)");
            dsc.AppendLine("Growable Temp: " + growthTemp);
            dsc.AppendLine("Soil: " + soilTypeFinal);
        }

        private void RequirementTickCheck(float dt)
        {
            if (IsTempCheck(Pos))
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


        // Checks if the sapling should grow and checks for requirements.
        private void onGameTick(float dt)
        {
            // The first tick with a positive growthDays records the schedule, and MarkDirty saves
            // and syncs it. Afterwards growthStartDay is non-zero, so this block is skipped,
            // including after a reload. Example: placing at total day 100.3 with growthDays 5
            // gives a final day of 105.3.
            if (growthDays > 0 && growthStartDay == 0)
            {
                growthStartDay = Api.World.Calendar.TotalDays;
                growthFinalDay = growthStartDay + growthDays;
                MarkDirty();
            }

            // Floors the days since the start; for example, a start of 100.3 and a current day of
            // 103.9 give 3.
            growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);

            bool IsTemp = IsTempCheck(Pos);

            // Only the server places the tree; on the client this tick just keeps the display
            // values current.
            if (Api.Side == EnumAppSide.Server)
            {
                // All three conditions must hold at once. If any of them fails, the check repeats
                // on the next one-second tick.
                if (growthFinalDay < Api.World.Calendar.TotalDays && AreSurroundingChunksLoaded(Pos))
                {
                    if (IsTemp == true)
                    {
                        DoGrow();
                    }
                }
            }
        }


        /// <summary>
        /// Returns false as soon as any of the nine chunks is missing: the chunk holding the block
        /// and its eight horizontal neighbours at the same chunk height. Example: with a chunk size
        /// of 32, a block at X 70, Z 100 lies in chunk column 2, 3, so chunk X 1 to 3 and chunk Z 2
        /// to 4 are checked.
        /// </summary>
        private bool AreSurroundingChunksLoaded(BlockPos centerPos)
        {
            int chunkSize = GlobalConstants.ChunkSize; // Should be 32
            int cx = centerPos.X / chunkSize;
            // Only the sapling's own vertical chunk layer is checked; chunks above and below are
            // not.
            int cy = centerPos.Y / chunkSize;
            int cz = centerPos.Z / chunkSize;

            // Check the 3x3 horizontal grid of chunks
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    int chunkX = cx + dx;
                    int chunkZ = cz + dz;

                    if (sapi.World.BlockAccessor.GetChunk(chunkX, cy, chunkZ) == null)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private void DoGrow()
        {
            // These guards turn a missing server context into an exception with a readable
            // message. On the normal path DoGrow is reached only from the server branch, where
            // sapi has been set.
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

            // The upper bound is exclusive, so number is 1, 2 or 3 and exactly one branch below
            // runs.
            int number = random.Next(1, 4);
            string fileName = "";
            if (number == 1)
            {
                fileName = "seltetia-kingcrimson-1";
                AssetLocation loc = new AssetLocation("dorvetro:worldgen/schematics/" + fileName + ".json");

                IAsset asset = null;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset = sapi.Assets.Get(loc);
                }

                // A missing asset returns without touching the sapling, so it stays in place.
                // onGameTick then retries every second and rolls a new variant each time.
                if (asset == null)
                {
                    return;
                }

                // null = no custom json deserialization properties
                BlockSchematicPartial tree = asset.ToObject<BlockSchematicPartial>(null);

                if (tree == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", fileName);
                    return;
                }
                // Sets the sapling's position to air (block id 0) before placing, because
                // ReplaceOnlyAir would otherwise leave the sapling block wherever the schematic
                // has a block there.
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                BlockPos schematicPos = Pos.Copy();
                // Moves the placement origin 13 blocks toward negative X and 12 toward negative Z
                // from the sapling. Y is unchanged, so the schematic starts at the sapling's
                // height. These offsets follow this schematic's layout and must change with it.
                schematicPos.X = schematicPos.X + -13;
                schematicPos.Z = schematicPos.Z + -12;

                // ReplaceOnlyAir writes tree blocks only into air and leaves existing terrain and
                // structures in place.
                tree.Place(sapi.World.BlockAccessor, sapi.World, schematicPos, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            if (number == 2)
            {
                fileName = "seltetia-kingcrimson-2";
                AssetLocation loc = new AssetLocation("dorvetro:worldgen/schematics/" + fileName + ".json");

                IAsset asset = null;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset = sapi.Assets.Get(loc);
                }

                if (asset == null)
                {
                    return;
                }

                // null = no custom json deserialization properties
                BlockSchematicPartial tree = asset.ToObject<BlockSchematicPartial>(null);

                if (tree == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", fileName);
                    return;
                }
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                BlockPos schematicPos = Pos.Copy();
                // Variants 2 and 3 use the same offsets: -11 on X and -13 on Z.
                schematicPos.X = schematicPos.X + -11;
                schematicPos.Z = schematicPos.Z + -13;

                tree.Place(sapi.World.BlockAccessor, sapi.World, schematicPos, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            if (number == 3)
            {
                fileName = "seltetia-kingcrimson-3";
                AssetLocation loc = new AssetLocation("dorvetro:worldgen/schematics/" + fileName + ".json");

                IAsset asset = null;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset = sapi.Assets.Get(loc);
                }

                if (asset == null)
                {
                    return;
                }

                // null = no custom json deserialization properties
                BlockSchematicPartial tree = asset.ToObject<BlockSchematicPartial>(null);

                if (tree == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", fileName);
                    return;
                }
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                BlockPos schematicPos = Pos.Copy();
                schematicPos.X = schematicPos.X + -11;
                schematicPos.Z = schematicPos.Z + -13;

                tree.Place(sapi.World.BlockAccessor, sapi.World, schematicPos, EnumReplaceMode.ReplaceOnlyAir, true);
            }
        }

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            // Get soil type before block is destroyed
            string soilCode = null;
            if (Api.Side == EnumAppSide.Server)
            {
                // The soil code is copied into a local before base.OnBlockBroken runs, so the soil
                // drop below does not depend on entity state after that call.
                var be = Api.World.BlockAccessor.GetBlockEntity(Pos) as crimsonsaplingsacked;
                if (be != null)
                {
                    soilCode = be.soilType;
                }
            }

            // Call the base method after extracting soil
            base.OnBlockBroken(byPlayer);

            // Drops happen only on the server and spawn at the block's centre, offset 0.5 on each
            // axis.
            if (Api.Side == EnumAppSide.Server)
            {
                // Get the sapling seed
                Item item = Api.World.GetItem(new AssetLocation("treeseed-crimsonkingmaple"));
                // If the seed code does not resolve to an item, no seed drops and no error is
                // raised.
                if (item != null)
                {
                    Api.World.SpawnItemEntity(new ItemStack(item, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5), null);
                }

                // Return stored soil block
                if (soilCode != null)
                {
                    // The stored code is used as a full asset location; if it resolves to no
                    // block, nothing drops.
                    Block storedSoil = Api.World.GetBlock(new AssetLocation(soilCode));
                    if (storedSoil != null)
                    {
                        Api.World.SpawnItemEntity(new ItemStack(storedSoil, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5), null);
                    }
                }
            }
        }


        private bool IsTempCheck(BlockPos pos)
        {
            Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.WorldGenValues);
            // NowValues gives the current temperature in Celsius at the sapling. The comparison is
            // inclusive, so 19.0 passes and 19.5 fails.
            ClimateCondition climate = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues);
            float Temp = climate.Temperature;

            // Temperature is in Celsius
            if (Temp >= -2 && Temp <= 19)
                return true;
            else
                return false;
        }
    }
}
