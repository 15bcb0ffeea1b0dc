/*
 * Checks that deciduous leaves go dormant in cold weather on the shared host, while evergreens and
 * trees kept by config stay leafy. Weather sets the host temperature and advances the clock so the
 * client's season tick sees it; each test ends with Thaw in finally so the next starts leafy at
 * the usual 15 °C. Dormant counts a leaf as dormant only when it takes no snow, has no snow
 * variant and has neither collision nor selection boxes. The tests also cover the config file,
 * chunk redraws on a season flip, vines, the wl command, snow kept off dormant canopies through a
 * Harmony patch, and removal of that patch on dispose.
 */
using DecidousLeaves;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace Parts.Tests
{
    // The /wl test forces every leaf for the rest of the process, so the tests run in the order of their names and it comes last.
    [TestCaseOrderer("Parts.Tests.ByName", "Parts.Tests")]
    public class DecidousLeavesTests
    {
        private static Block Block(string code) => Program.Host.Server.World.GetBlock(new AssetLocation(code));
        private static IBlockAccessor Ba => Program.Host.Server.World.BlockAccessor;

        /// <summary>Sets the world's temperature and lets the client's season tick (every 3 s) see it.</summary>
        private static void Weather(float temperature)
        {
            Program.Host.Temperature = temperature;
            Program.Host.Advance(3);
        }

        /// <summary>Spring: above LeaveDormancyTemp, so the season flips to leafy; then the host's usual 15 °C.</summary>
        private static void Thaw()
        {
            // 15 °C is set after the tick, so the season that flipped to leafy at 25 stays leafy;
            // 15 is above EnterDormancyTemp (0 by default).
            Weather(25);
            Program.Host.Temperature = 15;
        }

        /// <summary>
        /// All four conditions must hold; a leaf keeping any one of them counts as not dormant.
        /// </summary>
        private static bool Dormant(Block block, BlockPos pos) =>
            !block.AllowSnowCoverage(Program.Host.Server.World, pos) && block.GetSnowCoveredVariant(pos, 1) == null
            && block.GetCollisionBoxes(Ba, pos) == null && block.GetSelectionBoxes(Ba, pos) == null;

        [Fact]
        public void ConfigIsCreatedAndAnEditedKeepListIsTrimmedAndCaseInsensitive()
        {
            var host = Program.Host;
            string file = Path.Combine(Program.DataPath, "ModConfig", "deciduousleaves.json");
            var stored = JObject.Parse(File.ReadAllText(file));
            // Default config: leaves go dormant below 0 and pine is kept.
            Assert.Equal(0f, (float)stored["EnterDormancyTemp"]);
            Assert.Contains("pine", stored["KeepLeavesTrees"].ToObject<string[]>());

            var pos = new BlockPos(400, 60, 400);
            // An entry with spaces and capitals and an empty entry: after loading, oak matches and
            // pine, no longer listed, is not kept.
            File.WriteAllText(file, "{\"KeepLeavesTrees\":[\" OAK \",\"\"]}");
            try
            {
                // A new Start reads the edited file.
                new WinterLeavesModSystem().Start(host.Server);
                Weather(-5);
                Assert.False(Dormant(Block("leaves-grown-oak"), pos));
                Assert.True(Dormant(Block("leaves-grown-pine"), pos));
            }
            finally
            {
                // With the file deleted, restarting lets later tests see the defaults again.
                File.Delete(file);
                new WinterLeavesModSystem().Start(host.Server);
                Thaw();
            }
        }

        [Fact]
        public void DeciduousLeavesGoDormantBelowTheTemperatureAndEvergreensNever()
        {
            var pos = new BlockPos(410, 60, 410);
            // The client world's leaf block is the part's class.
            Assert.IsType<WinterBlockLeaves>(Program.Host.Client.World.GetBlock(new AssetLocation("leaves-grown-oak")));
            try
            {
                Weather(-5);
                Assert.True(Dormant(Block("leaves-grown-oak"), pos));
                // Narrow larch leaves go dormant too.
                Assert.True(Dormant(Block("leavesnarrow-grown-larch"), pos));
                Assert.False(Dormant(Block("leaves-grown-pine"), pos));
                Assert.NotNull(Block("leaves-grown-pine").GetCollisionBoxes(Ba, pos));
                // Between EnterDormancyTemp and LeaveDormancyTemp the season, and so the leaf, stays as it was.
                Weather(5);
                Assert.True(Dormant(Block("leaves-grown-oak"), pos));
                Weather(25);
                Assert.False(Dormant(Block("leaves-grown-oak"), pos));
            }
            finally { Thaw(); }
        }

        [Fact]
        public void OnASeasonFlipTheClientTickRedecidesLeavesAndMarksTheirChunksDirty()
        {
            var host = Program.Host;
            // The player stands at the origin so the chunk holding the leaf is near the client.
            host.Player.Entity.Pos.SetPos(0, 60, 0);
            var pos = new BlockPos(16, 48, 16);
            Program.Place("leaves-grown-oak", pos);
            try
            {
                Assert.False(Dormant(Block("leaves-grown-oak"), pos));
                var client = host.Client.World.BlockAccessor;
                // Counted before the flip, so the check below needs at least one new redraw.
                int redrawn = client.Retesselated.Count(p => p.Equals(pos));
                Weather(-5);
                Assert.True(Dormant(Block("leaves-grown-oak"), pos));
                // The leaf stands at the centre of its chunk, the block that marks the chunk for re-render.
                Assert.True(client.Retesselated.Count(p => p.Equals(pos)) > redrawn);
            }
            finally { Thaw(); }
        }

        [Fact]
        public void VinesAreLeafMaterialAndHideBesideDormantDeciduousTrees()
        {
            var vine = new BlockPos(420, 60, 420);
            Assert.Equal(EnumBlockMaterial.Leaves, Block("wildvine-north").BlockMaterial);
            // The oak sits one block over and one up from the lower vine.
            Program.Place("leaves-grown-oak", vine.AddCopy(1, 1, 0));
            Program.Place("wildvine-north", vine);
            Program.Place("wildvine-north", vine.UpCopy());
            try
            {
                Weather(-5);
                Assert.True(LeafDormancy.VineShouldHide(vine));
                Weather(25);
                Assert.False(LeafDormancy.VineShouldHide(vine));
            }
            finally { Thaw(); }
        }

        [Fact]
        public void WlForcesEveryLeafDormantOrLeafyForTheRestOfTheProcess()
        {
            var host = Program.Host;
            var pos = new BlockPos(430, 60, 430);
            try
            {
                // Forced dormant while the weather is leafy; pine stays leafy even then.
                Assert.Equal("Forcing DORMANT — retessellating.", host.RunCommand("/wl dormant"));
                Assert.True(Dormant(Block("leaves-grown-oak"), pos));
                Assert.False(Dormant(Block("leaves-grown-pine"), pos));
                // Cold weather does not undo a forced state: forcing leafy keeps oak leafy at -5;
                // the ".wl" spelling is accepted as well.
                Weather(-5);
                Assert.Equal("Forcing LEAFY — retessellating.", host.RunCommand(".wl leafy"));
                Assert.False(Dormant(Block("leaves-grown-oak"), pos));
            }
            finally { Thaw(); }
        }

        [Fact]
        public void SnowIsVetoedOnDormantLeavesAndUpToTwoBlocksAbove()
        {
            var leaf = new BlockPos(440, 60, 440);
            var stone = new BlockPos(441, 60, 440);
            Program.Place("leaves-grown-oak", leaf);
            Program.Place("rock-granite", stone);
            try
            {
                Weather(-5);
                Block air = Block("air");
                // Snow two blocks above a dormant leaf stays air (id 0), while the same update
                // above stone lays snowlayer-1.
                air.PerformSnowLevelUpdate(Ba, leaf.UpCopy(2));
                air.PerformSnowLevelUpdate(Ba, stone.UpCopy());
                Assert.Equal(0, Ba.GetBlock(leaf.UpCopy(2)).Id);
                Assert.Equal("snowlayer-1", Ba.GetBlock(stone.UpCopy()).Code.Path);
                // The veto runs through a Harmony patch on PerformSnowLevelUpdate.
                Assert.False(Harmony.GetPatchInfo(AccessTools.Method(typeof(Block), "PerformSnowLevelUpdate")) == null);
            }
            finally { Thaw(); }
        }

        [Fact]
        public void ColdColumnsNearPlayersLoseTheSnowOnDormantCanopiesEachWinter()
        {
            var host = Program.Host;
            host.Player.Entity.Pos.SetPos(0, 60, 0);
            var leaf = new BlockPos(5, 60, 5);
            var stone = new BlockPos(6, 60, 5);
            Program.Place("leaves-grown-oak", leaf);
            Program.Place("rock-granite", stone);
            // Snow set on stone beforehand must survive the clearing.
            Program.Place("snowlayer-1", stone.UpCopy());
            try
            {
                // Two winters show the clearing repeats each time it turns cold.
                for (int winter = 0; winter < 2; winter++)
                {
                    Weather(-5);
                    Program.Place("snowlayer-1", leaf.UpCopy());
                    // Twelve one-second steps leave time for the clearing pass to reach this
                    // column.
                    for (int s = 0; s < 12; s++) host.Advance(1);
                    Assert.Equal(0, Ba.GetBlock(leaf.UpCopy()).Id);
                    Assert.Equal("snowlayer-1", Ba.GetBlock(stone.UpCopy()).Code.Path);
                    Thaw();
                    for (int s = 0; s < 5; s++) host.Advance(1);
                }
            }
            finally { Thaw(); }
        }

        [Fact]
        public void DisposeRemovesTheSnowPatch()
        {
            var host = Program.Host;
            var system = host.Server.ModLoader.GetModSystem<WinterLeavesModSystem>();
            try
            {
                // Disposing removes every patch under the "deciduousleaves.snow" id; finally
                // starts the server side again, which reapplies it.
                system.Dispose();
                Assert.False(Harmony.HasAnyPatches("deciduousleaves.snow"));
            }
            finally { system.StartServerSide(host.Server); }
            Assert.True(Harmony.HasAnyPatches("deciduousleaves.snow"));
        }
    }
}
