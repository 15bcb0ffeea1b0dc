/*
 * Tests the compost tweak part. StartPre migrates the YAML config and the fertilizer tooltip reads
 * its values; fertilizer feeds farmland directly or under a crop; the tumbler and its crank are
 * placed and broken as a pair. A compost batch is sealed through the client dialog or a block
 * entity packet, tumbled with the crank, and finished into its slots. Older saved state is
 * migrated on load, and the held-tumbler transform reloads from its file when the file's write
 * time changes. Each test uses its own position near x 400–430.
 */
using System.Text;
using CompostTweak;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Parts.Tests
{
    public class CompostTweakTests
    {
        private static string ConfigPath => Path.Combine(Program.DataPath, "ModConfig", "ralnerel.yaml");
        private static IBlockAccessor Ba => Program.Host.Server.World.BlockAccessor;
        /// <summary>
        /// Looks up the tumbler block of the given side variant in the "ralnerel" domain.
        /// </summary>
        private static Block Tumbler(string side) => Program.Host.Server.World.GetBlock(new AssetLocation("ralnerel", "composttumbler-" + side));

        /// <summary>
        /// Builds the fertilizer's held-item info text, trimmed, as the tooltip shows it.
        /// </summary>
        private static string Tooltip()
        {
            var info = new StringBuilder();
            var item = Program.Host.Server.World.GetItem(new AssetLocation("ralnerel", "mineralfertilizer"));
            item.GetHeldItemInfo(new ItemSlot { Itemstack = new ItemStack(item) }, info, Program.Host.Server.World, false);
            return info.ToString().Trim();
        }

        [Fact]
        public void StartPreResetsOldDefaultsAndTheYamlOverridesTheTooltip()
        {
            var host = Program.Host;
            // With no YAML file the tooltip shows the 25% defaults.
            Assert.Equal("Adds: +25% N, +25% P, +25% K", Tooltip());
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllLines(ConfigPath, new[] { "  mineral-fertilizer-n : 100 # old", "mineral-fertilizer-p: 100.0005", "mineral-fertilizer-k: 99.9", "other: 100" });
            try
            {
                host.Server.ModLoader.GetModSystem<CompostTweakModSystem>().StartPre(host.Server);
                // Values of 100, and 100.0005, are rewritten to 25 with spacing and comments kept;
                // 99.9 and other keys stay as they were.
                Assert.Equal(new[] { "  mineral-fertilizer-n : 25 # old", "mineral-fertilizer-p: 25", "mineral-fertilizer-k: 99.9", "other: 100" }, File.ReadAllLines(ConfigPath));

                // Nothing to migrate: the file is left untouched.
                var written = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                File.WriteAllLines(ConfigPath, new[] { "mineral-fertilizer-n: 60", "mineral-fertilizer-n: 120 # last wins", "mineral-fertilizer-p: x", "mineral-fertilizer-k : 10" });
                // An old write time is set so that any rewrite by StartPre would show as a changed
                // time.
                File.SetLastWriteTimeUtc(ConfigPath, written);
                host.Server.ModLoader.GetModSystem<CompostTweakModSystem>().StartPre(host.Server);
                Assert.Equal(written, File.GetLastWriteTimeUtc(ConfigPath));

                // The last valid line wins and is capped; a bad value or a space before the colon keeps the attribute's.
                Assert.Equal("Adds: +100% N, +25% P, +25% K", Tooltip());
            }
            finally { File.Delete(ConfigPath); }
        }

        [Fact]
        public void FertilizerFeedsFarmlandOrTheFarmlandUnderACrop()
        {
            var host = Program.Host;
            var farmlandPos = new BlockPos(400, 10, 400);
            Ba.SetBlock(host.Server.World.GetBlock(new AssetLocation("farmland-moist")).Id, farmlandPos);
            var farmland = Ba.GetBlockEntity<BlockEntityFarmland>(farmlandPos);
            // Nitrogen starts at 90, so adding 25 is capped at 100 while P and K rise to 25.
            farmland.Nutrients[0] = 90;
            var slot = Program.Hold("ralnerel:mineralfertilizer");
            slot.Itemstack.StackSize = 3;
            var handling = EnumHandHandling.NotHandled;
            void Use(BlockPos pos) => ((Item)slot.Itemstack.Collectible).OnHeldInteractStart(slot, host.Player.Entity, new BlockSelection { Position = pos }, null, true, ref handling);

            Use(farmlandPos);
            Assert.Equal(new[] { 100f, 25f, 25f }, farmland.Nutrients);
            Assert.Equal(150, farmland.FertilizerOverlayShown);
            // One of the three fertilizers is used up.
            Assert.Equal(2, slot.StackSize);

            // With a crop above, using the fertilizer on the crop feeds the farmland beneath it.
            var crop = Program.Place("crop-carrot", farmlandPos.UpCopy(), EnumBlockMaterial.Plant);
            crop.CropProps = new BlockCropProperties();
            Use(farmlandPos.UpCopy());
            Assert.Equal(new[] { 100f, 50f, 50f }, farmland.Nutrients);

            Program.Place("rock-granite", farmlandPos.UpCopy());
            // With rock above the farmland nothing is fed and the stack stays at 1.
            Use(farmlandPos.UpCopy());
            Assert.Equal(1, slot.StackSize);
        }

        [Fact]
        public void TheTumblerNeedsRoomForItsCrankAndBreaksWithIt()
        {
            var host = Program.Host;
            var pos = new BlockPos(410, 10, 400);
            var crankPos = pos.AddCopy(BlockFacing.SOUTH);
            // The crank of a north tumbler goes on its south side; a rock there makes placement
            // fail with "notenoughspace".
            Program.Place("rock-granite", crankPos);
            string failure = null;
            Assert.False(Tumbler("north").TryPlaceBlock(host.Server.World, host.Player, new ItemStack(Tumbler("north")), new BlockSelection { Position = pos }, ref failure));
            Assert.Equal("notenoughspace", failure);

            Ba.SetBlock(0, crankPos);
            Assert.True(Tumbler("north").TryPlaceBlock(host.Server.World, host.Player, new ItemStack(Tumbler("north")), new BlockSelection { Position = pos }, ref failure));
            Assert.Equal("composttumblercrank-north", Ba.GetBlock(crankPos).Code.Path);
            Ba.BreakBlock(pos, host.Player);
            // Breaking the tumbler also removes its crank.
            Assert.Equal(0, Ba.GetBlock(crankPos).Id);

            // Setting a west tumbler directly still adds its crank to the east, and breaking the
            // crank removes the tumbler; only the two tumblers drop.
            Ba.SetBlock(Tumbler("west").Id, pos);
            Assert.Equal("composttumblercrank-west", Ba.GetBlock(pos.AddCopy(BlockFacing.EAST)).Code.Path);
            Ba.BreakBlock(pos.AddCopy(BlockFacing.EAST), host.Player);
            Assert.Equal(0, Ba.GetBlock(pos).Id);
            Assert.Equal(new[] { "ralnerel:composttumbler-north", "ralnerel:composttumbler-west" }, Program.DropsAt(pos));
        }

        [Fact]
        public void ASealedBatchIsTumbledAndFinishesIntoTheSlots()
        {
            var host = Program.Host;
            // A barrel recipe of 8 rot into 2 compost, sealed 480 hours, is added on each side
            // that has no barrel recipes yet.
            foreach (var api in new ICoreAPI[] { host.Server, host.Client })
            {
                var recipes = api.ModLoader.GetModSystem<RecipeRegistrySystem>().BarrelRecipes;
                if (recipes.Count > 0) continue;
                Program.Item("rot");
                Program.Item("compost").MaxStackSize = 64;
                var output = new BarrelOutputStack { Type = EnumItemClass.Item, Code = new AssetLocation("compost"), StackSize = 2 };
                output.Resolve(api.World);
                recipes.Add(new BarrelRecipe { Ingredients = new[] { new BarrelRecipeIngredient { Code = new AssetLocation("rot"), Quantity = 8 } }, Output = output, SealHours = 480 });
            }
            var rot = host.Server.World.GetItem(new AssetLocation("rot"));
            var pos = new BlockPos(420, 10, 400);
            Ba.SetBlock(Tumbler("west").Id, pos);
            var tumbler = Ba.GetBlockEntity<BlockEntityCompostTumbler>(pos);
            var player = host.Player;
            // The player stands next to the tumbler.
            player.Entity.Pos.SetPos(420, 11, 402);

            // The client opens the dialog, which opens the inventory on the server.
            host.Client.World.BlockAccessor.GetBlockEntity<BlockEntityCompostTumbler>(pos).OnPlayerInteract(player, 0);
            var dialog = host.Client.Gui.OpenedGuis.OfType<GuiDialogCompostTumbler>().Single();
            Assert.True(tumbler.Inventory.HasOpened(player));

            tumbler.Inventory[0].Itemstack = new ItemStack(rot, 16);
            tumbler.Inventory[1].Itemstack = new ItemStack(rot, 5);
            tumbler.MarkDirty(true);
            host.Advance(0.5f);
            // Slot 2 holds 5, short of a multiple of 8, so the preview asks for 3 more and sealing
            // is refused, leaving the slot as it was and closing the inventory.
            Assert.Equal("Add 3 more matching items to slot 2, or remove it.", dialog.SingleComposer.GetDynamicText("previewtext").Text);
            dialog.SingleComposer.GetElement("sealbutton").OnClick();
            Assert.Equal("Add 3 more matching items to slot 2, or remove it.", player.Messages.Last());
            Assert.Equal(5, tumbler.Inventory[1].StackSize);
            Assert.False(tumbler.Inventory.HasOpened(player));

            tumbler.Inventory[1].Itemstack = new ItemStack(rot, 12);
            Assert.Equal("Slot 2 needs a multiple of 8 items.", tumbler.GetCompostPreviewText());
            tumbler.Inventory[1].Itemstack = new ItemStack(rot, 8);
            // 16 + 8 = 24 rot makes 3 batches of 2, shown as 6 compost.
            Assert.Equal("Output: 6x game:item-compost", tumbler.GetCompostPreviewText());
            host.Client.Network.SendBlockEntityPacket(pos, BlockEntityCompostTumbler.SealPacketId);
            // 480 seal hours are 20.0 days.
            Assert.Equal("Sealed 3 compost batches. Composting: 20.0 days remaining", player.Messages.Last());
            Assert.True(tumbler.Inventory.All(s => s.Empty));

            var info = new StringBuilder();
            tumbler.GetBlockInfo(player, info);
            Assert.Equal("Composting: 20.0 days remaining\nCan be tumbled", info.ToString().Trim().ReplaceLineEndings("\n"));

            // Cranking while sneaking: a cancelled hold keeps its progress, the rest takes a day off.
            var crank = Ba.GetBlock(pos.AddCopy(BlockFacing.EAST));
            var atCrank = new BlockSelection { Position = pos.AddCopy(BlockFacing.EAST) };
            player.Entity.Controls.Sneak = true;
            try
            {
                Assert.True(crank.OnBlockInteractStart(host.Server.World, player, atCrank));
                // A 1.8 s hold is still going, so the step returns true; cancelling keeps that
                // progress, and the next 1.8 s completes the crank turn, taking one day off.
                Assert.True(crank.OnBlockInteractStep(1.8f, host.Server.World, player, atCrank));
                crank.OnBlockInteractCancel(1.8f, host.Server.World, player, atCrank, EnumItemUseCancelReason.ReleasedMouse);
                crank.OnBlockInteractStart(host.Server.World, player, atCrank);
                Assert.False(crank.OnBlockInteractStep(1.8f, host.Server.World, player, atCrank));
                Assert.Equal("Composting: 19.0 days remaining", player.Messages.Last());
                crank.OnBlockInteractStart(host.Server.World, player, atCrank);
                // Right after a tumble the crank refuses with a one-day wait.
                Assert.Equal("The tumbler can be tumbled again in 1.0 days.", player.Messages.Last());
            }
            finally { player.Entity.Controls.Sneak = false; }

            // While sealed, the body reports the time left; the moving parts are drawn at the tumbler.
            Tumbler("west").OnBlockInteractStart(host.Server.World, player, new BlockSelection { Position = pos });
            Assert.Equal("Composting: 19.0 days remaining", player.Messages.Last());
            // One moving-part mesh is drawn with x translation 0 and z translation -2 in its model
            // matrix.
            Assert.Contains(host.Client.Render.RenderedMultiTextureMeshes, m => m.ModelMatrix[12] == 0 && m.ModelMatrix[14] == -2);

            // Slot 0 was refilled meanwhile, so its compost is dropped instead.
            tumbler.Inventory[0].Itemstack = new ItemStack(rot, 1);
            // Moving the start hours 19 days ahead ends the remaining 19.0 days.
            host.StartHours += 19 * 24;
            host.Advance(3.5f);
            // Each slot gets its own batches' output: slot 1's 8 rot give 2 compost; slot 0 was
            // refilled, so its 4 compost from 16 rot are dropped.
            Assert.Equal(new[] { "rot 1", "compost 2" }, tumbler.Inventory.Take(2).Select(s => s.Itemstack.Collectible.Code.Path + " " + s.StackSize));
            Assert.Contains("game:compost", Program.DropsAt(pos));
            info.Clear();
            tumbler.GetBlockInfo(player, info);
            // The finished tumbler reports two of its four slots loaded.
            Assert.Equal("Loaded slots: 2/4", info.ToString().Trim());
        }

        [Fact]
        public void BreakingASealedTumblerGivesBackItsInputsAndLegacySavesMoveToSlotZero()
        {
            var host = Program.Host;
            var pos = new BlockPos(430, 10, 400);
            Ba.SetBlock(Tumbler("east").Id, pos);
            var tumbler = Ba.GetBlockEntity<BlockEntityCompostTumbler>(pos);
            var compost = new ItemStack(Program.Item("compost"), 2);
            var rot = new ItemStack(Program.Item("rot"), 8);

            var legacy = new TreeAttribute();
            legacy.SetItemstack("pendingOutputStack", compost);
            // A save with the single "pendingOutputStack" key is loaded and written back as
            // "pendingOutputStack0".
            tumbler.FromTreeAttributes(legacy, host.Server.World);
            var saved = new TreeAttribute();
            tumbler.ToTreeAttributes(saved);
            Assert.Null(saved.GetItemstack("pendingOutputStack"));
            var moved = saved.GetItemstack("pendingOutputStack0");
            Assert.True(moved.ResolveBlockOrItem(host.Server.World));
            Assert.Equal("compost", moved.Collectible.Code.Path);

            saved.SetItemstack("pendingInputStack0", rot);
            saved.SetBool("sealedBatch", true);
            // The batch is marked sealed with 100 hours still to go and rot as slot 0's input.
            saved.SetDouble("finishTotalHours", host.Server.World.Calendar.TotalHours + 100);
            tumbler.FromTreeAttributes(saved, host.Server.World);
            Ba.BreakBlock(pos, host.Player);
            // Breaking the sealed tumbler drops the rot input and the tumbler itself.
            Assert.Equal(new[] { "game:rot", "ralnerel:composttumbler-east" }, Program.DropsAt(pos).Order());
        }

        [Fact]
        public void TheHeldTumblerUsesTheHandTransformFile()
        {
            var capi = Program.Host.Client;
            var block = capi.World.GetBlock(new AssetLocation("ralnerel", "composttumbler-north"));
            var path = Path.Combine(Program.DataPath, "ModConfig", "composttweak-handtransform.json");
            var info = new ItemRenderInfo();
            block.OnBeforeRender(capi, new ItemStack(block), EnumItemRenderTarget.HandTp, ref info);
            // The default held scale is 0.45, and the file written holds RotZ -81.
            Assert.Equal(0.45f, info.Transform.Scale);
            Assert.Equal(-81f, (float)JObject.Parse(File.ReadAllText(path))["RotZ"]);

            File.WriteAllText(path, "{ \"Scale\": 0.9, \"X\": 1 }");
            // The write time is moved ahead so the change is picked up on the next render, here
            // for the off-hand target.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
            block.OnBeforeRender(capi, new ItemStack(block), EnumItemRenderTarget.HandTpOff, ref info);
            Assert.Equal(0.9f, info.Transform.Scale);
            Assert.Equal(1f, info.Transform.Translation.X);

            // A save with a syntax error keeps the transform in use.
            File.WriteAllText(path, "{ \"Scale\": ");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(2));
            block.OnBeforeRender(capi, new ItemStack(block), EnumItemRenderTarget.HandTp, ref info);
            Assert.Equal(0.9f, info.Transform.Scale);
        }
    }
}
