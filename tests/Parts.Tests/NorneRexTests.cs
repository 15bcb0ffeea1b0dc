/*
 * Runs the beehive mod on the shared host. It covers the migrated config file, the server and
 * client commands, the config packet and the config menu, the plant-position scanner, and block
 * interactions with hives, frames and skeps, as well as honey and swarm ticking. Each test places
 * its blocks at its own coordinates and removes the hive afterwards with SetBlock(0, ...), so that
 * the scanner and the hive counts do not leak into other tests. Config.Instance is shared, so a
 * test that changes a setting restores it.
 */
using System.Text;
using BeltaBex.Common;
using ConfigLib;
using Newtonsoft.Json.Linq;
using NorneRex;
using NorneRex.BlockEntities;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Parts.Tests
{
    public class NorneRexTests
    {
        private static IBlockAccessor Ba => Program.Host.Server.World.BlockAccessor;
        private static string ConfigFile => Path.Combine(Program.DataPath, "ModConfig", "NorneRex.json");
        private static Block Get(string code) => Program.Host.Server.World.GetBlock(new AssetLocation(code));

        /// <summary>A hive at pos with a small radius, fully scanned by a fast scanner.</summary>
        private static BlockEntityReusableBeehive Hive(BlockPos pos, int population)
        {
            Config.Instance.BeehiveRadius = 4;
            Program.Host.Server.ModLoader.GetModSystem<PlantPositionRegistryModSystem2>().BlocksPerTick = 1000;
            Ba.SetBlock(Get("nornerex:beehive-north").Id, pos);
            var hive = Ba.GetBlockEntity<BlockEntityReusableBeehive>(pos);
            Program.Host.Player.CurrentBlockSelection = new BlockSelection { Position = pos };
            Assert.Equal($"Bee population set to {population}.", Program.Host.RunCommand($"/beehives setPopulation {population}"));
            return hive;
        }

        [Fact]
        public void TheServerConfigIsMigratedAndTheCommandsReadAndSetIt()
        {
            var host = Program.Host;
            var json = JObject.Parse(File.ReadAllText(ConfigFile));
            // The stored file no longer has CropBonus, and it holds TemperatureMinimum 3 with
            // SpeedBoost on and YieldBoost off.
            Assert.False(json.ContainsKey("CropBonus"));
            Assert.Equal(3f, (float)json["TemperatureMinimum"]);
            Assert.Equal((true, false), ((bool)json["SpeedBoost"], (bool)json["YieldBoost"]));
            // Saved before the test and restored in finally, because every later test reads the
            // same Config.Instance.
            var saved = (Config.Instance.YieldBoost, Config.Instance.MaxBeePopulation);
            try
            {
                // Querying a key prints its label, then key=value on the next line.
                Assert.Equal("Max bee population\nMaxBeePopulation=40000", host.RunCommand("/beehives MaxBeePopulation").ReplaceLineEndings("\n"));
                host.RunCommand("/beehives YieldBoost true");
                Assert.True((bool)JObject.Parse(File.ReadAllText(ConfigFile))["YieldBoost"]);
                // An oversized value leaves the population at 40000.
                host.RunCommand("/beehives MaxBeePopulation 99999999");
                Assert.Equal(40000, Config.Instance.MaxBeePopulation);

                Assert.Equal("PlantReg BlocksPerTick=50", host.RunCommand("/beehives PlantReg BlocksPerTick 50"));
                // A BlocksPerTick of 2000 is not applied, and the reply still shows 50.
                Assert.Equal("PlantReg BlocksPerTick=50", host.RunCommand("/beehives PlantReg BlocksPerTick 2000"));

                // A change made through ConfigLib reaches Config.Instance directly.
                host.Server.ModLoader.GetModSystem<ConfigLibModSystem>().ChangeSetting("nornerex", "MaxBeePopulation", 1234);
                Assert.Equal(1234, Config.Instance.MaxBeePopulation);
            }
            finally
            {
                host.Server.ModLoader.GetModSystem<ConfigLibModSystem>().ChangeSetting("nornerex", "MaxBeePopulation", saved.MaxBeePopulation);
                Config.Instance.YieldBoost = saved.YieldBoost;
            }
        }

        [Fact]
        public void TheClientCommandsSetTheLocalSettings()
        {
            var host = Program.Host;
            // The client version command lists the two mod ids, one per line.
            Assert.Equal("nornerex@1.0.0\nroamingbees@1.0.0", host.RunCommand(".beehives version").ReplaceLineEndings("\n"));
            host.RunCommand(".beehives InformationVerbosity 4");
            Assert.Equal(4, Config.Instance.InformationVerbosity);
            // The client command writes the setting both into memory and into the config file.
            Assert.Equal(4, (int)JObject.Parse(File.ReadAllText(ConfigFile))["InformationVerbosity"]);
            // The server's settings reach the client, which keeps its own three.
            var sent = new Config { MaxBeePopulation = 777, InformationVerbosity = 0 };
            // Keeps the instance as it was before the packet, so the same instance can be sent
            // back afterwards.
            var server = Config.Instance;
            host.Server.Network.GetChannel("nornerex-config").SendPacket(sent, host.Player);
            // The packet's 777 is taken, but its verbosity of 0 is ignored, so the client keeps 4.
            Assert.Equal((777, 4), (Config.Instance.MaxBeePopulation, Config.Instance.InformationVerbosity));
            // A setting changed in the client's config menu keeps what the server sent.
            host.Client.ModLoader.GetModSystem<ConfigLibModSystem>().ChangeSetting("nornerex", "InformationVerbosity", 3);
            Assert.Equal((777, 3), (Config.Instance.MaxBeePopulation, Config.Instance.InformationVerbosity));
            // Sends the saved instance back so that later tests run with it.
            host.Server.Network.GetChannel("nornerex-config").SendPacket(server, host.Player);
            host.RunCommand(".beehives tester");
            // The tester command writes IsTester into a separate meta file.
            Assert.True((bool)JObject.Parse(File.ReadAllText(Path.Combine(Program.DataPath, "ModConfig", "NorneRexMeta.json")))["IsTester"]);
        }

        [Fact]
        public void TheScannerCountsFlowersAndCropsAroundAHive()
        {
            var host = Program.Host;
            var pos = new BlockPos(700, 10, 700);
            var hive = Hive(pos, 20000);
            // Two flowers and one crop lie within radius 4, while the daisy 9 blocks out lies
            // outside it. The carrot stands on farmland one block lower.
            Ba.SetBlock(Get("flower-lupine").Id, pos.AddCopy(2, 0, 0));
            Ba.SetBlock(Get("flower-daisy").Id, pos.AddCopy(0, 0, 2));
            Ba.SetBlock(Get("farmland-moist").Id, pos.AddCopy(-2, -1, 0));
            Ba.SetBlock(Get("crop-carrot-1").Id, pos.AddCopy(-2, 0, 0));
            Ba.SetBlock(Get("flower-daisy").Id, pos.AddCopy(9, 0, 0));
            // Six seconds let the scanner finish, so the scanned fraction reads 1.
            host.Advance(6);
            var registry = host.Server.ModLoader.GetModSystem<PlantPositionRegistryModSystem2>();
            var (flowers, crops, scanned, _) = registry.GetPlantCountsNearPosition(pos, 4);
            Assert.Equal((2, 1, 1f), (flowers, crops, scanned));
            Assert.Equal(2, hive.FlowersAround);
            // Counted from the crop's position, exactly one hive lies within radius 4.
            Assert.Equal(1, registry.CountBeehivesInRadius(pos.AddCopy(-2, 0, 0), 4));

            var info = Get("farmland-moist").GetPlacedBlockInfo(host.Server.World, pos.AddCopy(-2, -1, 0), host.Player);
            Assert.Contains("In range of 1 beehive(s)", info);
            Ba.SetBlock(0, pos);
        }

        [Fact]
        public void SoilUnderSoilIsCountedOnceSoTheFirstScanEndsAtItsLastPosition()
        {
            var host = Program.Host;
            var pos = new BlockPos(720, 10, 760);
            // Two soil blocks are stacked under the hive.
            Program.Place("soil-medium", pos.DownCopy(1), EnumBlockMaterial.Soil);
            Program.Place("soil-medium", pos.DownCopy(2), EnumBlockMaterial.Soil);
            Hive(pos, 100);
            var registry = host.Server.ModLoader.GetModSystem<PlantPositionRegistryModSystem2>();
            // One scanner tick of 256 blocks: one short of the 257 positions within radius 4.
            registry.BlocksPerTick = 256;
            // A tick of 0.02 s runs one scanner pass, which leaves the scan below 1; one more
            // second completes it.
            host.Advance(0.02f);
            Assert.True(registry.GetPlantCountsNearPosition(pos, 4).Incremental < 1f);
            host.Advance(1);
            Assert.Equal(1f, registry.GetPlantCountsNearPosition(pos, 4).Incremental);
            Ba.SetBlock(0, pos);
        }

        [Fact]
        public void ABrokenHiveKeepsItsBeesAndFramesInTheDroppedStack()
        {
            var host = Program.Host;
            var pos = new BlockPos(720, 10, 700);
            var hive = Hive(pos, 12345);
            // One filled frame and one empty frame are stored before the block is broken.
            hive.Inventory[0].Itemstack = new ItemStack(Get("nornerex:beehiveframe-filled"));
            hive.Inventory[1].Itemstack = new ItemStack(Get("nornerex:beehiveframe-empty"));
            Ba.BreakBlock(pos, host.Player);
            // The newest item entity at the hive's position is taken as the drop.
            var drop = host.Server.World.ItemEntities.Last(e => e.Pos.AsBlockPos.Equals(pos)).Itemstack;
            Assert.Equal("beehive-north", drop.Collectible.Code.Path);
            var info = new StringBuilder();
            drop.Collectible.GetHeldItemInfo(new ItemSlot { Itemstack = drop }, info, host.Server.World, false);
            Assert.Contains("  Frames: 2 (1 filled)", info.ToString());

            string failure = null;
            // Placing the dropped stack brings back the population and the frame in slot 0.
            Assert.True(((Block)drop.Collectible).TryPlaceBlock(host.Server.World, host.Player, drop, new BlockSelection { Position = pos }, ref failure));
            var placed = Ba.GetBlockEntity<BlockEntityReusableBeehive>(pos);
            Assert.Equal(12345, placed.BeePopulation);
            Assert.Equal("beehiveframe-filled", placed.Inventory[0].Itemstack.Collectible.Code.Path);
            Ba.SetBlock(0, pos);
        }

        [Fact]
        public void NearbyHivesSpeedUpFarmlandAndPollinatedCropsYieldMore()
        {
            var host = Program.Host;
            var pos = new BlockPos(740, 10, 700);
            Hive(pos, 40000);
            var farmlandPos = pos.AddCopy(2, -1, 0);
            Ba.SetBlock(Get("farmland-moist").Id, farmlandPos);
            var farmland = Ba.GetBlockEntity<BlockEntityFarmland>(farmlandPos);
            // Gives the farmland some nitrogen, so its growth rate depends on the hive nearby.
            farmland.Nutrients[0] = 50;
            Assert.True(farmland.GetGrowthRate(EnumSoilNutrient.N) > 1f);
            Ba.SetBlock(0, pos);
            // Once the hive is gone the rate is 1 again, so the boost comes from the hive alone.
            Assert.Equal(1f, farmland.GetGrowthRate(EnumSoilNutrient.N));
        }

        [Fact]
        public void RightClicksOpenTheHiveMoveFramesAndCloseIt()
        {
            var host = Program.Host;
            var world = host.Server.World;
            var pos = new BlockPos(760, 10, 700);
            var hive = Hive(pos, 100);
            var block = Ba.GetBlock(pos);
            // Clicks on the hive's south face; low hits at y 0.1 act on the hive itself, and the
            // hit at x 2.75/16, y 0.6 acts on a frame slot.
            bool Click(double x, double y) => block.OnBlockInteractStart(world, host.Player, new BlockSelection { Position = pos, HitPosition = new Vec3d(x, y, 0.5) });

            var hand = host.Player.InventoryManager.ActiveHotbarSlot;
            hand.Itemstack = new ItemStack(Program.Item("wrench-iron"));
            // A wrench click turns swarms off. A frame click on the low area opens the hive, and a
            // click on the slot moves the frame from the hand into the hive; clicking the slot
            // again takes the frame out.
            Assert.True(Click(0.5, 0.1));
            Assert.True(hive.SwarmsDisabled);
            hand.Itemstack = new ItemStack(Get("nornerex:beehiveframe-empty"));
            Assert.True(Click(0.5, 0.1));
            Assert.True(hive.IsOpen);
            Assert.True(Click(2.75 / 16, 0.6));
            Assert.True(hand.Empty);
            Assert.Equal(1, hive.Inventory.Count(s => !s.Empty));
            Assert.True(Click(2.75 / 16, 0.6));
            Assert.Equal(0, hive.Inventory.Count(s => !s.Empty));
            Assert.True(Click(0.5, 0.1));
            Assert.False(hive.IsOpen);

            // On a hive facing east, a click inside the box the player sees for slot 0 puts the frame in slot 0.
            var east = pos.AddCopy(0, 0, 2);
            Ba.SetBlock(Get("nornerex:beehive-east").Id, east);
            var eastHive = Ba.GetBlockEntity<BlockEntityReusableBeehive>(east);
            var eastBlock = Ba.GetBlock(east);
            bool ClickEast(Vec3d at) => eastBlock.OnBlockInteractStart(world, host.Player, new BlockSelection { Position = east, HitPosition = at });
            // Opens the east-facing hive first, then hits the center of the eighth box from the
            // end of its selection boxes.
            Assert.True(ClickEast(new Vec3d(0.5, 0.1, 0.5)));
            var slotBox = eastBlock.GetSelectionBoxes(Ba, east)[^8];
            hand.Itemstack = new ItemStack(Get("nornerex:beehiveframe-empty"));
            Assert.True(ClickEast(new Vec3d((slotBox.X1 + slotBox.X2) / 2, (slotBox.Y1 + slotBox.Y2) / 2, (slotBox.Z1 + slotBox.Z2) / 2)));
            Assert.False(eastHive.Inventory[0].Empty);
            Ba.SetBlock(0, east);

            // Ctrl with a populated skep peoples an empty hive; Ctrl+Shift fills every slot from the
            // player's inventories, and Ctrl takes them all out again.
            hand.Itemstack = new ItemStack(Get("skep-reed-populated-east"));
            // Ctrl stays held for the rest of the steps, and finally releases Ctrl and Shift and
            // empties every player inventory, so no item leaks into other tests.
            host.Player.Entity.Controls.CtrlKey = true;
            try
            {
                Assert.True(Click(0.5, 0.1));
                // The populated skep adds InitialBeePopulation to the existing 100, and the skep
                // is taken from the hand.
                Assert.Equal(100 + Config.Instance.InitialBeePopulation, hive.BeePopulation);
                Assert.True(hand.Empty);
                Assert.True(Click(0.5, 0.1));
                host.Player.InventoryManager.Inventories["backpack"][0].Itemstack = new ItemStack(Get("nornerex:beehiveframe-empty"), 10);
                host.Player.Entity.Controls.ShiftKey = true;
                // With Ctrl+Shift, 8 of the 10 backpack frames go into the hive and 2 stay in the
                // backpack.
                Assert.True(Click(0.5, 0.1));
                Assert.Equal(8, hive.CountEmptyFrames());
                Assert.Equal(2, host.Player.InventoryManager.Inventories["backpack"][0].StackSize);
                host.Player.Entity.Controls.ShiftKey = false;
                // Ctrl alone takes every frame out again.
                Assert.True(Click(0.5, 0.1));
                Assert.Equal(0, hive.CountTotalFrames());
            }
            finally
            {
                host.Player.Entity.Controls.CtrlKey = host.Player.Entity.Controls.ShiftKey = false;
                foreach (var inventory in host.Player.InventoryManager.Inventories.Values) foreach (var slot in inventory) slot.Itemstack = null;
            }
            Ba.SetBlock(0, pos);
        }

        [Fact]
        public void AnEmptyVanillaSkepIsKnownAsASwarmTarget()
        {
            var pos = new BlockPos(860, 10, 720);
            var skeps = Program.Host.Server.ModLoader.GetModSystem<NorneRexModSystem>().VanillaSkepRegistry;
            Ba.SetBlock(Get("skep-reed-empty-east").Id, pos);
            // Placing an empty vanilla skep records its position with the code of its populated
            // variant; removing the block removes that entry.
            Assert.Contains(new KeyValuePair<StructVec3i, string>(StructVec3i.FromBlockPos(pos), "game:skep-reed-populated-east"), skeps.Entries);
            Ba.SetBlock(0, pos);
            Assert.DoesNotContain(skeps.Entries, e => e.Key == StructVec3i.FromBlockPos(pos));
        }

        [Fact]
        public void AFedHiveWithFlowersFillsItsFramesWithHoneyOverTime()
        {
            var host = Program.Host;
            var pos = new BlockPos(780, 10, 700);
            // Places 12 lupines in a 4 by 3 grid, x from -2 to 1 and z from 1 to 3, all within
            // radius 4.
            for (int i = 0; i < 12; i++) Ba.SetBlock(Get("flower-lupine").Id, pos.AddCopy(i % 4 - 2, 0, i / 4 + 1));
            var hive = Hive(pos, 30000);
            for (int i = 0; i < 8; i++) hive.Inventory[i].Itemstack = new ItemStack(Get("nornerex:beehiveframe-empty"));
            // At verbosity 0 the hive's block info is empty; at verbosity 3 it shows text.
            Config.Instance.InformationVerbosity = 0;
            host.Advance(6);
            Assert.Equal(12, hive.FlowersAround);
            var info = new StringBuilder();
            hive.GetBlockInfo(host.Player, info);
            Assert.Equal("", info.ToString().Trim());

            Config.Instance.InformationVerbosity = 3;
            // Moves the start 20 days ahead, and eight ticks of 5.5 s then fill frames and change
            // the population.
            host.StartHours += 24 * 20;
            for (int i = 0; i < 8; i++) host.Advance(5.5f);
            Assert.True(hive.CountFilledFrames() > 0);
            Assert.NotEqual(30000, hive.BeePopulation);
            hive.GetBlockInfo(host.Player, info);
            Assert.NotEqual("", info.ToString().Trim());
            Ba.SetBlock(0, pos);
        }

        [Fact]
        public void APollinatedCropOnFarmlandNearAHiveDropsMore()
        {
            var host = Program.Host;
            var pos = new BlockPos(800, 10, 720);
            Hive(pos, 40000);
            var cropPos = pos.AddCopy(2, 0, 0);
            Ba.SetBlock(Get("farmland-moist").Id, cropPos.DownCopy());
            Ba.SetBlock(Get("crop-carrot-1").Id, cropPos);
            var saved = (Config.Instance.YieldBoost, Config.Instance.YieldMultiplier);
            Config.Instance.YieldBoost = true;
            Config.Instance.YieldMultiplier = 3;
            try
            {
                // The first drop count is taken before a carrot-2 block stands at the position and
                // gives 1. Once the block is replaced and 11 s pass, the count is 3, equal to the
                // YieldMultiplier of 3.
                var crop = Get("crop-carrot-2");
                host.Advance(11);
                Assert.Equal(1, crop.GetDrops(host.Server.World, cropPos, host.Player).Single().StackSize);
                Ba.SetBlock(crop.Id, cropPos);
                host.Advance(11);
                Assert.Equal(3, crop.GetDrops(host.Server.World, cropPos, host.Player).Single().StackSize);
            }
            finally
            {
                (Config.Instance.YieldBoost, Config.Instance.YieldMultiplier) = saved;
                Ba.SetBlock(0, pos);
            }
        }

        [Fact]
        public void AFullHiveSendsOutASwarmNearWoodInTheMorning()
        {
            var host = Program.Host;
            var pos = new BlockPos(840, 10, 720);
            for (int i = 0; i < 12; i++) Ba.SetBlock(Get("flower-lupine").Id, pos.AddCopy(i % 4 - 2, 0, i / 4 + 1));
            // Puts two oak logs and leaves 4 blocks north, with an empty hive of population 0 at
            // (3, 0, -1).
            Program.Place("log-grown-oak-ud", pos.AddCopy(0, 0, -4), EnumBlockMaterial.Wood);
            Program.Place("log-grown-oak-ud", pos.AddCopy(0, 1, -4), EnumBlockMaterial.Wood);
            Program.Place("leaves-grown-oak", pos.AddCopy(0, 2, -4), EnumBlockMaterial.Leaves);
            Hive(pos.AddCopy(3, 0, -1), 0);
            var hive = Hive(pos, 40000);
            host.Advance(6);
            // Jumps at least three days ahead to hour 9: with HourOfDay 14, (33 - 14) % 24 = 19,
            // and 14 + 19 = 33, which is 9 the next day.
            host.StartHours += 24 * 3 + (33 - host.Server.World.Calendar.HourOfDay) % 24;
            for (int i = 0; i < 6; i++) host.Advance(5.5f);
            // Looks for swarm blocks in a box 21 by 11 by 21 around the hive, with x and z from
            // -10 to 10 and y from -5 to 5; exactly one is expected.
            var swarms = Enumerable.Range(-10, 21).SelectMany(x => Enumerable.Range(-5, 11).SelectMany(y => Enumerable.Range(-10, 21).Select(z => pos.AddCopy(x, y, z))))
                .Where(p => Ba.GetBlock(p).Code?.Path.StartsWith("beeswarm-") == true).ToArray();
            Assert.Single(swarms);
            Assert.True(hive.BeePopulation < 40000);
            Ba.SetBlock(0, swarms[0]);
            Ba.SetBlock(0, pos);
            Ba.SetBlock(0, pos.AddCopy(3, 0, -1));
        }
    }
}
