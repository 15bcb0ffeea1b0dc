/*
 * Tests the temporal vessel and receiver blocks through their block interactions on the server of
 * the shared host. Hold fills the player's active slot, and Use interacts with a block, optionally
 * sneaking. Receiver places a receiver at y 20 and can charge it with a gear and bind it with a
 * wrench. Vessel places a vessel with stacks of 3. Teleport holds two gears and sneak-uses a
 * vessel to start a jump, and Program.Host.Advance lets the jump complete. Each test uses its own
 * x range and breaks its receivers afterward, so no later vessel finds them as targets.
 */
using System.Text;
using GameApi.Host;
using TemporalVesselsCodex;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace Parts.Tests
{
    public class TemporalVesselsCodexTests
    {
        private static World World => Program.Host.Server.World;
        private static BlockAccessor Ba => World.BlockAccessor;
        private static Block BlockOf(string path) => World.GetBlock(new AssetLocation("temporalvessels", path));
        private static BlockSelection At(BlockPos pos) => new() { Position = pos };

        private static void Hold(string item, int size = 1)
        {
            // Program.Item resolves the item before Program.Hold puts it in the active hotbar
            // slot. The stack size is set afterward.
            Program.Item(item);
            Program.Hold(item).Itemstack.StackSize = size;
        }

        private static void Use(BlockPos pos, bool sneak = false)
        {
            var player = Program.Host.Player;
            player.Entity.Controls.Sneak = sneak;
            try { Ba.GetBlock(pos).OnBlockInteractStart(World, player, At(pos)); }
            finally { player.Entity.Controls.Sneak = false; }
        }

        private static BlockPos Receiver(int x, int z, bool charged = true, bool own = false)
        {
            var pos = new BlockPos(x, 20, z);
            Ba.SetBlock(BlockOf("temporalvesselreceiver-north").Id, pos);
            // Charging uses one gear, and a wrench used after that binds the receiver to the
            // player.
            if (charged) { Hold("gear-temporal"); Use(pos); }
            if (own) { Hold("wrench-iron"); Use(pos); }
            return pos;
        }

        private static BlockEntityTemporalVessel Vessel(BlockPos pos, params string[] items)
        {
            Ba.SetBlock(BlockOf("temporalvessel-north").Id, pos);
            var vessel = Ba.GetBlockEntity<BlockEntityTemporalVessel>(pos);
            // Item i goes into slot i as a stack of 3.
            for (int i = 0; i < items.Length; i++) vessel.Inventory[i].Itemstack = new ItemStack(Program.Item(items[i]), 3);
            return vessel;
        }

        private static void Teleport(BlockPos vessel)
        {
            Hold("gear-temporal", 2);
            // Sneaking starts the jump, while a normal use opens the vessel instead. One of the
            // two gears is consumed, as the later tests check.
            Use(vessel, sneak: true);
        }

        private static string Info(BlockPos pos)
        {
            var text = new StringBuilder();
            Ba.GetBlockEntity(pos).GetBlockInfo(Program.Host.Player, text);
            return text.ToString();
        }

        [Fact]
        public void ReceiversAreKeptInTheSaveGameAndReloadedAtServerStart()
        {
            var receiver = Receiver(3000, 3000);
            string saved = Encoding.UTF8.GetString(Program.Host.Server.WorldManager.SaveGame.GetData("temporalvessels:receiver-registry"));
            // Each receiver is saved as a UTF-8 text line that starts with its x,y,z. After that
            // come the field 1 and two empty fields.
            Assert.Contains("3000,20,3000,1,,", saved);

            // One valid line sits between two malformed ones: a line with a single field and one
            // with a non-numeric z. The restart must skip the bad lines and still register the
            // receiver.
            Program.Host.Server.WorldManager.SaveGame.StoreData("temporalvessels:receiver-registry", Encoding.UTF8.GetBytes("3000,20,3000,1\nbroken line\n3000,20,x,1"));
            new TemporalVesselsModSystem().StartServerSide(Program.Host.Server);
            var source = new BlockPos(3005, 20, 3000);
            Vessel(source, "flint");
            Teleport(source);
            // Six one-step advances are enough for the charged jump to finish.
            for (int i = 0; i < 6; i++) Program.Host.Advance(1);
            // The vessel arrives in the cell directly above the receiver.
            Assert.IsType<BlockEntityTemporalVessel>(Ba.GetBlockEntity(receiver.UpCopy()));
            Ba.BreakBlock(receiver.UpCopy(), Program.Host.Player);
            Ba.BreakBlock(receiver, Program.Host.Player);
        }

        [Fact]
        public void AGearChargesAReceiverAndAWrenchBindsItToThePlayer()
        {
            var player = Program.Host.Player;
            var pos = Receiver(3100, 3000, charged: false);
            Assert.StartsWith("Inactive", Info(pos));
            Hold("gear-temporal", 2);
            Use(pos);
            // A gear turns the block into its charged variant and uses one of the two gears held.
            Assert.Equal("temporalvesselreceivercharged-north", Ba.GetBlock(pos).Code.Path);
            Assert.Equal(1, player.InventoryManager.ActiveHotbarSlot.Itemstack.StackSize);
            Assert.Equal("The receiver hums with temporal energy.", player.Messages.Last());
            Use(pos);
            Assert.Equal("This receiver is already charged.", player.Messages.Last());

            Hold("wrench-iron");
            Use(pos);
            Assert.Equal("The receiver is now bound to you.", player.Messages.Last());
            Assert.Equal("Active: ready to receive\nBound to: tester\n", Info(pos));
            // The client's block entity reports the same text as the server's, so charge and owner
            // reached the client.
            Assert.Equal(Info(pos), new Func<string>(() =>
            {
                var text = new StringBuilder();
                Program.Host.Client.World.BlockAccessor.GetBlockEntity(pos).GetBlockInfo(player, text);
                return text.ToString();
            })());
            // Using the wrench on a receiver bound to the player unbinds it.
            Use(pos);
            Assert.Equal("The receiver is no longer bound to you.", player.Messages.Last());

            var tree = new Vintagestory.API.Datastructures.TreeAttribute();
            Ba.GetBlockEntity(pos).ToTreeAttributes(tree);
            // The save data is rewritten to name another owner and loaded back, which simulates a
            // receiver bound to someone else.
            tree.SetString("ownerUid", "other-uid");
            tree.SetString("ownerName", "Bob");
            Ba.GetBlockEntity(pos).FromTreeAttributes(tree, World);
            Use(pos);
            Assert.Equal("This receiver is bound to Bob.", player.Messages.Last());

            Program.Place("rock-granite", pos.UpCopy());
            Assert.StartsWith("Charged, but the space above is blocked", Info(pos));
            // Picking a charged receiver gives the uncharged block.
            Assert.Equal("temporalvesselreceiver-north", BlockOf("temporalvesselreceivercharged-north").OnPickBlock(World, pos).Collectible.Code.Path);
            Ba.BreakBlock(pos, player);
            // Breaking a charged receiver returns its gear next to the uncharged block.
            Assert.Equal(new[] { "game:gear-temporal", "temporalvessels:temporalvesselreceiver-north" }, Program.DropsAt(pos).OrderBy(c => c));
        }

        [Fact]
        public void APlacedVesselFacesACardinalDirectionAndOpensOnNormalUse()
        {
            var pos = new BlockPos(3200, 20, 3000);
            Program.Host.Player.Entity.Pos.Yaw = 1.2f;
            Assert.True(BlockOf("temporalvessel-north").DoPlaceBlock(World, Program.Host.Player, At(pos), null));
            var vessel = Ba.GetBlockEntity<BlockEntityTemporalVessel>(pos);
            // A yaw of 1.2 radians gives a mesh angle of π/2, which is the nearest quarter turn to
            // 1.2.
            Assert.Equal(MathF.PI / 2, vessel.MeshAngle, 4);
            Hold("gear-temporal");
            Use(pos);
            Assert.True(vessel.Inventory.HasOpened(Program.Host.Player));
            // A normal use only opens the inventory, and the held gear is not consumed.
            Assert.Equal(1, Program.Host.Player.InventoryManager.ActiveHotbarSlot.Itemstack.StackSize);
        }

        [Fact]
        public void AChargedVesselMovesWithItsContentsAboveThePlayersOwnReceiverFirst()
        {
            var host = Program.Host;
            var others = Receiver(3302, 3000);
            var tree = new Vintagestory.API.Datastructures.TreeAttribute();
            Ba.GetBlockEntity(others).ToTreeAttributes(tree);
            tree.SetString("ownerUid", "other-uid");
            Ba.GetBlockEntity(others).FromTreeAttributes(tree, World);
            // This sends the changed owner to clients as well.
            Ba.GetBlockEntity(others).MarkDirty(true);
            var unowned = Receiver(3310, 3000);
            // There are three charged receivers. One belongs to another player at 3302, one has no
            // owner at 3310, and one is bound to the player at 3390. The player's own is chosen
            // even though it is farthest.
            var own = Receiver(3390, 3000, own: true);
            // The own receiver lies in a column that is not loaded: it is loaded first.
            host.Server.WorldManager.UnloadChunkColumn(3390 / 32, 3000 / 32);
            try
            {
                var source = new BlockPos(3300, 20, 3000);
                Vessel(source, "stick", "flint");
                Teleport(source);
                Assert.Equal(1, host.Player.InventoryManager.ActiveHotbarSlot.Itemstack.StackSize);
                Assert.Equal("temporalvesselcharged-north", Ba.GetBlock(source).Code.Path);
                Assert.Equal("temporalvesselcharged-north", host.Client.World.BlockAccessor.GetBlock(source).Code.Path);
                Assert.Contains("Charging for a temporal jump...", Info(source));
                for (int i = 0; i < 6; i++) host.Advance(1);

                Assert.Equal(0, Ba.GetBlock(source).Id);
                var moved = Ba.GetBlockEntity<BlockEntityTemporalVessel>(own.UpCopy());
                // The contents arrive in their original slot order.
                Assert.Equal(new[] { "stick", "flint" }, moved.Inventory.Where(s => !s.Empty).Select(s => s.Itemstack.Collectible.Code.Path));
                Assert.Contains(World.SoundsPlayed, s => s.Sound.Path == "sounds/effect/translocate-breakdimension");

                // With the own receiver taken, the next goes to the unowned one; another player's never.
                var second = new BlockPos(3301, 20, 3000);
                Vessel(second, "stick");
                Teleport(second);
                for (int i = 0; i < 6; i++) host.Advance(1);
                Assert.IsType<BlockEntityTemporalVessel>(Ba.GetBlockEntity(unowned.UpCopy()));
                // The cell above the other player's receiver stays air.
                Assert.Equal(0, Ba.GetBlock(others.UpCopy()).Id);
            }
            finally
            {
                // All three receivers and anything on them are removed, even if an assertion
                // failed.
                foreach (var pos in new[] { own, unowned, others }) { Ba.BreakBlock(pos.UpCopy(), host.Player); Ba.BreakBlock(pos, host.Player); }
            }
        }

        [Fact]
        public void WithoutAWorkingReceiverOrWhenTheVesselGoesTheGearComesBack()
        {
            var host = Program.Host;
            var source = new BlockPos(3400, 20, 3000);
            Vessel(source);
            Teleport(source);
            Assert.Equal("No charged receiver can take this vessel.", host.Player.Messages.Last());
            // With no receiver available, the jump does not start and both gears stay in hand.
            Assert.Equal(2, host.Player.InventoryManager.ActiveHotbarSlot.Itemstack.StackSize);

            var blocked = Receiver(3410, 3000);
            // This receiver is charged but has no free space above it.
            Program.Place("rock-granite", blocked.UpCopy());
            try
            {
                Teleport(source);
                for (int i = 0; i < 6; i++) host.Advance(1);
                Assert.Equal("No charged receiver can take this vessel.", host.Player.Messages.Last());
                // When the jump fails after charging, the gear is dropped at the vessel and the
                // vessel goes back to uncharged.
                Assert.Equal(new[] { "game:gear-temporal" }, Program.DropsAt(source).Where(c => c.Contains("gear")));
                Assert.Equal("temporalvessel-north", Ba.GetBlock(source).Code.Path);

                Ba.BreakBlock(blocked.UpCopy(), host.Player);
                Teleport(source);
                Ba.BreakBlock(source, host.Player);
                // Counted together, the gear dropped earlier and the one from breaking the
                // charging vessel make two gear drops at this spot.
                Assert.Equal(2, Program.DropsAt(source).Count(c => c.Contains("gear")));
                Assert.Contains("temporalvessels:temporalvessel-north", Program.DropsAt(source));

                var unloaded = new BlockPos(3450, 20, 3000);
                Vessel(unloaded);
                Teleport(unloaded);
                // The hand is emptied before the unload, so the gear found there afterward comes
                // from the unload.
                host.Player.InventoryManager.ActiveHotbarSlot.Itemstack = null;
                host.Server.WorldManager.UnloadChunkColumn(3450 / 32, 3000 / 32);
                Assert.Equal("gear-temporal", host.Player.InventoryManager.ActiveHotbarSlot.Itemstack.Collectible.Code.Path);
                host.Server.WorldManager.LoadChunkColumnPriority(3450 / 32, 3000 / 32);
                // After the column is loaded again, the vessel is in its uncharged form.
                Assert.Equal("temporalvessel-north", Ba.GetBlock(unloaded).Code.Path);
            }
            finally { Ba.BreakBlock(blocked, host.Player); }
        }
    }
}
