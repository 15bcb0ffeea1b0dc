/*
 * Checks the quenching rework by cooling a steel longsword stack through chosen temperatures and
 * then calling the quenchable behavior's quench and temper methods directly. The highest
 * temperature seen while cooling picks a band, and that band sets the power value, the duration
 * bonus and the shatter chance. Quenching and tempering each apply only once, and tempering blocks
 * a later quench.
 */
using HarmonyLib;
using ImprovedQuenching;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Parts.Tests
{
    public class ImprovedQuenchingTests
    {
        /// <summary>
        /// Both statics are shared by every test; each test builds its own stack, so no state
        /// carries over between tests.
        /// </summary>
        private static readonly Item Sword = new() { Code = new AssetLocation("blade-longsword-steel") };
        private static readonly CollectibleBehaviorQuenchable Quenchable = new(Sword);
        private static IWorldAccessor World => Program.Host.Server.World;

        /// <summary>Cools a fresh stack through the given temperatures, as the engine does each tick, then quenches it.</summary>
        private static ItemStack CoolAndQuench(bool clayCovered, params float[] temperatures)
        {
            var slot = new DummySlot(new ItemStack(Sword));
            if (clayCovered) slot.Itemstack.Attributes.SetBool("clayCovered", true);
            // Each temperature is passed in as one cooling tick, so the stored peak is the highest
            // value in the list.
            foreach (float t in temperatures) Quenchable.IsGettingCooled(World, slot, new Vec3d(), 1, t);
            Quenchable.applyQuenchedStats(World, slot.Itemstack);
            return slot.Itemstack;
        }

        [Fact]
        public void APeakAbove975QuenchesFiveTimesWithMoreShatterRiskAndOnlyOnce()
        {
            // Reads Program.Host so that its getter runs before the test touches the world.
            _ = Program.Host;
            var stack = CoolAndQuench(false, 990, 940, 600);
            // The peak of 990, 940 and 600 is kept as 990, which lies in the top band: shatter
            // chance 0.20 with power and duration 0.5.
            Assert.Equal(990f, stack.Attributes.GetFloat("improvedquenching:peakQuenchTemp"));
            Assert.Equal(0.20f, stack.Attributes.GetFloat("shatterchance"), 4);
            Assert.Equal(0.5f, Quenchable.GetPowerValue(World, stack), 4);
            Assert.Equal(0.5f, Quenchable.GetDurationBonus(World, stack), 4);
            Assert.False(stack.Attributes.HasAttribute("improvedquenching:bonusMultiplier"));

            // A second quench and a temper after quenching change neither value, and
            // temperIteration stays 0.
            Quenchable.applyQuenchedStats(World, stack);
            Quenchable.applyTemperedStats(World, stack);
            Assert.Equal(0.5f, Quenchable.GetPowerValue(World, stack), 4);
            Assert.Equal(0.5f, Quenchable.GetDurationBonus(World, stack), 4);
            Assert.Equal(0, stack.Attributes.GetInt("temperIteration"));
        }

        [Fact]
        public void LowerBandsClearTheShatterChance()
        {
            _ = Program.Host;
            var warm = CoolAndQuench(false, 950);
            // A default of 0.05 is passed, so a result of 0 shows the attribute was written as 0
            // and not merely left out.
            Assert.Equal(0f, warm.Attributes.GetFloat("shatterchance", 0.05f));
            // A peak of 950 gives power 0.25, and a peak of 900 gives 0.1.
            Assert.Equal(0.25f, Quenchable.GetPowerValue(World, warm), 4);

            var cold = CoolAndQuench(false, 900);
            Assert.Equal(0f, cold.Attributes.GetFloat("shatterchance", 0.05f));
            Assert.Equal(0.1f, Quenchable.GetPowerValue(World, cold), 4);
        }

        [Fact]
        public void ClayCoveredItemsGetTheFlatBonusScaledByTheBand()
        {
            _ = Program.Host;
            // A clay-covered stack with peak 1000 gets power 0.25 and duration 0.2, and
            // quenchIteration becomes 1.
            var stack = CoolAndQuench(true, 1000);
            Assert.Equal(0.25f, Quenchable.GetPowerValue(World, stack), 4);
            Assert.Equal(0.2f, Quenchable.GetDurationBonus(World, stack), 4);
            Assert.Equal(1, stack.Attributes.GetInt("quenchIteration"));
        }

        [Fact]
        public void TemperingAddsAFlatDurationOnceAndBlocksQuenching()
        {
            _ = Program.Host;
            var stack = new ItemStack(Sword);
            // Tempering twice adds its duration bonus only once, giving 0.4 with iteration 1.
            Quenchable.applyTemperedStats(World, stack);
            Quenchable.applyTemperedStats(World, stack);
            Assert.Equal(0.4f, Quenchable.GetDurationBonus(World, stack), 4);
            Assert.Equal(1, stack.Attributes.GetInt("temperIteration"));

            // A quench after tempering adds no power and leaves quenchIteration at 0.
            Quenchable.applyQuenchedStats(World, stack);
            Assert.Equal(0f, Quenchable.GetPowerValue(World, stack));
            Assert.Equal(0, stack.Attributes.GetInt("quenchIteration"));
        }

        [Fact]
        public void DisposeRemovesThePatches()
        {
            var host = Program.Host;
            try
            {
                foreach (var api in host.Sides) api.ModLoader.GetModSystem<ImprovedQuenchingModSystem>().Dispose();
                Assert.False(Harmony.HasAnyPatches("improvedquenching"));
            }
            finally
            {
                // Only the server side is started again.
                host.Server.ModLoader.GetModSystem<ImprovedQuenchingModSystem>().Start(host.Server);
            }
        }
    }
}
