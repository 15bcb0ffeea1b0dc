/*
 * Tests that the mining-speed abilities of the XSkills skills scale how fast a block breaks. Break
 * calls OnGettingBroken on a bare granite block with a remaining resistance of 10 and a dummy tool
 * of a given type, and returns the new remaining resistance. Speed finds the player's ability for
 * one skill type.
 */
using Vintagestory.API.Common;
using XLib.XLeveling;
using XSkills;
using Xunit;

namespace Parts.Tests
{
    public class XSkillsTests
    {
        private static readonly Block Rock = new() { Code = new AssetLocation("rock-granite") };

        private static float Break(EnumTool? tool, float dt)
        {
            var slot = new DummySlot(new ItemStack(new Item { Code = new AssetLocation("tool"), Tool = tool }));
            // Without a bonus, one second takes the resistance from 10 to 9.
            return Rock.OnGettingBroken(Program.Host.Player, new BlockSelection(), slot, 10, dt, 0);
        }

        private static PlayerAbility Speed<T>(Func<T, int> abilityId) where T : Skill
        {
            // Exactly one skill of type T must be registered, or Single throws.
            var skill = XLeveling.Instance(Program.Host.Server).Skills.OfType<T>().Single();
            return Program.Host.Player.Entity.GetBehavior<PlayerSkillSet>()[skill.Id].PlayerAbilities[abilityId(skill)];
        }

        [Fact]
        public void LearnedMiningSpeedScalesTheDtOfAPickaxe()
        {
            var mining = Speed<Mining>(s => s.MiningSpeedId);
            Assert.Equal(9f, Break(EnumTool.Pickaxe, 1), 4);
            mining.Tier = 1;
            mining.PlayerSkill.Level = 5;
            try
            {
                // Tier 1 at level 5: 10% + 5 x 1%.
                Assert.Equal(10 - 1.15f, Break(EnumTool.Pickaxe, 1), 4);
                Assert.Equal(9f, Break(EnumTool.Axe, 1), 4);
                Assert.Equal(9f, Break(EnumTool.Shovel, 1), 4);
                Assert.Equal(9f, Break(null, 1), 4);
                // A negative dt is not scaled: 10 - (-0.5) gives 10.5.
                Assert.Equal(10.5f, Break(EnumTool.Pickaxe, -0.5f), 4);
            }
            finally
            {
                // The shared player is reset so that other tests break at normal speed.
                mining.Tier = 0;
                mining.PlayerSkill.Level = 0;
            }
        }

        [Fact]
        public void LearnedForestrySpeedScalesTheDtOfAnAxe()
        {
            var forestry = Speed<Forestry>(s => s.MiningSpeedId);
            forestry.Tier = 2;
            try
            {
                // At tier 2 and level 0 the bonus is 20% for axes only: 10 - 1.2 gives 8.8.
                Assert.Equal(10 - 1.2f, Break(EnumTool.Axe, 1), 4);
                Assert.Equal(9f, Break(EnumTool.Pickaxe, 1), 4);
            }
            finally
            {
                forestry.Tier = 0;
            }
        }
    }
}
