/*
 * Tests a world-generation mod that carves fracture caves through stacked layers and scales down
 * vanilla caves. Generate runs the server's column generator over a flat terrain of one height.
 * Every cell is granite except one optional special position. Air collects every cell of the 32×32
 * column, from y 1 up to the terrain height, whose block id is 0. Floors reads the per-column
 * floor map that generation stores in the map chunk's moddata. Layers rebuilds the layers from the
 * stored config and the world seed, so the tests can compare against their floor heights.
 */
using Newtonsoft.Json.Linq;
using SyreraCaves;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.ServerMods;
using Xunit;

namespace Parts.Tests
{
    public class SyreraCavesTests
    {
        private static ModSystemSyreraCaves Caves => Program.Host.Server.ModLoader.GetModSystem<ModSystemSyreraCaves>();
        private static IBlockAccessor Ba => Program.Host.Server.World.BlockAccessor;
        /// <summary>
        /// Every read of this property places granite at (0,200,0) again and returns that block.
        /// </summary>
        private static Block Rock => Program.Place("rock-granite", new BlockPos(0, 200, 0));

        private static void Generate(int cx, int cz, int height = 110, BlockPos special = null, Block specialBlock = null)
        {
            var rock = Rock;
            // The terrain height is the same for every column. When special is null,
            // pos.Equals(null) is false, so every cell gets rock.
            Program.Host.Server.Event.WorldGen.GenerateColumn(cx, cz, (x, z) => height, pos => pos.Equals(special) ? specialBlock : rock);
        }

        /// <summary>The carved cells of a column, as (x, y, z) below the terrain.</summary>
        private static HashSet<(int, int, int)> Air(int cx, int cz, int height = 110)
        {
            var air = new HashSet<(int, int, int)>();
            var pos = new BlockPos(0);
            // Chunk column cx spans x from cx*32 to cx*32+31. For cx 100 that is 3200..3231, and z
            // works the same way.
            for (int x = cx * 32; x < cx * 32 + 32; x++)
                for (int z = cz * 32; z < cz * 32 + 32; z++)
                    for (int y = 1; y <= height; y++)
                        if (Ba.GetBlock(pos.Set(x, y, z)).Id == 0) air.Add((x, y, z));
            return air;
        }

        /// <summary>
        /// Keys are world (x, z) columns. For map chunk (101,100) the corner column is (3232,3200).
        /// </summary>
        private static Dictionary<(int, int), int> Floors(int cx, int cz) =>
            Program.Host.Server.World.GetMapChunk(cx, cz).GetModdata<Dictionary<(int, int), int>>(FractureLayer.FractureFloorMapKey);

        [Fact]
        public void ConfigIsCreatedWithThreeLayersAndVanillaCavesAreScaledDown()
        {
            // Reading Program.Host makes sure the host has started and the config file has been
            // written before it is read.
            _ = Program.Host;
            var stored = JObject.Parse(File.ReadAllText(Path.Combine(Program.DataPath, "ModConfig", "SyreraCaves.json")));
            Assert.Equal(new[] { "PrimaryFracture", "SecondaryFracture", "TertiaryFracture" }, stored["FractureLayers"].Select(l => (string)l["Name"]));
            Assert.Equal(-85, (int)stored["FractureLayers"][0]["FloorOffset"]);
            // The vanilla density 0.37 times 0.15 gives 0.0555, checked to six decimal places.
            Assert.Equal(0.37 * 0.15, TerraGenConfig.CavesPerChunkColumn, 6);
            Assert.Contains(Logger.Entries, e => e.Contains("SyreraCaves: Scaled vanilla cave density from 0.37 to"));
        }

        /// <summary>The three configured layers, built as the mod system builds them.</summary>
        private static FractureLayer[] Layers()
        {
            var config = Program.Host.Server.LoadModConfig<SyreraCavesConfig>("SyreraCaves.json");
            return config.FractureLayers.Select(l => new FractureLayer(Program.Host.Server.World.Seed, Program.Host.Server, l)).ToArray();
        }

