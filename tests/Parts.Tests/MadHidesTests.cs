/*
 * Checks that on both the server and the client the huge scraped-hide grid recipe is disabled and
 * hidden from the created-by list, while the flint knife recipe, used as a control, stays enabled
 * and shown.
 */
using Xunit;

namespace Parts.Tests
{
    public class MadHidesTests
    {
        [Fact]
        public void ScrapedHideGridRecipesAreDisabledAndHiddenOnBothSides()
        {
            foreach (var api in Program.Host.Sides)
            {
                // Single also checks that each side holds exactly one recipe with this output.
                var hide = api.World.GridRecipes.Single(r => r.Output.Code.Path == "hide-scraped-huge");
                var knife = api.World.GridRecipes.Single(r => r.Output.Code.Path == "knife-flint");
                Assert.False(hide.Enabled);
                Assert.False(hide.ShowInCreatedBy);
                Assert.True(knife.Enabled);
                Assert.True(knife.ShowInCreatedBy);
            }
        }
    }
}
