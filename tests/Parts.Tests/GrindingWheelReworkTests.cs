/*
 * Exercises the grinding-wheel mod against the shared test host by placing one wheel block,
 * putting a test item in the player's active hotbar slot and calling the wheel's interact start,
 * step and cancel methods directly. The tests share that single wheel and the player's hand, so
 * each test first calls Hold to set up the item before any grinding call. They check four things:
 * the mod's config file is normalized on start, Harmony patches are counted across the two sides,
 * only enabled tools are accepted, and the sharpened buff is set by the tool's code patterns.
 */
using GameApi.Host;
using GrindingWheelRework;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Parts.Tests
{
    public class GrindingWheelReworkTests
    {
        /// <summary>
        /// Created lazily so the wheel block is registered and placed at (10, 3, 10) only once, on
        /// first use by any test; every helper then reaches the wheel through this position.
        /// </summary>
        private static readonly Lazy<BlockSelection> wheelAt = new(() =>
        {
            World world = Program.Host.Server.World;
            var wheel = world.Register(new BlockGrindingWheel { Code = new AssetLocation("grindingwheel-granite"), EntityClass = "GrindingWheel" });
            var sel = new BlockSelection { Position = new BlockPos(10, 3, 10) };
            world.BlockAccessor.SetBlock(wheel.Id, sel.Position);
            return sel;
        });

        /// <summary>
        /// Looked up again on each access rather than cached, so it always returns whatever block
        /// currently stands at the shared position.
        /// </summary>
        private static BlockGrindingWheel Wheel => (BlockGrindingWheel)Program.Host.Server.World.BlockAccessor.GetBlock(wheelAt.Value.Position);
        private static BlockEntityGrindingWheel WheelEntity => Program.Host.Server.World.BlockAccessor.GetBlockEntity<BlockEntityGrindingWheel>(wheelAt.Value.Position);

        /// <summary>
        /// Builds a fresh item with durability 400 and the buffable behavior, plus the sharpenable
        /// behavior when asked. It puts the item in the player's active hotbar slot and aims the
        /// player at the wheel, and it returns the slot so tests can read the stack after grinding
        /// has changed it.
        /// </summary>
        private static ItemSlot Hold(string code, bool sharpenable = false)
        {
            var item = new Item { Code = new AssetLocation(code), Durability = 400 };
            item.CollectibleBehaviors = sharpenable
                ? new CollectibleBehavior[] { new CollectibleBehaviorBuffable(item), new CollectibleBehaviorSharpenable(item) }
                : new CollectibleBehavior[] { new CollectibleBehaviorBuffable(item) };
            var player = Program.Host.Player;
            player.InventoryManager.ActiveHotbarSlot.Itemstack = new ItemStack(item);
            player.CurrentBlockSelection = wheelAt.Value;
            return player.InventoryManager.ActiveHotbarSlot;
        }

        /// <summary>
        /// Reports whether the wheel accepted the interaction. The finally block resets Sneak even
        /// when the call throws, so a later test that starts standing is not affected by this one.
        /// </summary>
        private static bool StartGrinding(bool sneak)
        {
            var player = Program.Host.Player;
            player.Entity.Controls.Sneak = sneak;
            try { return Wheel.OnBlockInteractStart(Program.Host.Server.World, player, wheelAt.Value); }
            finally { player.Entity.Controls.Sneak = false; }
        }

        /// <summary>
        /// Cancels as though the mouse was released after one second; the tests call it after each
        /// accepted start so that GrindingPlayer is cleared before the next case.
        /// </summary>
        private static void StopGrinding() =>
            Wheel.OnBlockInteractCancel(1, Program.Host.Server.World, Program.Host.Player, wheelAt.Value, EnumItemUseCancelReason.ReleasedMouse);

        [Fact]
        public void ConfigIsCreatedWithDefaultsAndAnEditedFileIsNormalizedAndStoredAgain()
        {
            var host = Program.Host;
            // The config file sits under the host's data path; its default contents are written
            // when the mod system first starts on the host.
            string file = Path.Combine(Program.DataPath, "ModConfig", "grindingwheelrework.json");
            var stored = JObject.Parse(File.ReadAllText(file));
            Assert.Equal("CritChance", (string)stored["Buffs"]["DefaultBuffBehaviorForRepairableItems"]);
            Assert.Equal(38, stored["Items"]["DisabledRepairableItemCodePatterns"].Count());

            // The edited file has an unknown buff name, a negative percent, a pattern with spaces
            // around it and an empty pattern, and it leaves out the Items section and other Buffs
            // keys.
            File.WriteAllText(file, "{\"Buffs\":{\"DefaultBuffBehaviorForRepairableItems\":\"Bogus\",\"MaxSharpenedBonusPercent\":-5,\"NoBuffItemCodePatterns\":[\" game:hoe-* \",\"\"]}}");
            var system = new GrindingWheelReworkModSystem();
            try
            {
                // Starting a second mod system instance reads the edited file and writes the
                // normalized version back. The assertions that follow compare that stored result
                // against the edited values.
                system.Start(host.Server);
                stored = JObject.Parse(File.ReadAllText(file));
                Assert.Equal("CritChance", (string)stored["Buffs"]["DefaultBuffBehaviorForRepairableItems"]);
                // The negative percent is stored as 0, and a 0 percent cap gives a maximum
                // multiplier of 1.0.
                Assert.Equal(0f, (float)stored["Buffs"]["MaxSharpenedBonusPercent"]);
                Assert.Equal(new[] { "game:hoe-*" }, stored["Buffs"]["NoBuffItemCodePatterns"].ToObject<string[]>());
                Assert.Equal(4, stored["Buffs"]["MiningSpeedBuffItemCodePatterns"].Count());
                Assert.Equal(14, stored["Items"]["RepairableItemCodePatterns"].Count());
                Assert.Equal(1.0, GrindingWheelLogic.GetMaxSharpenedMultiplier());
            }
            finally
            {
                // Disposes the extra instance, deletes the file and puts the default config back
                // into the static logic, so that the other tests see default values.
                system.Dispose();
                File.Delete(file);
                GrindingWheelLogic.SetConfig(GrindingWheelReworkConfig.CreateDefault());
            }
        }

        [Fact]
        public void HarmonyIsInstalledOnceAndRemovedWhenTheLastSideDisposes()
        {
            var host = Program.Host;
            var canBuff = AccessTools.Method(typeof(BlockEntityGrindingWheel), "canBuff");
            // The host runs two sides, yet canBuff carries only one prefix, so installing on the
            // second side does not add the patch again.
            Assert.Single(Harmony.GetPatchInfo(canBuff).Prefixes);
            var systems = host.Sides.Select(api => api.ModLoader.GetModSystem<GrindingWheelReworkModSystem>()).ToArray();
            try
            {
                // After the first side is disposed the patches stay, because the other side still
                // uses them; they are removed only once the second side is disposed.
                systems[0].Dispose();
                Assert.True(Harmony.HasAnyPatches("grindingwheelrework"));
                systems[1].Dispose();
                Assert.False(Harmony.HasAnyPatches("grindingwheelrework"));
            }
            finally
            {
                // Starts both sides again whatever the assertions did. The check that follows
                // proves that restarting does not stack a second prefix.
                foreach (var api in host.Sides) api.ModLoader.GetModSystem<GrindingWheelReworkModSystem>().Start(api);
            }
            Assert.Single(Harmony.GetPatchInfo(canBuff).Prefixes);
        }

        [Fact]
        public void TheWheelTakesEnabledToolsAndLeavesOtherItemsToTheHost()
        {
            // An iron axe without the sharpenable behavior is accepted, and cancelling clears
            // GrindingPlayer.
            Hold("axe-felling-iron");
            Assert.True(StartGrinding(true));
            StopGrinding();
            Assert.Null(WheelEntity.GrindingPlayer);

            Hold("axe-felling-flint", sharpenable: true);
            // A flint axe is refused even though it carries the sharpenable behavior, while an
            // iron sword is accepted only when it has that behavior.
            Assert.False(StartGrinding(true));
            Hold("sword-iron", sharpenable: true);
            Assert.True(StartGrinding(true));
            StopGrinding();
            Hold("sword-iron");
            Assert.False(StartGrinding(true));
        }

        [Fact]
        public void GrindingWearsMaxDurabilityAndSharpensUpToTheConfiguredCap()
        {
            // A pickaxe with durability 400 is ground over 12 steps. The finally block cancels the
            // grinding even when a step assertion fails, so the player is not left grinding.
            var slot = Hold("pickaxe-iron");
            Assert.True(StartGrinding(true));
            try
            {
                // While grinding, the held third-person use animation is bladegrinding; once
                // grinding stops, it goes back to interactstatic.
                Assert.Equal("bladegrinding", slot.Itemstack.Collectible.GetHeldTpUseAnimation(slot, Program.Host.Player.Entity));
                for (int i = 0; i < 12; i++) Assert.True(Wheel.OnBlockInteractStep(i, Program.Host.Server.World, Program.Host.Player, wheelAt.Value));
            }
            finally
            {
                StopGrinding();
            }
            var stack = slot.Itemstack;
            Assert.Equal("interactstatic", stack.Collectible.GetHeldTpUseAnimation(slot, Program.Host.Player.Entity));
            // Twelve steps take 12 off both the maximum and the remaining durability: 400 - 12 =
            // 388.
            Assert.Equal(388, stack.Collectible.GetMaxDurability(stack));
            Assert.Equal(388, stack.Collectible.GetRemainingDurability(stack));

            // A pickaxe receives a mining-speed buff capped at 0.1, and the buff's text shows the
            // value as a percentage together with the uses that remain.
            var buff = CollectibleBehaviorBuffable.GetItemBuffs(stack).Single();
            Assert.Equal("miningspeed", buff.StatCode);
            Assert.Equal(0.1f, buff.Value, 4);
            Assert.Equal(97, buff.RemainingUses);
            Assert.Equal("Sharpened: +10% mining speed, 97 uses left", buff.ToString());
        }

        [Fact]
        public void TheSharpenedBuffFollowsTheToolsPatterns()
        {
            var knife = Hold("knife-generic-iron").Itemstack;
            // The buff is added with 0.5, but the stored value comes out as 0.1, so the added
            // value is limited to the default cap. Its stat is crit chance because of the knife's
            // code pattern.
            CollectibleBehaviorBuffable.AddBuff(knife, new AppliedCollectibleBuff { Code = "sharpened", Value = 0.5f });
            var buff = CollectibleBehaviorBuffable.GetItemBuffs(knife).Single();
            Assert.Equal("critchance", buff.StatCode);
            Assert.Equal(0.1f, buff.Value, 4);
            Assert.Equal(100, buff.RemainingUses);
            Assert.Equal("Sharpened: +10% critical hit chance, 100 uses left", buff.ToString());

            var hoe = Hold("hoe-iron").Itemstack;
            // A hoe matches a no-buff pattern, so adding the sharpened buff leaves the stack with
            // no buffs.
            CollectibleBehaviorBuffable.AddBuff(hoe, new AppliedCollectibleBuff { Code = "sharpened", Value = 0.1f });
            Assert.Empty(CollectibleBehaviorBuffable.GetItemBuffs(hoe));

            // A sharpened buff already on a tool that gets none is dropped from its list; others stay.
            hoe.Attributes.GetOrAddTreeAttribute("buffs").GetOrAddTreeAttribute("sharpened").SetString("stat", "critchance");
            hoe.Attributes.GetOrAddTreeAttribute("buffs").GetOrAddTreeAttribute("blessed").SetString("stat", "critchance");
            Assert.Equal("blessed", CollectibleBehaviorBuffable.GetItemBuffs(hoe).Single().Code);
            // A buff other than sharpened uses the plain format of code, stat, value and uses.
            Assert.Equal("blessed: critchance +0 (0 uses)", CollectibleBehaviorBuffable.GetItemBuffs(hoe).Single().ToString());
        }

        [Fact]
        public void ListedBladesStartGrindingFromAStandingRightClick()
        {
            // A listed blade starts grinding without sneaking and makes the player the
            // GrindingPlayer.
            Hold("blade-falx-iron");
            Assert.True(StartGrinding(false));
            Assert.Same(Program.Host.Player, WheelEntity.GrindingPlayer);
            StopGrinding();
            Assert.Null(WheelEntity.GrindingPlayer);

            Hold("blade-longsword-iron");
            // The longsword blade is also accepted while standing, but no GrindingPlayer is set.
            Assert.True(StartGrinding(false));
            Assert.Null(WheelEntity.GrindingPlayer);
        }
    }
}
