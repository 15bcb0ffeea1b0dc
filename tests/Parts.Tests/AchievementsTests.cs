/*
 * Tests the achievements part against the one shared host from Program. It covers loading of the
 * code, domain and JSON achievements, unlocks from placing and mining blocks, from patched
 * crafting, work and life events, from dialogue triggers and client packets, the reset commands,
 * the journal hotkey, and removal of the Harmony patches. All tests act on the same player, so
 * each begins with Fresh to clear earlier unlocks and items. Unlocks are read through
 * AchievementsApi for the player's entity.
 */
using Achievements;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Parts.Tests
{
    public class AchievementsTests
    {
        /// <summary>
        /// Every test uses this one host player; its entity carries the achievements behavior that
        /// Fresh resets.
        /// </summary>
        private static EntityPlayer Player => Program.Host.Player.Entity;
        private static bool Got(string id) => AchievementsApi.IsAchievementUnlockedForPlayer(id, Player);

        /// <summary>
        /// Clears the player's unlocks and empties every slot of every inventory, so counts such as
        /// the single reward stack in the hotbar see only what the current test added; returns the
        /// behavior.
        /// </summary>
        private static EntityBehaviorAchievements Fresh()
        {
            var behavior = Player.GetBehavior<EntityBehaviorAchievements>();
            behavior.ResetAchievements();
            foreach (var inventory in Program.Host.Player.InventoryManager.Inventories.Values)
            {
                foreach (var slot in inventory) slot.Itemstack = null;
            }
            return behavior;
        }

        [Fact]
        public void BuiltInAndJsonAchievementsLoadAndTheConfigIsWritten()
        {
            // The total here, 38, is the same total the journal title shows as "1/38" in the
            // hotkey test.
            var ids = Achievements.Achievements.GetAllAchievements().Select(a => a.GetAchievementID()).ToList();
            // 22 in code, 3 in the part's own domain and 8 lore ones from its data, 5 of the host's.
            Assert.Equal(22 + 3 + 8 + 5, ids.Count);
            Assert.Contains("placeanvil", ids);
            // The id "unfinished" must not load, and Single fails if "placeanvil" were registered
            // twice.
            Assert.DoesNotContain("unfinished", ids);
            Assert.Single(ids, "placeanvil");
            // Among the ids whose mod id is "achievements", completionist must come last in load
            // order.
            Assert.Equal("completionist", ids.Where(id => Achievements.Achievements.GetAchievementFromID(id).GetModID() == "achievements").Last());
            // Loading writes the config file under ModConfig in the data path.
            Assert.True(File.Exists(Path.Combine(Program.DataPath, "ModConfig", "achievementsconfig.json")));
            Assert.Contains(Program.Host.Client.ChatMessages, m => m == "Press L to open the achievements journal.");
        }

        [Fact]
        public void PlacingAMatchingBlockUnlocksWithARewardAndAnAnnouncement()
        {
            var host = Program.Host;
            Fresh();
            Program.Item("gear-rusty");
            // Place returns the anvil block; its position is then cleared with block id 0 so
            // PlaceBlock can place it as the player does and fire the unlock.
            var anvil = Program.Place("anvil-iron", new BlockPos(600, 10, 600));
            host.Server.World.BlockAccessor.SetBlock(0, new BlockPos(600, 10, 600));
            Assert.True(host.PlaceBlock(anvil, new BlockPos(600, 10, 600)));
            Assert.True(Got("placeanvil"));
            // Fresh emptied the inventories, so the only hotbar stack is the reward: two rusty
            // gears.
            Assert.Equal("gear-rusty 2", host.Player.InventoryManager.Inventories["hotbar"].Where(s => !s.Empty).Select(s => s.Itemstack.Collectible.Code.Path + " " + s.StackSize).Single());

            Program.Place("log-grown-oak-ud", new BlockPos(601, 10, 600), EnumBlockMaterial.Wood);
            // The active slot is emptied so the log is mined bare-handed.
            host.Player.InventoryManager.ActiveHotbarSlot.Itemstack = null;
            host.MineBlock(new BlockPos(601, 10, 600));
            Assert.True(Got("breaklog"));
        }

        [Fact]
        public void AllOtherBuiltInsUnlockTheCompletionistAndResetClearsThem()
        {
            var host = Program.Host;
            Fresh();
            // Unlocks each of the part's own achievements except completionist, checking before
            // each unlock that completionist is still locked, so it unlocks only once all the
            // others are.
            foreach (var achievement in Achievements.Achievements.GetAllAchievements().Where(a => a.GetModID() == "achievements" && a.GetAchievementID() != "completionist"))
            {
                Assert.False(Got("completionist"));
                AchievementsApi.UnlockAchievementForPlayer(achievement.GetAchievementID(), Player);
            }
            Assert.True(Got("completionist"));
            // A client's unlock request reaches the server as an entity packet.
            host.Client.Network.SendEntityPacket(Player.EntityId, 10101010, System.Text.Encoding.UTF8.GetBytes("findingguidance"));
            // The unlock is checked straight after sending, with no host advance between.
            Assert.True(Got("findingguidance"));
            // 25 achievements carry the part's mod id, completionist included, plus the lore one
            // findingguidance: 26 reset.
            Assert.Equal("Reset 26 achievements for your player.", host.RunCommand("/ach reset"));
            Assert.False(Got("firstflint"));
            // An unknown player name is answered with this message instead of a reset.
            Assert.Equal("Online player 'nobody' was not found.", host.RunCommand("/achievements reset nobody"));
        }

        [Fact]
        public void TheJournalHotkeyOpensTheJournalWithTheCount()
        {
            var host = Program.Host;
            Fresh();
            AchievementsApi.UnlockAchievementForPlayer("firstflint", Player);
            Assert.True(host.Client.Input.PressHotKey("ach-journal"));
            var journal = host.Client.Gui.OpenedGuis.OfType<Vintagestory.API.Client.GuiDialogGeneric>().Single();
            var composer = journal.Composers["achList"];
            // One unlocked, firstflint, out of the 38 loaded.
            Assert.Equal("Achievements (1/38)", composer.Title);
            var tabs = composer.Elements.Values.Where(e => e.GetType().Name == "GuiElementJournalTab").ToArray();
            Assert.Equal(4, tabs.Length);
            // Clicking the second of the four tabs lists the 25 achievements of the part's own mod
            // id.
            tabs[1].OnMouseDownOnElement(host.Client, null);
            Assert.Equal(25, journal.Composers["achList"].Elements.Values.Count(e => e.GetType().Name == "GuiElementAchievementIcon"));
            // Each row shows the achievement's description from the lang file.
            var texts = journal.Composers["achList"].Elements.Values.Select(e => e.Text ?? "").ToList();
            Assert.Contains("Knap your first flint tool.", texts);
            // No raw lang key ("achievement-" prefix) and no "donateat" text may reach the rows.
            Assert.DoesNotContain(texts, t => t.Contains("achievement-") || t.Contains("donateat"));
            // A second press of the same hotkey closes the journal.
            Assert.True(host.Client.Input.PressHotKey("ach-journal"));
            Assert.Empty(host.Client.Gui.OpenedGuis.OfType<Vintagestory.API.Client.GuiDialogGeneric>());

            // A player without the behavior: the journal closes itself, and the next press opens it anew.
            var behavior = Player.GetBehavior<EntityBehaviorAchievements>();
            // The behavior is put back in the finally block so later tests still find it on the
            // player.
            Player.SidedBehaviors.Remove(behavior);
            try { Assert.True(host.Client.Input.PressHotKey("ach-journal")); }
            finally { Player.SidedBehaviors.Add(behavior); }
            Assert.Empty(host.Client.Gui.OpenedGuis.OfType<Vintagestory.API.Client.GuiDialogGeneric>());
            // With the behavior back, the next press opens the journal again; it is closed right
            // away so no dialog stays open for other tests.
            Assert.True(host.Client.Input.PressHotKey("ach-journal"));
            Assert.Single(host.Client.Gui.OpenedGuis.OfType<Vintagestory.API.Client.GuiDialogGeneric>()).TryClose();
        }

        [Fact]
        public void PatchedCraftingAndWorkUnlockTheirAchievements()
        {
            var host = Program.Host;
            var world = host.Server.World;
            Fresh();
            var player = host.Player;

            var knapping = new BlockPos(610, 10, 600);
            Program.Place("knappingsurface", knapping);
            // The knapping surface's finish check is called directly with the player; the host
            // then advances a little before the unlock is checked.
            new BlockEntityKnappingSurface { Api = host.Server, Pos = knapping }.CheckIfFinished(player);
            host.Advance(0.1f);
            Assert.True(Got("firstflint"));

            var clay = new BlockPos(611, 10, 600);
            Program.Place("clayform", clay);
            // The first clay form still has 3 voxels left and is not finished; the second, with
            // the default, finishes.
            new BlockEntityClayForm { Api = host.Server, Pos = clay, VoxelsLeft = 3 }.CheckIfFinished(player, 1);
            new BlockEntityClayForm { Api = host.Server, Pos = clay }.CheckIfFinished(player, 2);
            host.Advance(0.1f);
            Assert.True(Got("firstclay"));

            var copper = new Item { Code = new AssetLocation("ingot-copper") };
            copper.Variant["metal"] = "copper";
            // Taking a copper ingot out of the mold unlocks firstcopper at once.
            new BlockEntityIngotMold { ContentsLeft = new ItemStack(copper) }.TryTakeIngot(player, new Vec3d(0.2, 0, 0));
            Assert.True(Got("firstcopper"));
            var bronze = new Item { Code = new AssetLocation("pickaxehead-tinbronze") };
            bronze.Variant["material"] = "tinbronze";
            // This hardened tool mold at fill level 50 yields nothing and so unlocks no bronze
            // achievement.
            Assert.False(new BlockEntityToolMold { MetalContent = new ItemStack(bronze), FillLevel = 50, IsHardened = true }.TryTakeContents(player));
            Assert.False(Got("firstbronze"));

            var steel = new JsonItemStack { Code = new AssetLocation("ingot-steel") };
            steel.ResolvedItemStack = new ItemStack(Program.Item("ingot-steel"));
            var anvil = new BlockEntityAnvil { SelectedRecipe = new SmithingRecipe { Output = steel }, SelectedRecipeId = 3, VoxelsLeft = 1 };
            // With one voxel left the steel recipe is not finished; only at 0 voxels does the same
            // check unlock firststeel.
            anvil.CheckIfFinished(player);
            Assert.False(Got("firststeel"));
            anvil.VoxelsLeft = 0;
            anvil.CheckIfFinished(player);
            Assert.True(Got("firststeel"));

            var bread = new Item { Code = new AssetLocation("bread-spelt-perfect") };
            bread.Variant["state"] = "perfect";
            var oven = new BlockEntityOven();
            // Slot 1 of the oven holds the perfect bread that TryTake gives the player.
            oven[1].Itemstack = new ItemStack(bread);
            oven.TryTake(player);
            Assert.True(Got("makebread"));

            var translocator = new BlockEntityStaticTranslocator();
            // DoRepair is private, so it is reached through Harmony's AccessTools and invoked by
            // reflection.
            AccessTools.Method(typeof(BlockEntityStaticTranslocator), "DoRepair").Invoke(translocator, new object[] { player });
            Assert.True(Got("repairtranslocator"));

            var knife = new GridRecipe { Output = new CraftingRecipeIngredient { Code = new AssetLocation("knife-flint"), ResolvedItemStack = new ItemStack(Program.Item("knife-flint")) } };
            // Consuming the inputs of a grid recipe whose output is a flint knife counts as
            // crafting it.
            knife.ConsumeInput(player, new[] { new ItemSlot() }, 3);
            Assert.True(Got("craftknife"));

            var honeycomb = new ItemSlot { Itemstack = new ItemStack(Program.Item("honeycomb"), 2) };
            var handling = EnumHandling.PassThrough;
            // Ending a 1.5 s squeeze of the held honeycomb unlocks squeezehoneycomb.
            new CollectibleBehaviorSqueezable(honeycomb.Itemstack.Collectible).OnHeldInteractStop(1.5f, honeycomb, Player, null, null, ref handling);
            Assert.True(Got("squeezehoneycomb"));
        }

        [Fact]
        public void PatchedLifeEventsUnlockTheirAchievements()
        {
            var host = Program.Host;
            Fresh();
            var player = host.Player;

            var breadSlot = new ItemSlot { Itemstack = new ItemStack(Program.Item("bread-spelt-cooked")) };
            // Ending a plain held interaction is not eating; only tryEatStop unlocks eatbread.
            breadSlot.Itemstack.Collectible.OnHeldInteractStop(0.5f, breadSlot, Player, null, null);
            Assert.False(Got("eatbread"));
            breadSlot.Itemstack.Collectible.tryEatStop(1f, breadSlot, Player);
            Assert.True(Got("eatbread"));

            var wolf = host.TrySpawnCreature("wolf-male", new Vec3d(620, 10, 600));
            player.InventoryManager.ActiveHotbarSlot.Itemstack = null;
            ((EntityAgent)wolf).Die(EnumDespawnReason.Death, new DamageSource { Source = EnumDamageSource.Player, SourceEntity = Player });
            Assert.True(Got("killwolf"));
            Assert.True(Got("packleader"));

            // A bear hit by the player's thrown stone, dying later of something else.
            var bear = new EntityAgent { Code = new AssetLocation("bear-brown-adult"), Api = host.Server, World = host.Server.World, EntityId = 9001 };
            // The damage comes from a thrown stone fired by the player, and the later fall death
            // still credits the player with goliath.
            bear.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Player, SourceEntity = new EntityThrownStone { FiredBy = Player }, CauseEntity = Player }, 5);
            Assert.False(Got("goliath"));
            bear.Die(EnumDespawnReason.Death, new DamageSource { Source = EnumDamageSource.Fall });
            Assert.True(Got("goliath"));

            var bobber = new EntityBobber();
            bobber.Hook(new EntityFish { Code = new AssetLocation("fish") });
            // The fish is hooked first, then caught by the player.
            bobber.TryCatchFish(Player);
            Assert.True(Got("firstfishcaught"));

            // Ten different flower items reach the inventory; the tenth unlocks flowercollector.
            for (int i = 0; i < 10; i++) Assert.True(player.InventoryManager.TryGiveItemstack(new ItemStack(Program.Item($"flower-kind{i}-free"))));
            Assert.True(Got("flowercollector"));

            var axe = new ItemAxe { Code = new AssetLocation("axe-felling-copper") };
            var tree = new BlockPos(630, 10, 600);
            Program.Place("log-grown-oak-ud", tree, EnumBlockMaterial.Wood);
            Program.Place("log-grown-oak-ud", tree.UpCopy(), EnumBlockMaterial.Wood);
            // Felling two stacked logs with the axe counts one tree in the player's watched
            // "achievements" tree.
            Assert.True(axe.OnBlockBrokenWith(host.Server.World, Player, new ItemSlot(), new BlockSelection { Position = tree }));
            Assert.Equal(1, Player.WatchedAttributes.GetTreeAttribute("achievements").GetInt("woodcutterTreesFelled"));

        }

        [Fact]
        public void ADialogueGivingTheTreasureMapUnlocksTheLoreAchievementWithItsReward()
        {
            var host = Program.Host;
            Fresh();
            // The rough gem items are looked up first; the map's reward is one of them, asserted
            // as the only hotbar stack.
            foreach (var gem in new[] { "emerald", "diamond", "olivine_peridot" }) Program.Item($"gem-{gem}-rough");
            var dialogue = new DialogueController(Player);
            // The dialogue's giveitemstack trigger with the treasure hunter map code unlocks the
            // lore achievement.
            dialogue.Trigger(Player, "giveitemstack", new JsonObject(Newtonsoft.Json.Linq.JToken.Parse("{ \"code\": \"locatormap-treasurehunter\" }")));
            Assert.True(Got("findingguidance"));
            Assert.Equal("lore", Achievements.Achievements.GetAchievementFromID("findingguidance").GetModID());
            Assert.Matches("^gem-.*-rough$", host.Player.InventoryManager.Inventories["hotbar"].Single(s => !s.Empty).Itemstack.Collectible.Code.Path);
            // The unlock is announced in the client's chat as its latest message.
            Assert.Contains("You unlocked the achievement Finding Guidance!", host.Client.ChatMessages.Last());
        }

        [Fact]
        public void APlayersDeathByAFallUnlocksLongFall()
        {
            Fresh();
            // The player is killed by a fall and respawned in the finally block so later tests
            // have a living player.
            Program.Host.KillPlayer(new DamageSource { Source = EnumDamageSource.Fall });
            try { Assert.True(Got("longfall")); }
            finally { Program.Host.RespawnPlayer(); }
        }

        [Fact]
        public void DisposeRemovesThePatches()
        {
            var host = Program.Host;
            var system = host.Server.ModLoader.GetModSystem<AchievementsModSystem>();
            try
            {
                // Dispose must leave no patch under the Harmony id "achievements"; Start and
                // StartServerSide in the finally block restore the system for later tests.
                system.Dispose();
                Assert.False(Harmony.HasAnyPatches("achievements"));
            }
            finally
            {
                system.Start(host.Server);
                system.StartServerSide(host.Server);
            }
        }
    }
}
