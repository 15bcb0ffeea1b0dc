/*
 * Checks the chisel pick, which keeps its tool mode in the "toolMode" attribute. In mode 0
 * (ashlar), rock breaks into the configured 9 stone bricks, but marble, and rock whose brick item
 * is missing, drop themselves. In mode 1 (rock chisel), rock and cracked rock drop whole. Each
 * mined block costs one durability, and the drop is decided from the block being broken, not from
 * other blocks being chipped at the same time.
 */
using galsator;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace Parts.Tests
{
    public class GalsatorTests
    {
        /// <summary>
        /// Holds a fresh pick and sets its mode through the collectible, so the attribute is
        /// written the way a player's mode change writes it.
        /// </summary>
        private static ItemSlot HoldChiselPick(int mode)
        {
            var slot = Program.Hold("galsator:chiselpick");
            slot.Itemstack.Collectible.SetToolMode(slot, Program.Host.Player, null, mode);
            return slot;
        }

        [Fact]
        public void ConfigIsCreatedAndTheItemClassRegisteredUnderTheModId()
        {
            var host = Program.Host;
            var file = Path.Combine(Program.DataPath, "ModConfig", "GalsaTor", "galsator.json");
            Assert.Equal(9, (int)JObject.Parse(File.ReadAllText(file))["AshlarDropAmount"]);
            foreach (var api in host.Sides)
            {
                Assert.Equal("chiselpick", api.World.GetItem(new AssetLocation("galsator:chiselpick")).GetType().Name);
            }
        }

        [Fact]
        public void ToolModesAreKeptInTheToolModeAttribute()
        {
            var slot = HoldChiselPick(1);
            var pick = slot.Itemstack.Collectible;
            Assert.Equal(1, slot.Itemstack.Attributes.GetInt("toolMode"));
            Assert.Equal(1, pick.GetToolMode(slot, Program.Host.Player, null));
            slot.Itemstack.Attributes.SetInt("toolMode", 5);
            // Writing 5 straight into the attribute does not change the reported mode, which stays
            // 1 since only two modes exist.
            Assert.Equal(1, pick.GetToolMode(slot, Program.Host.Player, null));
            Assert.Equal(new[] { "Ashlar Chisel", "Rock Chisel" }, pick.GetToolModes(slot, null, null).Select(m => m.Name));
            Assert.Equal("Change tool mode", pick.GetHeldInteractionHelp(slot).Single().ActionLangCode);

            var clientPick = Program.Host.Client.World.GetItem(new AssetLocation("galsator:chiselpick"));
            // On the client every tool mode carries a texture.
            Assert.All(clientPick.GetToolModes(slot, null, null), m => Assert.NotNull(m.Texture));
        }

        [Fact]
        public void AshlarModeTurnsRockIntoBricksExceptMarbleAndRocksWithoutBricks()
        {
            // The brick item is set up before mining; basalt later gets no such call, so its
            // bricks are missing.
            Program.Item("stonebrick-granite");
            var granite = new BlockPos(200, 5, 200);
            Program.Place("rock-granite", granite);
            var slot = HoldChiselPick(0);
            Assert.True(Program.Host.MineBlock(granite));
            // The granite yields nine bricks, its block is gone (id 0), and the pick drops to 299
            // durability.
            Assert.Equal(Enumerable.Repeat("game:stonebrick-granite", 9), Program.DropsAt(granite));
            Assert.Equal(299, slot.Itemstack.Collectible.GetRemainingDurability(slot.Itemstack));
            Assert.Equal(0, Program.Host.Server.World.BlockAccessor.GetBlock(granite).Id);

            // Even with a marble brick item available, marble drops itself.
            Program.Item("stonebrick-whitemarble");
            var marble = new BlockPos(201, 5, 200);
            Program.Place("rock-whitemarble", marble);
            Program.Host.MineBlock(marble);
            Assert.Equal(new[] { "game:rock-whitemarble" }, Program.DropsAt(marble));

            // Another player chipping at soil meanwhile does not change what this rock gives.
            var rock = new BlockPos(203, 5, 200);
            var soil = new BlockPos(204, 5, 200);
            Program.Place("rock-granite", rock);
            Program.Place("soil-medium", soil, EnumBlockMaterial.Soil);
            var pick = slot.Itemstack.Collectible;
            var world = Program.Host.Server.World;
            // Breaking progress on the soil comes in after the rock's but before the rock breaks,
            // and the rock still gives bricks.
            pick.OnBlockBreaking(Program.Host.Player, new BlockSelection { Position = rock }, slot, 1, 0.1f, 0);
            pick.OnBlockBreaking(Program.Host.Player, new BlockSelection { Position = soil }, slot, 1, 0.1f, 0);
            pick.OnBlockBrokenWith(world, Program.Host.Player.Entity, slot, new BlockSelection { Position = rock });
            Assert.Equal(Enumerable.Repeat("game:stonebrick-granite", 9), Program.DropsAt(rock));

            var basalt = new BlockPos(202, 5, 200);
            Program.Place("rock-basalt", basalt);
            Program.Host.MineBlock(basalt);
            Assert.Equal(new[] { "game:rock-basalt" }, Program.DropsAt(basalt));
            // With no basalt brick item, basalt drops itself and the missing item is logged.
            Assert.Contains(Logger.Entries, e => e.Contains("GalsaTor: Missing item 'game:stonebrick-basalt'"));
        }

        [Fact]
        public void RockChiselModePicksUpRockAndCrackedRockWhole()
        {
            var rock = new BlockPos(210, 5, 200);
            var cracked = new BlockPos(211, 5, 200);
            var soil = new BlockPos(212, 5, 200);
            Program.Place("rock-andesite", rock);
            Program.Place("crackedrock-andesite", cracked);
            Program.Place("soil-medium", soil, EnumBlockMaterial.Soil);
            Program.Place("rock-andesite", new BlockPos(213, 5, 200));
            var slot = HoldChiselPick(1);

            // In rock-chisel mode rock and cracked rock drop whole, soil drops as usual, and three
            // mined blocks leave 297 durability.
            Program.Host.MineBlock(rock);
            Program.Host.MineBlock(cracked);
            Program.Host.MineBlock(soil);
            Assert.Equal(new[] { "game:rock-andesite" }, Program.DropsAt(rock));
            Assert.Equal(new[] { "game:crackedrock-andesite" }, Program.DropsAt(cracked));
            Assert.Equal(new[] { "game:soil-medium" }, Program.DropsAt(soil));
            Assert.Equal(297, slot.Itemstack.Collectible.GetRemainingDurability(slot.Itemstack));

            // Cracked rock in ashlar mode breaks the normal way.
            var crackedAgain = new BlockPos(214, 5, 200);
            Program.Place("crackedrock-andesite", crackedAgain);
            HoldChiselPick(0);
            Program.Host.MineBlock(crackedAgain);
            Assert.Equal(new[] { "game:crackedrock-andesite" }, Program.DropsAt(crackedAgain));
        }
    }
}
