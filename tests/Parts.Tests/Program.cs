using GameApi.Host;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Parts.Tests
{
    /// <summary>Runs a class's tests in the order of their names.</summary>
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase => testCases.OrderBy(t => t.TestMethod.Method.Name);
    }

    /// <summary>The program booted once, as host/ boots it: every part in mods/, one player joined.</summary>
    public static class Program
    {
        private static readonly Lazy<GameHost> host = new(Boot);

        public static GameHost Host => host.Value;
        public static string DataPath { get; } = Path.Combine(Path.GetTempPath(), "parts-tests-" + Guid.NewGuid().ToString("N"));

        private static GameHost Boot()
        {
            // The client's own data folder (exports and the like) lies in the test's data folder too.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(DataPath, "config")).FullName);
            var booted = new GameHost(Path.Combine(AppContext.BaseDirectory, "mods"), DataPath);
            // The world's grid recipes are the host's content, present before AssetsFinalize.
            booted.AssetsLoading += api => api.World.GridRecipes.AddRange(new[]
            {
                new GridRecipe { Output = new CraftingRecipeIngredient { Code = new AssetLocation("hide-scraped-huge") } },
                new GridRecipe { Output = new CraftingRecipeIngredient { Code = new AssetLocation("knife-flint") } },
            });
            // A casket registered in an earlier session of this world.
            Directory.CreateDirectory(Path.Combine(DataPath, "world"));
            File.WriteAllText(Path.Combine(DataPath, "world", "quatebex-caskets.json"), "[{\"X\":-900,\"Y\":5,\"Z\":-900}]");
            // A beehive config of an older version, with the settings it used to have.
            Directory.CreateDirectory(Path.Combine(DataPath, "ModConfig"));
            File.WriteAllText(Path.Combine(DataPath, "ModConfig", "NorneRex.json"), "{ \"CropBonus\": \"Speed\", \"MinTemperatureGrowth\": 3, \"MaxBeePopulation\": 40000 }");
            booted.Start();
            booted.JoinPlayer("tester");
            return booted;
        }

        /// <summary>Places a block of the host's content in the server world, registering it on both sides on first use.</summary>
        public static Block Place(string code, BlockPos pos, EnumBlockMaterial material = EnumBlockMaterial.Stone, string attributes = null)
        {
            Block block = null;
            foreach (var world in new[] { Host.Client.World, Host.Server.World })
            {
                block = world.GetBlock(new AssetLocation(code)) ?? world.Register(new Block
                {
                    Code = new AssetLocation(code),
                    BlockMaterial = material,
                    Attributes = attributes == null ? null : new JsonObject(JToken.Parse(attributes))
                });
            }
            Host.Server.World.BlockAccessor.SetBlock(block.Id, pos);
            return block;
        }

        /// <summary>An item of the host's content, registered on both sides on first use.</summary>
        public static Item Item(string code)
        {
            Item item = null;
            foreach (var world in new[] { Host.Client.World, Host.Server.World })
            {
                item = world.GetItem(new AssetLocation(code)) ?? world.Register(new Item { Code = new AssetLocation(code) });
            }
            return item;
        }

        /// <summary>Puts a stack of the item in the joined player's active hotbar slot.</summary>
        public static ItemSlot Hold(string code)
        {
            var slot = Host.Player.InventoryManager.ActiveHotbarSlot;
            slot.Itemstack = new ItemStack(Item(code));
            return slot;
        }

        /// <summary>The codes of the item entities dropped at a block since the test began.</summary>
        public static string[] DropsAt(BlockPos pos) => Host.Server.World.ItemEntities
            .Where(e => e.Pos.AsBlockPos.Equals(pos)).Select(e => e.Itemstack.Collectible.Code.ToString()).ToArray();
    }
}
