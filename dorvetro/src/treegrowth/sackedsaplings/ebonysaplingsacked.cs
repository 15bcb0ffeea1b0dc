/*
 * Runs a sacked ebony sapling that grows into one of five tree schematics once its growth time has
 * passed and the current temperature is between 18 and 50 Celsius. Initialize starts a one-second
 * tick and a two-second tick. The one-second tick records the start and final growth days on its
 * first run, keeps the elapsed day count current and, on the server, calls DoGrow when the final
 * day has passed, the surrounding chunks are loaded and the temperature fits. The two-second tick
 * only refreshes the "True"/"False" text shown in the block info. Timing and that text are
 * persisted through tree attributes, and breaking the block drops an ebony seed plus the soil
 * block recorded for it.
 */
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;

namespace dorvetro.src.treegrowth.sackedsaplings
{
    // I could aach this to the sackedsaplings base class. but I think its cleaner to do it this way.
    internal class ebonysaplingsacked : saplingsackedbase
    {
        /// <summary>
        /// Set in Initialize by casting the api, so it stays null on the client. DoGrow and
        /// AreSurroundingChunksLoaded use it, and both are reached only from the server branch of
        /// onGameTick.
        /// </summary>
        ICoreServerAPI sapi;
        /// <summary>
        /// The start day plus growthDays; the tree may grow on any server tick after this day.
        /// </summary>
        private double growthFinalDay;
        /// <summary>
        /// Zero means growth timing has not started; onGameTick sets it to the current total days
        /// on the first tick where growthDays is positive.
        /// </summary>
        private double growthStartDay;
        /// <summary>
        /// Whole days since growthStartDay, used only for the block info.
        /// </summary>
        private double growthElapsedTime;
        /// <summary>
        /// Holds "True" or "False" after the first requirement check and null before it, which
        /// shows as an empty value.
        /// </summary>
        private string growthTemp = null; // Tracks temperature requirement status

        // Growth temperature constants
        private const double minTempC = 18;
        /// <summary>
        /// The Celsius bounds are inclusive and are read directly by IsTempCheck, so changing them
        /// changes both the check and the display.
        /// </summary>
        private const double maxTempC = 50;
        /// <summary>
        /// The Fahrenheit values appear only in GetBlockInfo.
        /// </summary>
        private const double minTempF = 64; // Equivalent to 18C
        private const double maxTempF = 122; // Equivalent to 50C

        /// <summary>
        /// It is static, so all ebony saplings share one generator for choosing a schematic.
        /// </summary>
        private static readonly Random random = new Random();

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            sapi = api as ICoreServerAPI;
            // Both listeners run on client and server; onGameTick itself restricts growth to the
            // server.
            RegisterGameTickListener(onGameTick, 1000);
            // Refreshes only the displayed temperature flag. onGameTick calls IsTempCheck directly
            // and does not read the flag.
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
        public ebonysaplingsacked()
        {
        }
        /// <summary>
        /// Presets sapi; Initialize still replaces it with the cast of the api it is given.
        /// </summary>
        public ebonysaplingsacked(ICoreServerAPI sapi)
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
            // On the client the block is redrawn after synced data arrives. Api may be null if
            // attributes load before Initialize, hence the check.
            if (Api != null && Api.Side == EnumAppSide.Client)
            {
                Api.World.BlockAccessor.MarkBlockDirty(Pos);
            }
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // These keys must match FromTreeAttributes exactly, or the values are lost on save and
            // sync.
            tree.SetDouble("growthFinalDay", growthFinalDay);
            tree.SetDouble("growthStartDay", growthStartDay);
            tree.SetDouble("growthElapsedTime", growthElapsedTime);
            tree.SetString("growthTemp", growthTemp);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine("Sapling: Ebony");
            // Prints whole elapsed days against the required days; for example, "2/4" two days
            // into a four-day growth.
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
            // and syncs it. Once growthStartDay is non-zero this block is skipped, including after
            // a reload. Example: a start at total day 40.6 with growthDays 4 gives a final day of
            // 44.6.
            if (growthDays > 0 && growthStartDay == 0)
            {
                growthStartDay = Api.World.Calendar.TotalDays;
                growthFinalDay = growthStartDay + growthDays;
                MarkDirty();
            }

            // Floors the days since the start; for example, a start of 40.6 and a current day of
            // 42.1 give 1.
            growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);

            bool IsTemp = IsTempCheck(Pos);

