/*
 * Checks the sacked saplings against the server world of one shared host. Block and block-entity
 * classes must be registered under the mod id. Planting a tree seed into a burlap sack must turn
 * it into a sapling that remembers its soil. The sapling must grow into a tree of its species once
 * due, but only at a suitable temperature and only when the neighbouring column is loaded. Each
 * test uses its own x position so plantings stay apart, and every temperature change is set back
 * to 15 in a finally block.
 */
using System.Text;
using GameApi.Host;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;

namespace Parts.Tests
{
    public class DorvetroTests
    {
        /// <summary>
        /// Every placement, lookup and interaction in these tests goes through the server world and
        /// its block accessor.
        /// </summary>
        private static World World => Program.Host.Server.World;
        private static BlockAccessor Ba => World.BlockAccessor;

        /// <summary>A sack of soil on rock at pos, with a seed of the species planted in it as the player does.</summary>
        private static BlockEntity Plant(BlockPos pos, string seed)
        {
            var host = Program.Host;
            // The soil block goes to a fixed spot away from pos, and rock goes directly under pos;
            // the sack itself is set at pos.
            Program.Place("soil-medium-normal", new BlockPos(0, 210, 0));
            Program.Place("rock-granite", pos.DownCopy());
            Ba.SetBlock(World.GetBlock(new AssetLocation("dorvetro:burlapsack")).Id, pos);
            Program.Item(seed);
            // Two seeds are held so that planting, which uses up one, can be checked by the single
            // seed left in the hand.
            Program.Hold(seed).Itemstack.StackSize = 2;
            // The interaction must report success, and the block entity read afterwards is the
            // sapling that took the sack's place.
            Assert.True(Ba.GetBlock(pos).OnBlockInteractStart(World, host.Player, new BlockSelection { Position = pos }));
            return Ba.GetBlockEntity(pos);
        }

        /// <summary>
        /// Collects the text the sapling gives as block info for the host player, so that tests can
        /// compare it whole or by its ending.
        /// </summary>
        private static string Info(BlockEntity sapling)
        {
            var text = new StringBuilder();
            sapling.GetBlockInfo(Program.Host.Player, text);
            return text.ToString();
        }

        [Fact]
        public void ClassesAreRegisteredUnderTheModIdOnBothSides()
        {
            var host = Program.Host;
            foreach (var species in new[] { "oak", "walnut", "redwood", "kapok" })
            {
                // The block names its entity class with the "dorvetro." prefix, while the
                // registered class's type name is the bare code, such as "oaksaplingsacked" for
                // oak.
                Assert.Equal($"dorvetro.{species}saplingsacked", World.GetBlock(new AssetLocation($"dorvetro:{species}saplingsacked")).EntityClass);
                Assert.Equal($"{species}saplingsacked", host.Classes.BlockEntities[$"dorvetro.{species}saplingsacked"].Name);
            }
            Assert.Equal("burlapsack", host.Classes.Blocks["dorvetro.burlapsack"].Name);
            Assert.Equal("saplingsackedbase", host.Classes.BlockEntities["dorvetro.saplingsackedbase"].Name);
        }

        [Fact]
        public void PlantingASeedInASackMakesASackedSaplingThatKeepsTheSoil()
        {
            var pos = new BlockPos(1100, 11, 1100);
            var sapling = Plant(pos, "treeseed-oak");
            Assert.Equal("oaksaplingsacked", Ba.GetBlock(pos).Code.Path);
            Assert.Equal("oaksaplingsacked", sapling.GetType().Name);
            Assert.Equal(1, Program.Host.Player.InventoryManager.ActiveHotbarSlot.Itemstack.StackSize);
            // The soil remembered at planting shows as the final line of the info text.
            Assert.EndsWith("Soil: game:block-soil-medium-normal\n", Info(sapling));

            var other = new BlockPos(1102, 11, 1100);
            Ba.SetBlock(World.GetBlock(new AssetLocation("dorvetro:burlapsack")).Id, other);
            // A stick is not a seed, so the interaction returns false and the sack is left
            // unchanged.
            Program.Hold("stick");
            Assert.False(Ba.GetBlock(other).OnBlockInteractStart(World, Program.Host.Player, new BlockSelection { Position = other }));
            Assert.Equal("burlapsack", Ba.GetBlock(other).Code.Path);
        }

