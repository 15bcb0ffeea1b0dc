/*
 * Grows a sacked sapling into a tree from a schematic once its growth days have passed and the
 * temperature at its position is in range. Initialize registers two listeners. The one-second tick
 * starts the timer on its first run, keeps the whole days elapsed, and on the server places a
 * randomly chosen schematic. The two-second tick refreshes the "True"/"False" text shown in the
 * block info. Each species subclass supplies only data: name, seed code, temperature ranges and
 * schematics with offsets. The timer fields are saved with the base class's growth days and soil,
 * and breaking the sapling drops its seed and its soil.
 */
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace dorvetro.src.treegrowth.sackedsaplings
{
    /// <summary>
    /// The life of a sacked sapling as the species lead it, for species given as data: the growth
    /// timer, the 2 s temperature check, growth into one of the species' schematics, the block info
    /// and the drops.
    /// </summary>
    public abstract class schematicsaplingsacked : saplingsackedbase
    {
        /// <summary>
        /// One generator, shared by every sapling of every species, picks which schematic grows.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// World day after which the tree may grow: the start day plus growthDays, e.g. 52.4 + 7 =
        /// 59.4.
        /// </summary>
        private double growthFinalDay;
        /// <summary>
        /// Zero means the timer has not started; the first game tick sets it from the calendar.
        /// </summary>
        private double growthStartDay;
        /// <summary>
        /// Whole days since the start, floored, shown as the growth stage.
        /// </summary>
        private double growthElapsedTime;
        /// <summary>
        /// Text of the last two-second temperature check; it is null until that check first runs,
        /// and it is only shown, never read for growth.
        /// </summary>
        private string growthTemp;

        protected abstract string Name { get; }
        protected abstract string Seed { get; }
        protected abstract double MinTempC { get; }
        protected abstract double MaxTempC { get; }
        /// <summary>
        /// The Fahrenheit bounds are only displayed and are not converted from the Celsius ones, so
        /// changing one pair leaves the other as it was.
        /// </summary>
        protected abstract double MinTempF { get; }
        protected abstract double MaxTempF { get; }
        /// <summary>
        /// The schematics to pick from, with the offset that puts each one's trunk on the sapling.
        /// </summary>
        protected abstract (string Name, int OffsetX, int OffsetZ)[] Schematics { get; }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // Both listeners run on client and server; only the growth step inside onGameTick is
            // limited to the server.
            RegisterGameTickListener(onGameTick, 1000);
            RegisterGameTickListener(RequirementTickCheck, 2000);
        }

        /// <summary>
        /// Empty, so a species sapling never calls the base class's MarkBlockDirty on placement.
        /// </summary>
        public override void OnBlockPlaced(ItemStack byItemStack = null) { }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Missing keys read as 0 or null, so a sapling saved without a start day restarts its
            // timer on its next tick.
            growthFinalDay = tree.GetDouble("growthFinalDay", 0);
            growthStartDay = tree.GetDouble("growthStartDay", 0);
            growthElapsedTime = tree.GetDouble("growthElapsedTime", 0);
            growthTemp = tree.GetString("growthTemp", null);
        }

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
            dsc.AppendLine("Sapling: " + Name);
            // Shows whole days elapsed over total days, e.g. "3/7".
            dsc.AppendLine("Growth Stage: " + growthElapsedTime + "/" + growthDays);
            dsc.AppendLine("Temp Range: " + MinTempC + "C (" + MinTempF + "F) - " + MaxTempC + "C (" + MaxTempF + "F)");
            dsc.AppendLine("Growable Temp: " + growthTemp);
            dsc.AppendLine("Soil: " + soilTypeFinal);
        }

        private void RequirementTickCheck(float dt)
        {
            growthTemp = IsTempCheck() ? "True" : "False";
        }

        private void onGameTick(float dt)
        {
            // Starts the timer once, on the first tick after growthDays is known.
            if (growthDays > 0 && growthStartDay == 0)
            {
                growthStartDay = Api.World.Calendar.TotalDays;
                growthFinalDay = growthStartDay + growthDays;
                MarkDirty();
            }

            // E.g. start 52.4 and now 55.9 gives Math.Floor(3.5) = 3.
            growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);
            // All four must hold at once. The final day must be strictly past, and the temperature
            // is checked again here rather than read from growthTemp. If any fails, the next
            // one-second tick tries again.
            if (Api is ICoreServerAPI sapi && growthFinalDay < Api.World.Calendar.TotalDays && AreSurroundingChunksLoaded() && IsTempCheck())
            {
                DoGrow(sapi);
            }
        }

        private bool AreSurroundingChunksLoaded()
        {
            // Checks the 3×3 chunk columns around the sapling at its own chunk height only. For
            // example, with 32-block chunks, X = 70 is chunk 2, so chunks 1 to 3 are checked.
            int chunkSize = GlobalConstants.ChunkSize;
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if (Api.World.BlockAccessor.GetChunk(Pos.X / chunkSize + dx, Pos.Y / chunkSize, Pos.Z / chunkSize + dz) == null) return false;
            return true;
        }

        private void DoGrow(ICoreServerAPI sapi)
        {
            // Picks each schematic with equal chance, together with its own offset.
            var (name, offsetX, offsetZ) = Schematics[random.Next(Schematics.Length)];
            IAsset asset = sapi.Assets.TryGet(new AssetLocation($"dorvetro:worldgen/schematics/{name}.json"));
            // A missing asset returns quietly, so the sapling stays and a new pick is made on the
            // next tick.
            if (asset == null) return;
            BlockSchematicPartial schematic = asset.ToObject<BlockSchematicPartial>();
            if (schematic == null)
            {
                sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", name);
                return;
            }
            // Clears the sapling's block first, so that with ReplaceOnlyAir the schematic can fill
            // this position as well.
            sapi.World.BlockAccessor.SetBlock(0, Pos);
            // The offset moves the schematic's origin. For example, walnut1 at (100, y, 100) is
            // placed from (92, y, 92).
            schematic.Place(sapi.World.BlockAccessor, sapi.World, Pos.AddCopy(offsetX, 0, offsetZ), EnumReplaceMode.ReplaceOnlyAir, true);
        }

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            string soil = soilType;
            base.OnBlockBroken(byPlayer);
            // Drops are spawned only on the server, so the client does not spawn a second copy.
            if (Api.Side != EnumAppSide.Server) return;

            // A code with no domain, such as "treeseed-walnut", resolves in the game domain; an
            // unknown code gives null and drops nothing.
            Item seed = Api.World.GetItem(new AssetLocation(Seed));
            if (seed != null) Api.World.SpawnItemEntity(new ItemStack(seed, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            // A sapling that was never given a soil drops no soil.
            Block soilBlock = soil == null ? null : Api.World.GetBlock(new AssetLocation(soil));
            if (soilBlock != null) Api.World.SpawnItemEntity(new ItemStack(soilBlock, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }

        private bool IsTempCheck()
        {
            float temp = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues).Temperature;
            // Both bounds are inclusive: for walnut, 29.0 °C passes and 29.5 °C does not.
            return temp >= MinTempC && temp <= MaxTempC;
        }
    }

    class walnutsaplingsacked : schematicsaplingsacked
    {
        protected override string Name => "Walnut";
        protected override string Seed => "treeseed-walnut";
        protected override double MinTempC => -6;
        protected override double MaxTempC => 29;
        protected override double MinTempF => 21;
        protected override double MaxTempF => 84;
        /// <summary>
        /// Two schematics, each picked half the time, with a larger offset for the second.
        /// </summary>
        protected override (string, int, int)[] Schematics => new[] { ("seltetia-walnut1", -8, -8), ("seltetia-walnut2", -9, -9) };
    }

    class redwoodsaplingsacked : schematicsaplingsacked
    {
        protected override string Name => "Redwood";
        protected override string Seed => "treeseed-redwood";
        protected override double MinTempC => 2;
        protected override double MaxTempC => 24;
        protected override double MinTempF => 36;
        protected override double MaxTempF => 75;
        /// <summary>
        /// Redwood has a narrower Celsius range, 2 to 24, so it grows in fewer places than walnut.
        /// </summary>
        protected override (string, int, int)[] Schematics => new[] { ("seltetia-redwood1", -10, -10), ("seltetia-redwood2", -12, -12) };
    }
}