            // Only the server places the tree; on the client this tick just updates the display
            // values.
            if (Api.Side == EnumAppSide.Server)
            {
                // Growth needs the final day to have passed, all nine chunks loaded and the
                // temperature in range. If any of these fails, the check repeats on the next
                // one-second tick.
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
        /// Returns false at the first missing chunk among the nine: the block's own chunk and its
        /// eight horizontal neighbours at the same chunk height. Example: with a chunk size of 32,
        /// a block at X 70, Z 100 lies in chunk column 2, 3, so chunks X 1 to 3 and Z 2 to 4 are
        /// checked.
        /// </summary>
        private bool AreSurroundingChunksLoaded(BlockPos centerPos)
        {
            int chunkSize = GlobalConstants.ChunkSize; // Should be 32
            int cx = centerPos.X / chunkSize;
            // Only the sapling's own vertical chunk layer is checked; chunks above and below are
            // ignored.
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
            // message. On the normal path DoGrow runs only from the server branch, where sapi is
            // set.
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

            // The upper bound is exclusive, so number falls in 1 to 5 and exactly one of the five
            // branches runs.
            int number = random.Next(1, 6);
            string fileName = "";
            if (number == 1)
            {
                fileName = "seltetia-ebony1";
                AssetLocation loc = new AssetLocation("dorvetro:worldgen/schematics/" + fileName + ".json");

                IAsset asset = null;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset = sapi.Assets.Get(loc);
                }

                // A missing asset returns without touching the sapling, so it stays and onGameTick
                // tries again next second with a freshly rolled variant.
                if (asset == null)
                {
                    return;
                }

                // null = no custom json deserialization properties
                BlockSchematicPartial tree = asset.ToObject<BlockSchematicPartial>(null);

                // If the asset cannot be read as a schematic, a warning is logged and the sapling
                // stays in place for the next attempt.
                if (tree == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", fileName);
                    return;
                }
                // Sets the sapling's position to air (block id 0) first, because ReplaceOnlyAir
                // would otherwise keep the sapling block wherever the schematic places a block
                // there.
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                BlockPos schematicPos = Pos.Copy();
                // Moves the placement origin 12 blocks toward negative X and 12 toward negative Z,
                // with Y unchanged, so the schematic starts at the sapling's height. The offsets
                // follow this schematic's layout and must be updated with it.
                schematicPos.X = schematicPos.X + -12;
                schematicPos.Z = schematicPos.Z + -12;

                // ReplaceOnlyAir writes tree blocks only into air and leaves existing terrain and
                // structures as they are.
                tree.Place(sapi.World.BlockAccessor, sapi.World, schematicPos, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            if (number == 2)
            {
                fileName = "seltetia-ebony2";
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
                // Variants 1 to 4 all use -12 on both X and Z.
                schematicPos.X = schematicPos.X + -12;
                schematicPos.Z = schematicPos.Z + -12;

                tree.Place(sapi.World.BlockAccessor, sapi.World, schematicPos, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            if (number == 3)
            {
                fileName = "seltetia-ebony3";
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
                schematicPos.X = schematicPos.X + -12;
                schematicPos.Z = schematicPos.Z + -12;

                tree.Place(sapi.World.BlockAccessor, sapi.World, schematicPos, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            if (number == 4)
            {
                fileName = "seltetia-ebony4";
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
                schematicPos.X = schematicPos.X + -12;
                schematicPos.Z = schematicPos.Z + -12;

                tree.Place(sapi.World.BlockAccessor, sapi.World, schematicPos, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            if (number == 5)
            {
                fileName = "seltetia-ebony5";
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
                schematicPos.X = schematicPos.X + -12;
                // Only variant 5 differs: it shifts 11 toward negative Z instead of 12.
                schematicPos.Z = schematicPos.Z + -11;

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
                var be = Api.World.BlockAccessor.GetBlockEntity(Pos) as ebonysaplingsacked;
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
                Item item = Api.World.GetItem(new AssetLocation("treeseed-ebony"));
                // If "treeseed-ebony" does not resolve to an item, no seed drops and nothing is
                // logged.
                if (item != null)
                {
                    Api.World.SpawnItemEntity(new ItemStack(item, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5), null);
                }

                // Return stored soil block
                if (soilCode != null)
                {
                    // The stored code is used as a full asset location; a code that matches no
                    // block drops nothing.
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
            // Get climate values
            Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.WorldGenValues);
            // NowValues gives the current temperature in Celsius at the sapling. The inclusive
            // bounds mean 18.0 passes and 17.9 fails.
            ClimateCondition climate = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues);
            float Temp = climate.Temperature;

            // Check in °C
            if (Temp >= minTempC && Temp <= maxTempC)
                return true;
            else
                return false;
        }
    }
}
