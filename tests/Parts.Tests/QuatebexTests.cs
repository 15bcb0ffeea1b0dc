/*
 * Tests the quatebex part on the one host from Program: tombstone graves that take a dying
 * player's items and give them back, two-block caskets placed from items, a registry of casket
 * bases saved to quatebex-caskets.json, and respawning beside the nearest registered casket. All
 * tests share one booted world and player, so each works at its own coordinates and undoes changes
 * to the player in finally blocks where later tests would see them. UseCasket is the common way to
 * place a casket: it lays the ground block, hands the player a stack of two and fires the item's
 * held interaction. The casket file read here starts with the base at (-900, 5, -900) that Program
 * wrote before boot.
 */
using System.Reflection;
using Newtonsoft.Json.Linq;
using quatebex;
using quatebex.BlockEntities;
using quatebex.Blocks;
using quatebex.src;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;

namespace Parts.Tests
{
    public class QuatebexTests
    {
        /// <summary>
        /// Server-side block access; every placement and lookup in these tests goes through the
        /// server world.
        /// </summary>
        private static IBlockAccessor Ba => Program.Host.Server.World.BlockAccessor;
        /// <summary>
        /// Same path Program seeded before Start, so its contents show both the loaded base and the
        /// ones saved since.
        /// </summary>
        private static string CasketFile => Path.Combine(Program.DataPath, "world", "quatebex-caskets.json");

        /// <summary>
        /// Replaces whatever is in the given slot of one of the joined player's named inventories
        /// with a stack of two of the item.
        /// </summary>
        private static void Carry(string inventory, int slot, string code)
        {
            Program.Host.Player.InventoryManager.Inventories[inventory][slot].Itemstack = new ItemStack(Program.Item(code), 2);
        }

        /// <summary>The player, facing south, uses a casket item on the ground block below pos.</summary>
        private static EnumHandHandling UseCasket(string itemCode, BlockPos ground, string groundCode = "rock-granite")
        {
            var host = Program.Host;
            Program.Place(groundCode, ground);
            var slot = Program.Hold(itemCode);
            // Two in hand so the assertion below can tell that exactly one was used up rather than
            // the slot being emptied.
            slot.Itemstack.StackSize = 2;
            // The summary calls this facing south; with yaw 0 the tests expect the "-south"
            // variants and the head half one block south of the base.
            host.Player.Entity.Pos.Yaw = 0;
            var handling = EnumHandHandling.NotHandled;
            ((Item)slot.Itemstack.Collectible).OnHeldInteractStart(slot, host.Player.Entity, new BlockSelection { Position = ground }, null, true, ref handling);
            Assert.Equal(1, slot.Itemstack.StackSize);
            return handling;
        }