        [Fact]
        public void ColumnsAreCarvedRepeatablyFromTheLayersFloorsOutsideSolidClusters()
        {
            Generate(100, 100);
            var first = Air(100, 100);
            var floors = Floors(100, 100);
            Assert.NotEmpty(first);
            Assert.Equal("PrimaryFracture", Caves.GetPrimaryLayer().Name);
            var layers = Layers();
            foreach (var ((x, z), floor) in floors)
            {
                // Each recorded floor equals the lowest floor of all the layers at that column.
                Assert.Equal(layers.Min(l => l.GetFloorY(x, z)), floor);
            }
            // A column left out of the floor map lies in a solid cluster: nothing in it is carved.
            Assert.All(first, cell => Assert.True(floors.ContainsKey((cell.Item1, cell.Item3))));

            // Generating the same column a second time must carve exactly the same cells, because
            // the layers are built from the world seed.
            Generate(100, 100);
            Assert.Equal(first, Air(100, 100));
        }

        [Fact]
        public void TheRecordedFloorsAreMergedWithWhatTheMapChunkHeld()
        {
            // One entry lies outside this chunk and one sits on its corner column with floor 1.
            // Both must survive generation.
            Program.Host.Server.World.GetMapChunk(101, 100).SetModdata(FractureLayer.FractureFloorMapKey, new Dictionary<(int, int), int> { [(1, 1)] = 50, [(3232, 3200)] = 1 });
            Generate(101, 100);
            var floors = Floors(101, 100);
            Assert.Equal(50, floors[(1, 1)]);
            Assert.Equal(1, floors[(3232, 3200)]);
            // More than the two seeded entries shows that generation added its own columns and did
            // not replace the map.
            Assert.True(floors.Count > 2);
        }

        [Fact]
        public void UnderTheOceanNothingIsCarved()
        {
            // At terrain height 90 no cell is air, yet floors are still recorded.
            Generate(102, 100, 90);
            Assert.Empty(Air(102, 100, 90));
            Assert.NotEmpty(Floors(102, 100));
        }

        [Fact]
        public void LiquidsMuddyGravelAndWavySandStopTheCarve()
        {
            Generate(103, 100);
            var carved = Air(103, 100);
            var layers = Layers();
            // Columns where the cell above the primary floor is carved by the primary layer alone.
            var columns = Floors(103, 100).Keys.Where(c =>
            {
                // A column is kept only when primary floor+1 is carved and every other layer's
                // floor lies above it. The stopper placed later can then only affect the primary
                // carve.
                int primary = layers[0].GetFloorY(c.Item1, c.Item2);
                return carved.Contains((c.Item1, primary + 1, c.Item2)) && layers.Skip(1).All(l => l.GetFloorY(c.Item1, c.Item2) > primary + 1);
            }).Take(3).ToArray();
            Assert.Equal(3, columns.Length);

            // Each stopper pairs a block code with the material it is given. Water is a liquid,
            // muddy gravel is gravel and wavy sand is sand.
            var stoppers = new[] { ("water-still-7", EnumBlockMaterial.Liquid), ("muddygravel", EnumBlockMaterial.Gravel), ("sandwavy-fine", EnumBlockMaterial.Sand) };
            for (int i = 0; i < 3; i++)
            {
                var (x, z) = columns[i];
                int floor = layers[0].GetFloorY(x, z);
                // Program.Place at a spare cell above the terrain supplies a block with the
                // requested material.
                var stopper = Program.Place(stoppers[i].Item1, new BlockPos(0, 201, 0), stoppers[i].Item2);
                // The stopper replaces the rock at the floor cell itself of the chosen column.
                Generate(103, 100, 110, new BlockPos(x, floor, z), stopper);
                Assert.Equal(stoppers[i].Item1, Ba.GetBlock(new BlockPos(x, floor, z)).Code.Path);
                // With the stopper in place, the cell above the floor that was air before stays
                // granite.
                Assert.Equal(Rock.Id, Ba.GetBlock(new BlockPos(x, floor + 1, z)).Id);
            }
        }
    }
}
