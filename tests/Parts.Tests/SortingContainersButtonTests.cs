/*
 * Tests the mod that adds a Sort button to chest dialogs, running both the client and the server
 * of the one shared Program.Host. Chest places a chest and fills its first slots on the server.
 * ClickSort opens the chest on every side, presses the button on the client dialog and closes it
 * again. Contents turns the server inventory into strings that the assertions compare. The last
 * test removes the mod's Harmony patches and then restarts the client side, so the button is back
 * for the other tests.
 */
using HarmonyLib;
using SortingContainersButton;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Parts.Tests
{
    public class SortingContainersButtonTests
    {
        /// <summary>
        /// Slot i gets stacks[i]. A code is looked up as a block first and falls back to
        /// Program.Item when GetBlock returns null, so "rock-granite" becomes a block stack and
        /// "stick" an item stack. Slots past stacks.Length keep what they held.
        /// </summary>
        private static BlockEntityGenericTypedContainer Chest(BlockPos pos, params (string Code, int Size)[] stacks)
        {
            Program.Place("chest", pos);
            // This is the server's block entity, so the tests check the authoritative inventory
            // rather than the client copy.
            var chest = Program.Host.Server.World.BlockAccessor.GetBlockEntity<BlockEntityGenericTypedContainer>(pos);
            for (int i = 0; i < stacks.Length; i++)
            {
                CollectibleObject collectible = (CollectibleObject)Program.Host.Server.World.GetBlock(new AssetLocation(stacks[i].Code)) ?? Program.Item(stacks[i].Code);
                chest.Inventory[i].Itemstack = new ItemStack(collectible, stacks[i].Size);
            }
            return chest;
        }

        /// <summary>The player opens the chest, as the game does on both sides, and clicks its dialog's Sort button, if it has one.</summary>
        private static bool ClickSort(BlockPos pos)
        {
            var host = Program.Host;
            // Distances to the chest are measured from the origin. For the chest at (6,0,3) that
            // is about 6.7 blocks.
            host.Player.Entity.Pos.SetPos(0, 0, 0);
            // Both sides must see the chest opened. A request for a chest the player never opened
            // is refused, as the second test shows.
            foreach (var api in host.Sides) api.World.BlockAccessor.GetBlock(pos).OnBlockInteractStart(api.World, host.Player, new BlockSelection { Position = pos });
            var clientChest = host.Client.World.BlockAccessor.GetBlockEntity<BlockEntityGenericTypedContainer>(pos);
            var button = clientChest.Dialog.SingleComposer.GetElement(SortingContainersButtonMod.SortButtonKey);
            // If the button is missing or has a different label, the && stops early, nothing is
            // clicked and the result is false.
            bool clicked = button != null && button.Text == "Sort" && button.OnClick();
            clientChest.Dialog.TryClose();
            return clicked;
        }

        /// <summary>
        /// An empty slot shows as "-", and a filled slot as its code path and size, such as "flint
        /// 6".
        /// </summary>
        private static string[] Contents(BlockEntityGenericTypedContainer chest) =>
            chest.Inventory.Select(s => s.Empty ? "-" : s.Itemstack.Collectible.Code.Path + " " + s.Itemstack.StackSize).ToArray();

        [Fact]
        public void TheSortButtonMergesAndOrdersTheChestOnTheServer()
        {
            Program.Place("rock-granite", new BlockPos(0, 50, 0));
            var pos = new BlockPos(2, 0, 2);
            // The totals are 70 sticks, 6 flint and 3 granite, spread over five slots.
            var chest = Chest(pos, ("stick", 10), ("flint", 5), ("stick", 60), ("rock-granite", 3), ("flint", 1));
            Assert.True(ClickSort(pos));
            var sorted = Contents(chest);
            Assert.Equal(new[] { "rock-granite 3", "flint 6" }, sorted.Take(2));
            // The 70 sticks come back as stacks of 64 and 6 in either order, so they are sorted as
            // strings before comparing: "stick 6" comes before "stick 64".
            Assert.Equal(new[] { "stick 6", "stick 64" }, sorted.Skip(2).Take(2).OrderBy(s => s));
            Assert.All(sorted.Skip(4), s => Assert.Equal("-", s));
        }

        [Fact]
        public void TheServerRefusesChestsBeyondSixBlocksAndOtherBlockEntities()
        {
            var pos = new BlockPos(6, 0, 3);
            var chest = Chest(pos, ("stick", 1), ("flint", 1));
            // The click still succeeds on the client. The server leaves the chest unsorted, so
            // stick stays first.
            Assert.True(ClickSort(pos));
            Assert.Equal("stick 1", Contents(chest)[0]);

            // A chest the player never opened is left as it is.
            var unopened = new BlockPos(2, 0, 3);
            var other = Chest(unopened, ("stick", 1), ("flint", 1));
            // This packet bypasses the dialog and names the unopened chest at (2,0,3) directly.
            Program.Host.Client.Network.GetChannel("sortingcontainersbutton").SendPacket(new SortRequestPacket { X = 2, Y = 0, Z = 3 });
            Assert.Equal("stick 1", Contents(other)[0]);

            var bed = new BlockPos(1, 0, 0);
            Program.Place("bed", bed);
            // This request names a bed, which is not a generic typed container.
            Program.Host.Client.Network.GetChannel("sortingcontainersbutton").SendPacket(new SortRequestPacket { X = 1, Y = 0, Z = 0 });
            var dialog = new GuiDialogBlockEntityInventory("bed", new InventoryGeneric(1, null, Program.Host.Client), bed, 1, 1, Program.Host.Client);
            Assert.Null(dialog.SingleComposer.GetElement(SortingContainersButtonMod.SortButtonKey));
        }

        [Fact]
        public void DisposeRemovesTheDialogPatches()
        {
            var host = Program.Host;
            var system = host.Client.ModLoader.GetModSystem<SortingContainersButtonMod>();
            try
            {
                system.Dispose();
                // After Dispose, no patches are left under the mod's Harmony id.
                Assert.False(Harmony.HasAnyPatches("sortingcontainersbutton"));
            }
            finally
            {
                // This runs in finally, so the patches come back even if the assertion fails and
                // the other tests keep their Sort button.
                system.StartPre(host.Client);
                system.StartClientSide(host.Client);
            }
            Assert.True(Harmony.HasAnyPatches("sortingcontainersbutton"));
        }
    }
}
