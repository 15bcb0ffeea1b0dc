/*
 * Checks that the zalmevik mod system, with mod id "zalmevik", is loaded on every side of the
 * host.
 */
using Vintagestory.API.Common;
using Xunit;

namespace Parts.Tests
{
    public class ZalmevikTests
    {
        [Fact]
        public void EmptyModSystemIsFoundAndStartedOnBothSides()
        {
            foreach (var api in Program.Host.Sides)
            {
                Assert.Contains(api.ModLoader.Systems, s => s is zalmevik.zalmevikModSystem && s.Mod.Info.ModID == "zalmevik");
            }
        }
    }
}
