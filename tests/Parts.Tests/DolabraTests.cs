/*
 * Tests the dolabra, a tool that switches between axe and pick modes by replacing its stack with a
 * twin item while keeping size and attributes. GrowTree builds a birch whose blocks carry
 * tree-felling attributes as JSON, and HoldDolabra puts a dolabra with a set durability in the
 * player's hand. The tests check item registration, mode icons released on unload, the stack swap,
 * hit animations, break progress scaled by tree size in axe mode, and felling with wear counted
 * per wood block.
 */
using Dolabra;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace Parts.Tests
{
    public class DolabraTests
    {
        /// <summary>
        /// Tree-felling attributes attached by Program.Place to the trunk logs, the branchy log and
        /// the leaves.
        /// </summary>
        private const string Log = "{\"treeFellingGroupCode\":\"birch\",\"treeFellingGroupSpreadIndex\":3}";
        private const string Branch = "{\"treeFellingGroupCode\":\"birch\",\"treeFellingGroupSpreadIndex\":2}";
        private const string Leaves = "{\"treeFellingGroupCode\":\"3birch\",\"treeFellingGroupSpreadIndex\":1}";

        /// <summary>A trunk of six logs with a branchy log and a 5x5 crown of leaves two layers high: 54 blocks.</summary>
        private static BlockPos GrowTree(int x)
        {
            var root = new BlockPos(x, 5, 300);
            // Trunk logs at heights 0 to 5 above the root.
            for (int y = 0; y < 6; y++) Program.Place("log-grown-birch-ud", root.UpCopy(y), EnumBlockMaterial.Wood, Log);
            Program.Place("log-branchy-birch", root.AddCopy(1, 4, 0), EnumBlockMaterial.Wood, Branch);
            for (int dx = -2; dx <= 2; dx++)
                for (int dz = -2; dz <= 2; dz++)
                    for (int y = 6; y < 8; y++)
                        Program.Place("leaves-grown-birch", root.AddCopy(dx, y, dz), EnumBlockMaterial.Leaves, Leaves);
            return root;
        }

        private static ItemSlot HoldDolabra(string mode, int durability = 600)
        {
            var slot = Program.Hold("dolabra:dolabra-" + mode);
            // A known start value lets tests read the wear as a difference.
            slot.Itemstack.Attributes.SetInt("durability", durability);
            return slot;
        }

        [Fact]
        public void TheItemClassIsRegisteredWithAxeAndPickaxeModesAndIconsThatUnloadReleases()
        {
            var host = Program.Host;
            var slot = HoldDolabra("axe");
            var serverItem = host.Server.World.GetItem(new AssetLocation("dolabra:dolabra-axe"));
            Assert.IsType<ItemDolabra>(serverItem);
            // Two modes, axe at index 0 and pick at index 1, both with game-domain codes.
            Assert.Equal(new[] { "game:dolabra-axe", "game:dolabra-pick" }, serverItem.GetToolModes(slot, null, null).Select(m => m.Code.ToString()));
            Assert.Equal("toolmodeselect", serverItem.GetHeldInteractionHelp(slot).Single().HotKeyCodes.Single());

            var clientItem = host.Client.World.GetItem(new AssetLocation("dolabra:dolabra-axe"));
            var modes = clientItem.GetToolModes(slot, null, null);
            // The mode icons live until the client item unloads, which disposes each one.
            Assert.All(modes, m => Assert.False(m.Texture.Disposed));
            clientItem.OnUnloaded(host.Client);
            Assert.All(modes, m => Assert.True(m.Texture.Disposed));
        }

        [Fact]
        public void SwitchingModeSwapsTheStackForItsTwinKeepingSizeAndAttributes()
        {
            var host = Program.Host;
            var slot = HoldDolabra("axe", 321);
            // A stack of 2 checks that the swap keeps the size.
            slot.Itemstack.StackSize = 2;
            var axe = slot.Itemstack.Collectible;
            Assert.Equal(0, axe.GetToolMode(slot, host.Player, null));

            // Mode 1 replaces the stack with the pick twin; durability carries over, toolMode is
            // set to 1 and a build sound plays.
            axe.SetToolMode(slot, host.Player, null, 1);
            Assert.Equal("dolabra:dolabra-pick", slot.Itemstack.Collectible.Code.ToString());
            Assert.Equal(2, slot.Itemstack.StackSize);
            Assert.Equal(321, slot.Itemstack.Attributes.GetInt("durability"));
            Assert.Equal(1, slot.Itemstack.Attributes.GetInt("toolMode"));
            Assert.Equal(1, slot.Itemstack.Collectible.GetToolMode(slot, host.Player, null));
            Assert.Contains(host.Server.World.SoundsPlayed, s => s.Sound.Path == "sounds/player/build");

            // A dolabra of another domain with no pick twin: the host's content names the part's item class.
            var orphan = Program.Hold("bronzedolabra-axe").Itemstack.Collectible;
            orphan.SetToolMode(slot, host.Player, null, 1);
            // With no pick twin found, the stack keeps its item and the lookup failure is logged.
            Assert.Same(orphan, slot.Itemstack.Collectible);
            Assert.Contains(Logger.Entries, e => e.Contains("Could not find item 'game:bronzedolabra-pick'"));
        }

        [Fact]
        public void TheHitAnimationFollowsTheModeAndTheImmersiveMiningMod()
        {
            var host = Program.Host;
            var axe = HoldDolabra("axe");
            var entity = host.Player.Entity;
            Assert.Equal("axechopnew", axe.Itemstack.Collectible.GetHeldTpHitAnimation(axe, entity));
            var pick = HoldDolabra("pick");
            Assert.Equal("pickaxenew", pick.Itemstack.Collectible.GetHeldTpHitAnimation(pick, entity));
            entity.EntitySelection = new EntitySelection();
            // With an entity selected, pick mode uses "pickaxe" instead of "pickaxenew"; finally
            // clears the selection for later tests.
            try { Assert.Equal("pickaxe", pick.Itemstack.Collectible.GetHeldTpHitAnimation(pick, entity)); }
            finally { entity.EntitySelection = null; }
        }

        [Fact]
        public void AxeModeSlowsByTheTreesSizeAndMakesNoProgressOnTooHardWood()
        {
            var host = Program.Host;
            var root = GrowTree(300);
            var sel = new BlockSelection { Position = root };
            var axe = HoldDolabra("axe");
            // 6 logs x 4 + 1 branch x 3 + 50 leaves x 2 = 127; sqrt(127 / 1.45) = 9.36.
            Assert.Equal(10 - 1 / 9.3588f, axe.Itemstack.Collectible.OnBlockBreaking(host.Player, sel, axe, 10, 1, 0), 3);
            var pick = HoldDolabra("pick");
            // Pick mode ignores tree size: 10 - 1 = 9.
            Assert.Equal(9f, pick.Itemstack.Collectible.OnBlockBreaking(host.Player, sel, pick, 10, 1, 0));

            var ironwood = new BlockPos(320, 5, 300);
            Program.Place("log-grown-ironwood-ud", ironwood, EnumBlockMaterial.Wood, "{\"treeFellingGroupCode\":\"ironwood\",\"treeFellingGroupSpreadIndex\":7}");
            axe = HoldDolabra("axe");
            // Ironwood in axe mode makes no progress: the remaining resistance stays 10.
            Assert.Equal(10f, axe.Itemstack.Collectible.OnBlockBreaking(host.Player, new BlockSelection { Position = ironwood }, axe, 10, 1, 0));
        }

        [Fact]
        public void AxeModeFellsTheWholeTreeWearingOnePerWoodBlockAndPickModeBreaksOne()
        {
            var host = Program.Host;
            var world = host.Server.World;
            var root = GrowTree(340);
            var axe = HoldDolabra("axe");
            Assert.True(host.MineBlock(root, 600));
            // The whole column and a corner leaf of the crown are gone.
            for (int y = 0; y < 8; y++) Assert.Equal(0, world.BlockAccessor.GetBlock(root.UpCopy(y)).Id);
            Assert.Equal(0, world.BlockAccessor.GetBlock(root.AddCopy(2, 7, 2)).Id);
            // 600 - 593 = 7: one per wood block, six logs plus the branchy log; leaves cost
            // nothing.
            Assert.Equal(593, axe.Itemstack.Collectible.GetRemainingDurability(axe.Itemstack));
            Assert.Contains(world.SoundsPlayed, s => s.Sound.Path == "sounds/effect/treefell");
            // Leaf drops shrink by 0.85 per leaf until they round to nothing; the branchy log drops at 0.8.
            Assert.Single(Program.DropsAt(root.AddCopy(1, 4, 0)));
            // Fewer than 10 leaf item entities land around the tree.
            Assert.True(world.ItemEntities.Count(e => e.Itemstack.Collectible.Code.Path == "leaves-grown-birch" && e.Pos.Z > 297 && e.Pos.X > 337 && e.Pos.X < 343) < 10);

            var pickRoot = GrowTree(360);
            HoldDolabra("pick");
            Assert.True(host.MineBlock(pickRoot));
            Assert.Equal(0, world.BlockAccessor.GetBlock(pickRoot).Id);
            // Pick mode breaks only the root; the log above it stays.
            Assert.NotEqual(0, world.BlockAccessor.GetBlock(pickRoot.UpCopy()).Id);
        }
    }
}
