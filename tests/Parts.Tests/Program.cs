using GameApi.Host;
using Vintagestory.API.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Parts.Tests
{
    /// <summary>The program booted once, as host/ boots it: every part in mods/, one player joined.</summary>
    public static class Program
    {
        private static readonly Lazy<GameHost> host = new(Boot);

        public static GameHost Host => host.Value;
        public static string DataPath { get; } = Path.Combine(Path.GetTempPath(), "parts-tests-" + Guid.NewGuid().ToString("N"));

        private static GameHost Boot()
        {
            var booted = new GameHost(Path.Combine(AppContext.BaseDirectory, "mods"), DataPath);
            // The world's grid recipes are the host's content, present before AssetsFinalize.
            booted.AssetsLoading += api => api.World.GridRecipes.AddRange(new[]
            {
                new GridRecipe { Output = new CraftingRecipeIngredient { Code = new AssetLocation("hide-scraped-huge") } },
                new GridRecipe { Output = new CraftingRecipeIngredient { Code = new AssetLocation("knife-flint") } },
            });
            booted.Start();
            booted.JoinPlayer("tester");
            return booted;
        }
    }
}