        [Fact]
        public void TheGrowthTimerStartsOnTheFirstTickAndTheTemperatureIsCheckedEveryTwoSeconds()
        {
            var host = Program.Host;
            var sapling = Plant(new BlockPos(1110, 11, 1100), "treeseed-oak");
            // The growth timer starts on the first tick: the start day matches the calendar to two
            // decimals, and the final day lies 7 days later, matching the "0/7" stage in the info.
            host.Advance(2);
            var tree = new TreeAttribute();
            sapling.ToTreeAttributes(tree);
            Assert.Equal(World.Calendar.TotalDays, tree.GetDouble("growthStartDay"), 2);
            Assert.Equal(tree.GetDouble("growthStartDay") + 7, tree.GetDouble("growthFinalDay"), 6);
            Assert.Equal("game:soil-medium-normal", tree.GetString("soilType"));
            Assert.Equal("Sapling: Oak\nGrowth Stage: 0/7\nTemp Range: -8C (18F) - 32C (90F)\nGrowable Temp: True\nSoil: game:block-soil-medium-normal\n", Info(sapling));

            // A fresh instance of the same type, loaded from the saved tree, must write out an
            // identical tree.
            var copy = (BlockEntity)Activator.CreateInstance(sapling.GetType());
            copy.FromTreeAttributes(tree, World);
            var again = new TreeAttribute();
            copy.ToTreeAttributes(again);
            Assert.True(TreeAttribute.Same(tree, again));

            // At -20 the temperature is below the oak's -8C lower bound, and after the next
            // two-second check the info reads False.
            host.Temperature = -20;
            try
            {
                host.Advance(2);
                Assert.Contains("Growable Temp: False", Info(sapling));
            }
            finally { host.Temperature = 15; }
        }

        [Fact]
        public void ADueSaplingGrowsIntoATreeOfItsSpeciesOnlyWhenTheTemperatureSuits()
        {
            var host = Program.Host;
            foreach (var wood in new[] { "oak", "walnut" })
            {
                // Log and leaves blocks of both species are placed before planting; the grown
                // trees are later checked for these same codes.
                Program.Place($"log-grown-{wood}-ud", new BlockPos(0, 220, 0), EnumBlockMaterial.Wood);
                Program.Place($"leaves-grown-{wood}", new BlockPos(0, 221, 0), EnumBlockMaterial.Leaves);
            }
            var oak = new BlockPos(1120, 11, 1100);
            var walnut = new BlockPos(1130, 11, 1100);
            Plant(oak, "treeseed-oak");
            Plant(walnut, "treeseed-walnut");
            // One tick starts both growth timers before the clock is moved.
            host.Advance(1);

            host.Temperature = 40;
            // Moving the clock 8 days ahead (24 * 8 hours) passes the 7-day final day, yet at 40
            // degrees, above the 32C upper bound, the oak stays a sapling.
            host.StartHours += 24 * 8;
            try
            {
                host.Advance(2);
                Assert.Equal("oaksaplingsacked", Ba.GetBlock(oak).Code.Path);
            }
            finally { host.Temperature = 15; }
            // Back at 15 degrees, the next check grows both trees: a log stands where the sapling
            // was, the block entity is gone, and leaves sit two blocks up.
            host.Advance(2);
            Assert.Equal("log-grown-oak-ud", Ba.GetBlock(oak).Code.Path);
            Assert.Null(Ba.GetBlockEntity(oak));
            Assert.Equal("leaves-grown-oak", Ba.GetBlock(oak.UpCopy(2)).Code.Path);
            Assert.Equal("log-grown-walnut-ud", Ba.GetBlock(walnut).Code.Path);
        }

        [Fact]
        public void BreakingDropsTheSeedAndTheSoil()
        {
            var pos = new BlockPos(1140, 11, 1100);
            Plant(pos, "treeseed-oak");
            Ba.BreakBlock(pos, Program.Host.Player);
            // The drops are sorted before comparing, so their order does not matter: both the soil
            // and the seed come back.
            Assert.Equal(new[] { "game:soil-medium-normal", "game:treeseed-oak" }, Program.DropsAt(pos).Order());
        }

        [Fact]
        public void ADueSaplingBesideAnUnloadedColumnWaitsUntilTheColumnLoads()
        {
            var host = Program.Host;
            Program.Place("log-grown-oak-ud", new BlockPos(0, 220, 0), EnumBlockMaterial.Wood);
            Program.Place("leaves-grown-oak", new BlockPos(0, 221, 0), EnumBlockMaterial.Leaves);
            var pos = new BlockPos(1150, 11, 1100);
            Plant(pos, "treeseed-oak");
            host.Advance(1);
            // The column at x 1150 / 32 + 1 = 36, z 1100 / 32 = 34 is the one beside the sapling's
            // column 35, and while it is unloaded the due sapling does not grow.
            host.Server.WorldManager.UnloadChunkColumn(1150 / 32 + 1, 1100 / 32);
            host.StartHours += 24 * 8;
            host.Advance(2);
            Assert.Equal("oaksaplingsacked", Ba.GetBlock(pos).Code.Path);
            // Once that column loads again, the next check turns the sapling into a tree.
            host.Server.WorldManager.LoadChunkColumnPriority(1150 / 32 + 1, 1100 / 32);
            host.Advance(2);
            Assert.Equal("log-grown-oak-ud", Ba.GetBlock(pos).Code.Path);
        }
    }
}
