/*
 * Checks a mod that writes its config file with defaults and, when the server enters the run-game
 * phase, changes items on the server. It sets perish times on food, scales burn and melting
 * durations by multipliers, stops sleeping from ending the night, and limits the prospecting pick
 * to node mode. The config is a static object shared by all tests, so every change is set back
 * afterwards. Entering the run-game phase again rescales the current values, so each scaling is
 * undone by running the inverse multiplier.
 */
using FenlaVia;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Parts.Tests
{
    public class FenlaViaTests
    {
        private static Item ServerItem(string code) => Program.Host.Server.World.GetItem(new AssetLocation(code));

        [Fact]
        public void ConfigIsCreatedWithDefaults()
        {
            var host = Program.Host;
            // The config is read back from the ModConfig folder under the host's data path.
            var stored = JObject.Parse(File.ReadAllText(Path.Combine(Program.DataPath, "ModConfig", "fenlavia.json")));
            Assert.Equal(36f, (float)stored["RedMeatFreshHours"]);
            Assert.Equal(1f, (float)stored["BurnDurationMultiplier"]);
            Assert.True((bool)stored["DisableSleeping"]);
        }

        [Fact]
        public void RunGameSetsPerishTimesAndScalesBurnAndCookingTimes()
        {
            var host = Program.Host;
            // On the server, raw red meat takes the configured 36 fresh hours and raw fish has two
            // transitions of 12 and 100 hours.
            Assert.Equal(36f, ServerItem("redmeat-raw").TransitionableProps.Single().FreshHours.avg);
            Assert.Equal(12f, ServerItem("fish-raw").TransitionableProps[0].FreshHours.avg);
            Assert.Equal(100f, ServerItem("fish-raw").TransitionableProps[1].FreshHours.avg);
            Assert.Equal(40f, ServerItem("firewood").CombustibleProps.BurnDuration);
            // The client item keeps 48 hours, showing the perish times change only on the server.
            Assert.Equal(48f, host.Client.World.GetItem(new AssetLocation("redmeat-raw")).TransitionableProps.Single().FreshHours.avg);

            var config = ModSystemFenlaVia.Config;
            try
            {
                config.BurnDurationMultiplier = 2;
                config.CookingTimeMultiplier = 0.5f;
                // Entering the phase again multiplies the current values: firewood burns 40 * 2 =
                // 80, copper ingots melt in 15, and firewood's melting duration stays 0 because 0
                // times any factor is 0.
                host.Server.Event.EnterRunPhase(EnumServerRunPhase.RunGame);
                Assert.Equal(80f, ServerItem("firewood").CombustibleProps.BurnDuration);
                Assert.Equal(15f, ServerItem("ingot-copper").CombustibleProps.MeltingDuration);
                Assert.Equal(0f, ServerItem("firewood").CombustibleProps.MeltingDuration);
            }
            finally
            {
                // The inverse factors undo the step above, 80 * 0.5 = 40 and 15 * 2 = 30; both are
                // then reset to 1 so that later phase entries change nothing.
                config.BurnDurationMultiplier = 0.5f;
                config.CookingTimeMultiplier = 2;
                host.Server.Event.EnterRunPhase(EnumServerRunPhase.RunGame);
                config.BurnDurationMultiplier = config.CookingTimeMultiplier = 1;
            }
            Assert.Equal(40f, ServerItem("firewood").CombustibleProps.BurnDuration);
        }

        [Fact]
        public void SleepingNeverEndsTheNightWhileDisabled()
        {
            var host = Program.Host;
            var sleeping = host.Server.ModLoader.GetModSystem<ModSleeping>();
            // The player is mounted on a bed, so the sleep check turns only on the DisableSleeping
            // flag.
            host.Player.Entity.MountedOn = new BlockEntityBed();
            try
            {
                Assert.False(sleeping.AreAllPlayersSleeping());
                ModSystemFenlaVia.Config.DisableSleeping = false;
                Assert.True(sleeping.AreAllPlayersSleeping());
            }
            finally
            {
                ModSystemFenlaVia.Config.DisableSleeping = true;
                host.Player.Entity.MountedOn = null;
            }
        }

        [Fact]
        public void TheProspectingPickLosesDensityModeAndProbesNodesWithinTheWorldsRadius()
        {
            var host = Program.Host;
            var pick = ServerItem("prospectingpick-iron");
            var rock = new BlockPos(500, 20, 500);
            Program.Place("rock-granite", rock);
            Program.Place("ore-poor-nativecopper-granite", rock.AddCopy(2, 0, 0));
            Program.Place("ore-poor-nativecopper-granite", rock.AddCopy(0, -5, 0));
            var slot = Program.Hold("prospectingpick-iron");
            // Only the "node" tool mode is left on the pick.
            Assert.Equal(new[] { "node" }, pick.GetToolModes(slot, null, null).Select(m => m.Code.Path));

            // With a radius of 3, the ore 2 blocks east counts and the ore 5 blocks below does
            // not, giving one ore block in the message.
            host.WorldConfig.SetString("propickNodeSearchRadius", "3");
            try
            {
                Assert.True(host.MineBlock(rock));
                Assert.Equal("Node search: 1 ore blocks within 3 blocks", host.Player.Messages.Last());
                // The probe costs one durability and does not break the rock it hits.
                Assert.Equal(98, pick.GetRemainingDurability(slot.Itemstack));
                Assert.Equal("rock-granite", host.Server.World.BlockAccessor.GetBlock(rock).Code.Path);

                // With a radius of 0 no message is sent, but the probe still costs one durability
                // (98 to 97).
                host.WorldConfig.SetString("propickNodeSearchRadius", "0");
                int messages = host.Player.Messages.Count;
                host.MineBlock(rock);
                Assert.Equal(messages, host.Player.Messages.Count);
                Assert.Equal(97, pick.GetRemainingDurability(slot.Itemstack));
            }
            finally { host.WorldConfig.RemoveAttribute("propickNodeSearchRadius"); }
        }
    }
}