        [Fact]
        public void ClassesAreRegisteredAndTheConfigIsCreatedOrABrokenOneReplacedByDefaults()
        {
            var host = Program.Host;
            // The tombstone resolves to graveB, showing the part's block class is what the world
            // registered.
            Assert.IsType<graveB>(host.Server.World.GetBlock(new AssetLocation("quatebex:tombstone-granite")));
            // This part keeps its config in a QuateBex subfolder of ModConfig.
            string file = Path.Combine(Program.DataPath, "ModConfig", "QuateBex", "quatebex.json");
            Assert.True((bool)JObject.Parse(File.ReadAllText(file))["EnableTombstones"]);

            var system = host.Server.ModLoader.GetModSystem<quatebexModSystem>();
            // LoadConfig is private, so reflection calls it directly with the server api as its
            // one argument.
            var loadConfig = typeof(quatebexModSystem).GetMethod("LoadConfig", BindingFlags.NonPublic | BindingFlags.Instance);
            // A file that isn't valid JSON, together with the flag flipped in memory, shows that a
            // failed read swaps in defaults instead of keeping the old object.
            File.WriteAllText(file, "{ broken");
            system.Config.EnableTombstones = false;
            loadConfig.Invoke(system, new object[] { host.Server });
            Assert.True(system.Config.EnableTombstones);
            Assert.Contains(Logger.Entries, e => e.Contains("[QuateBex] Failed to read config, using defaults."));
            // With the file gone, loading again writes a new one.
            File.Delete(file);
            loadConfig.Invoke(system, new object[] { host.Server });
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void OnJoinThePlayersTypeKeepsItsContents()
        {
            // Read from the player entity type's server attributes after the join Program
            // performed at boot.
            Assert.True(Program.Host.Player.Entity.Properties.Server.Attributes.GetBool("keepContents"));
        }

        [Fact]
        public void OnDeathAGraveTakesThePlayersItemsNearWhereTheyFell()
        {
            var host = Program.Host;
            var entity = host.Player.Entity;
            // The spot holds a one-layer snow block over granite; the grave is expected in the
            // snow's place.
            var spot = new BlockPos(700, 10, 700);
            Program.Place("rock-granite", spot.DownCopy());
            Program.Place("snowlayer-1", spot);
            entity.Pos.SetPos(700.5, 10, 700.5);
            // Items in hotbar, backpack, mouse cursor and two character slots; as the asserts
            // show, the armor in slot 2 goes into the grave while the shirt in slot 3 stays on the
            // player.
            Carry("hotbar", 0, "stick");
            Carry("backpack", 1, "flint");
            Carry("mouse", 0, "flint");
            Carry("character", 2, "armor-body-copper");
            Carry("character", 3, "clothes-upperbody-shirt");
            try
            {
                host.KillPlayer();
                Assert.StartsWith("tombstone-", Ba.GetBlock(spot).Code.Path);
                var grave = Ba.GetBlockEntity<graveBE>(spot);
                // Sorted by path so slot order doesn't matter; the two flints come from the
                // backpack and the mouse slot.
                Assert.Equal(new[] { "armor-body-copper", "flint", "flint", "stick" }, grave.Items.Select(s => s.Collectible.Code.Path).OrderBy(c => c));
                Assert.True(host.Player.InventoryManager.GetHotbarInventory().All(s => s.Empty));
                Assert.Equal("clothes-upperbody-shirt", host.Player.InventoryManager.Inventories["character"][3].Itemstack.Collectible.Code.Path);

                // A fall into rock: the grave goes to the nearest free block.
                var rock = new BlockPos(720, 10, 720);
                Program.Place("rock-granite", rock);
                // The entity's Pos is still at the snow spot, so the grave's place here comes from
                // PositionBeforeFalling, which is inside the rock block.
                entity.PositionBeforeFalling = new Vec3d(720.5, 10, 720.5);
                host.KillPlayer();
                // Exactly one of the rock's six neighbours got the tombstone.
                Assert.Single(BlockFacing.ALLFACES, f => Ba.GetBlock(rock.AddCopy(f)).Code.Path.StartsWith("tombstone-"));
            }
            finally
            {
                // Cleared so later deaths go by the entity's real position; the kept shirt is
                // removed and the respawn leaves a live player for the following tests.
                entity.PositionBeforeFalling = null;
                host.Player.InventoryManager.Inventories["character"][3].Itemstack = null;
                host.RespawnPlayer();
            }
        }

        [Fact]
        public void TheGraveGivesBackEverythingWhenUsedOrBrokenAndDropsNothingItself()
        {
            var host = Program.Host;
            var world = host.Server.World;
            var tombstone = world.GetBlock(new AssetLocation("quatebex:tombstone-andesite"));
            var first = new BlockPos(730, 10, 730);
            var second = new BlockPos(731, 10, 730);
            // Two identical graves with three sticks and one flint each: the first is opened by
            // interaction, the second is broken.
            foreach (var pos in new[] { first, second })
            {
                Ba.SetBlock(tombstone.Id, pos);
                Ba.GetBlockEntity<graveBE>(pos).Items.AddRange(new[] { new ItemStack(Program.Item("stick"), 3), new ItemStack(Program.Item("flint"), 1) });
            }

            // A round trip through a tree attribute into a new graveBE keeps item order and stack
            // sizes.
            var tree = new TreeAttribute();
            Ba.GetBlockEntity<graveBE>(first).ToTreeAttributes(tree);
            var copy = new graveBE();
            copy.FromTreeAttributes(tree, world);
            Assert.Equal(new[] { "stick 3", "flint 1" }, copy.Items.Select(s => s.Collectible.Code.Path + " " + s.StackSize));

            // The chunk is saved and loaded again before the grave is opened.
            host.Server.WorldManager.UnloadChunkColumn(first.X / 32, first.Z / 32);
            // Chunk columns are 32 blocks wide, so 730 / 32 = 22 for both X and Z; the reload
            // shows the items outlast the in-memory block entity.
            host.Server.WorldManager.LoadChunkColumnPriority(first.X / 32, first.Z / 32);
            // Using the grave returns true, drops its items at the grave and leaves air (id 0)
            // behind.
            Assert.True(tombstone.OnBlockInteractStart(world, host.Player, new BlockSelection { Position = first }));
            // DropsAt gives full codes, and the stick and flint were made without a domain, so
            // they carry the default "game:" one.
            Assert.Equal(new[] { "game:flint", "game:stick" }, Program.DropsAt(first).OrderBy(c => c));
            Assert.Equal(0, Ba.GetBlock(first).Id);
            // Breaking gives the same two items and, as the exact array shows, no tombstone item
            // of its own.
            Ba.BreakBlock(second, host.Player);
            Assert.Equal(new[] { "game:flint", "game:stick" }, Program.DropsAt(second).OrderBy(c => c));

            Assert.Equal("Right-click to retrieve items", tombstone.GetPlacedBlockInteractionHelp(world, null, host.Player).Single().ActionLangCode);
            // The block implements IClaimTraverseable and reports the player as allowed through.
            Assert.True(((IClaimTraverseable)tombstone).IsTraversableBy(host.Player));
        }

        [Fact]
        public void ARevivingCasketPlacesBothHalvesAndIsRegisteredAndSaved()
        {
            var ground = new BlockPos(740, 9, 740);
            // PreventDefault: the item handled the placement itself.
            Assert.Equal(EnumHandHandling.PreventDefault, UseCasket("quatebex:casketsrevive-oak", ground));
            var casketBase = ground.UpCopy();
            // The base stands on top of the ground block and the head one block south of it.
            Assert.Equal("casketbaserevive-oak-south", Ba.GetBlock(casketBase).Code.Path);
            Assert.Equal("casketheadrevive-oak-south", Ba.GetBlock(casketBase.AddCopy(BlockFacing.SOUTH)).Code.Path);
            Assert.Contains(casketBase, casketblock.AllCasketBases);
            // The seeded file had no space after the colon, so this match comes from the registry
            // being written again after placement.
            Assert.Contains("\"X\": 740", File.ReadAllText(CasketFile));

            var stoneGround = new BlockPos(745, 9, 740);
            UseCasket("quatebex:stonecasketsrevive-granite", stoneGround);
            // The stone variant's head is likewise one up and one south of the ground block.
            Assert.Equal("stonecasketheadrevive-granite-south", Ba.GetBlock(stoneGround.AddCopy(0, 1, 1)).Code.Path);
            // The base read from the seeded file is still registered after new ones are saved.
            Assert.Contains(new BlockPos(-900, 5, -900), casketblock.AllCasketBases);
        }

        [Fact]
        public void ACasketUsedOnGrassStandsWhereTheGrassWas()
        {
            var grass = new BlockPos(765, 10, 740);
            // On tall grass the base takes the grass block's own place rather than going on top,
            // and is still registered.
            UseCasket("quatebex:casketsrevive-oak", grass, "tallgrass");
            Assert.Equal("casketbaserevive-oak-south", Ba.GetBlock(grass).Code.Path);
            Assert.Contains(grass, casketblock.AllCasketBases);
            var decorGrass = new BlockPos(770, 10, 740);
            // The decor casket on grass is placed the same way.
            UseCasket("quatebex:casketsdecor-oak", decorGrass, "grass");
            Assert.Equal("casketbasedecor-oak-south", Ba.GetBlock(decorGrass).Code.Path);
        }

        [Fact]
        public void BreakingEitherHalfBreaksTheOtherAndUnregistersTheCasket()
        {
            var host = Program.Host;
            var baseFromHead = new BlockPos(750, 10, 750);
            var baseBroken = new BlockPos(755, 10, 750);
            // Two caskets five blocks apart, each base at y 10 above its ground block.
            UseCasket("quatebex:casketsrevive-oak", baseFromHead.DownCopy());
            UseCasket("quatebex:casketsrevive-oak", baseBroken.DownCopy());

            // One casket is broken from its head, south of the base, the other from its base.
            Ba.BreakBlock(baseFromHead.AddCopy(BlockFacing.SOUTH), host.Player);
            Ba.BreakBlock(baseBroken, host.Player);
            foreach (var pos in new[] { baseFromHead, baseBroken })
            {
                Assert.Equal(0, Ba.GetBlock(pos).Id);
                Assert.Equal(0, Ba.GetBlock(pos.AddCopy(BlockFacing.SOUTH)).Id);
                Assert.DoesNotContain(pos, casketblock.AllCasketBases);
                // Either way the one casket item drops at the base position and nothing drops at
                // the head.
                Assert.Equal(new[] { "quatebex:casketsrevive-oak" }, Program.DropsAt(pos));
                Assert.Empty(Program.DropsAt(pos.AddCopy(BlockFacing.SOUTH)));
            }
            // The saved registry no longer holds the broken base at X 755.
            Assert.DoesNotContain("\"X\": 755", File.ReadAllText(CasketFile));
        }

        [Fact]
        public void OnRespawnThePlayerWakesBesideTheNearestCasket()
        {
            var host = Program.Host;
            var ground = new BlockPos(-800, 9, -800);
            UseCasket("quatebex:casketsrevive-oak", ground);
            // The player dies at (-790, 10, -790), about 14 blocks from this casket's x and z
            // against about 156 from the seeded one at (-900, 5, -900).
            host.Player.Entity.Pos.SetPos(-790, 10, -790);
            host.KillPlayer();
            host.RespawnPlayer();
            // The respawn point is one block above the base at y 10, at the base's x and z.
            Assert.Equal(new Vec3d(-800, 11, -800).AsBlockPos, host.Player.Entity.Pos.AsBlockPos);

            // A respawn with no death before it puts the player at (0, 0, 0), not beside the
            // casket.
            host.RespawnPlayer();
            Assert.Equal(new BlockPos(0, 0, 0), host.Player.Entity.Pos.AsBlockPos);
        }

        [Fact]
        public void ADecorCasketIsTheSameFurnitureWithoutTheRegistry()
        {
            var host = Program.Host;
            var ground = new BlockPos(760, 9, 760);
            // Count taken before placing, so the check after it holds whatever earlier tests
            // registered.
            int registered = casketblock.AllCasketBases.Count;
            UseCasket("quatebex:casketsdecor-oak", ground);
            var casketBase = ground.UpCopy();
            Assert.Equal("casketbasedecor-oak-south", Ba.GetBlock(casketBase).Code.Path);
            Assert.Equal("casketheaddecor-oak-south", Ba.GetBlock(casketBase.AddCopy(BlockFacing.SOUTH)).Code.Path);
            Assert.Equal(registered, casketblock.AllCasketBases.Count);

            // Breaking the decor head still removes the base and drops a single decor casket item
            // at the base position.
            Ba.BreakBlock(casketBase.AddCopy(BlockFacing.SOUTH), host.Player);
            Assert.Equal(0, Ba.GetBlock(casketBase).Id);
            Assert.Equal(new[] { "quatebex:casketsdecor-oak" }, Program.DropsAt(casketBase));
        }
    }
}
