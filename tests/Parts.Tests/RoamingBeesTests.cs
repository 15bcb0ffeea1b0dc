/*
 * Tests the RoamingBees part together with the beehive (NorneRex) and plant registry (BeltaBex)
 * parts it works with: its config and commands, bee flights from hives and skeps to nearby
 * flowers, swarm hovering, travelling and scouting, and the global count of active bees. Flights
 * depend on game time, rainfall and the plant registry, so several tests shrink the hive radius,
 * raise the registry's BlocksPerTick so flowers are found within a few ticks, move game time
 * forward and set Rainfall to 0, restoring rain to 0.5 in finally. Each test works at its own
 * coordinates in the shared world and clears the hives it placed with block id 0.
 */
using ConfigLib;
using Newtonsoft.Json.Linq;
using RoamingBees;
using RoamingBees.Behaviors;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace Parts.Tests
{
    public class RoamingBeesTests
    {
        /// <summary>
        /// Not the beehive part's NorneRex.json, which Program seeded with older settings.
        /// </summary>
        private static string ConfigFile => Path.Combine(Program.DataPath, "ModConfig", "RoamingBees.json");
        private static IBlockAccessor Ba => Program.Host.Server.World.BlockAccessor;
        private static Block Get(string code) => Program.Host.Server.World.GetBlock(new AssetLocation(code));

        /// <summary>Game time moves to the next noon, when bees fly.</summary>
        private static void Noon()
        {
            var host = Program.Host;
            // Adds the hours up to the next 12:00: at 15:00 it adds (36 - 15) % 24 = 21, at 10:00
            // it adds 2, and at 12:00 it adds 0.
            host.StartHours += (36 - host.Server.World.Calendar.HourOfDay) % 24;
        }

        [Fact]
        public void TheConfigCommandsReadSetAndSaveTheSettings()
        {
            var host = Program.Host;
            // Default written at boot.
            Assert.Equal(200, (int)JObject.Parse(File.ReadAllText(ConfigFile))["MaxGlobalRoamingBees"]);
            try
            {
                // The reply echoes Name=value and the new value is in the saved file.
                Assert.Equal("MaxGlobalRoamingBees=500", host.RunCommand("/roamingbees MaxGlobalRoamingBees 500"));
                Assert.Equal(500, (int)JObject.Parse(File.ReadAllText(ConfigFile))["MaxGlobalRoamingBees"]);
                // A boolean echoes in .NET's capitalised form and reaches Config.Instance.
                Assert.Equal("ReceiveParticles=False", host.RunCommand(".roamingbees ReceiveParticles false"));
                Assert.False(Config.Instance.ReceiveParticles);
                // A change made through ConfigLib reaches Config.Instance as well.
                host.Server.ModLoader.GetModSystem<ConfigLibModSystem>().ChangeSetting("roamingbees", "MaxGlobalRoamingBees", 300);
                Assert.Equal(300, Config.Instance.MaxGlobalRoamingBees);
                // Nested settings are addressed as section then key.
                Assert.Equal("PlantReg BlocksPerTick=20", host.RunCommand("/roamingbees PlantReg BlocksPerTick 20"));
                Assert.Equal("debugpaths=1", host.RunCommand(".roamingbees debugpaths 1"));
                // Without a value the command reports the current one.
                Assert.Equal("debugpaths=1", host.RunCommand(".roamingbees debugpaths"));
            }
            finally
            {
                // Puts back the values the other tests expect.
                host.RunCommand(".roamingbees debugpaths 0");
                host.RunCommand(".roamingbees ReceiveParticles true");
                host.Server.ModLoader.GetModSystem<ConfigLibModSystem>().ChangeSetting("roamingbees", "MaxGlobalRoamingBees", 200);
            }
        }

        [Fact]
        public void BeesFlyFromAHiveToItsFlowersOnDryDaysAndStopWhenItIsRemoved()
        {
            var host = Program.Host;
            var pos = new BlockPos(800, 10, 700);
            // The beehive part's radius bounds which flowers count; the row below lies within 4
            // blocks.
            NorneRex.Config.Instance.BeehiveRadius = 4;
            host.Server.ModLoader.GetModSystem<BeltaBex.Common.PlantPositionRegistryModSystem2>().BlocksPerTick = 1000;
            // Four lupines at x offsets -2 to 1, two blocks south (z + 2) of the hive.
            for (int i = 0; i < 4; i++) Ba.SetBlock(Get("flower-lupine").Id, pos.AddCopy(i - 2, 0, 2));
            Ba.SetBlock(Get("nornerex:beehive-north").Id, pos);
            // setPopulation acts on the player's selected block, so the hive is selected first.
            host.Player.CurrentBlockSelection = new BlockSelection { Position = pos };
            host.RunCommand("/beehives setPopulation 30000");
            var bees = Ba.GetBlockEntity(pos).GetBehavior<BlockEntityBehaviorRoamingBees>();

            // Debug mode is on while the hive's placed-block info is read below.
            host.Server.World.EntityDebugMode = true;
            host.Rainfall = 0;
            try
            {
                Noon();
                // The weather is first read after 10 s; from then on a bee may leave at each try.
                host.Advance(40);
                Assert.True(bees.ActiveBeesCount > 0);
                Assert.Equal(4, bees.FlowerCount);
                // Particles counted on the client before and after one more second: flights keep
                // drawing.
                int drawn = host.Client.World.ParticlesSpawned;
                host.Advance(1);
                Assert.True(host.Client.World.ParticlesSpawned > drawn);
                Assert.Contains($"Roaming bees: {bees.ActiveBeesCount}", Ba.GetBlock(pos).GetPlacedBlockInfo(host.Server.World, pos, host.Player));

                // A client that asks late is sent the flights under way.
                var clientBees = host.Client.World.BlockAccessor.GetBlockEntity(pos).GetBehavior<BlockEntityBehaviorRoamingBees>();
                int seen = clientBees.ActiveBeesCount;
                // The request names the hive; the client behaviour's count rising shows the reply
                // added flights it hadn't seen.
                host.Client.Network.GetChannel("bee particle spawns").SendPacket(new RoamingBees.Particles.Catchup.BeeCatchupRequestPacket { HivePosition = pos });
                Assert.True(clientBees.ActiveBeesCount > seen);

                host.Rainfall = 0.5f;
                // Removing the hive takes exactly its own bees out of the mod system's global
                // count.
                int own = bees.ActiveBeesCount, flying = RoamingBeesModSystemBees();
                Ba.SetBlock(0, pos);
                Assert.Equal(flying - own, RoamingBeesModSystemBees());
            }
            finally
            {
                host.Rainfall = 0.5f;
                host.Server.World.EntityDebugMode = false;
            }
        }

        [Fact]
        public void AFlightVisitsEachListedPlantOnce()
        {
            var pos = new BlockPos(880, 10, 700);
            Ba.SetBlock(Get("flower-lupine").Id, pos.AddCopy(2, 0, 2));
            // Plant positions are relative to pos with half-block centres: (2.5, 0.5, 2.5) is the
            // lupine placed at offset (2, 0, 2).
            var plants = new List<System.Numerics.Vector3> { new(2.5f, 0.5f, 2.5f) };
            // Repeated twenty times so the range has to hold over many generated paths.
            for (int flight = 0; flight < 20; flight++)
            {
                // Each path starts at the centre of the hive's block with direction (0, 0, -1);
                // the point positions are relative to pos, as the floor checks below assume.
                var path = RoamingBees.Particles.BeePathGeneration.GeneratePath(Ba, pos, new(0.5f, 0.5f, 0.5f), new(0, 0, -1), plants);
                // One visit is 3 to 9 points at the plant.
                Assert.InRange(path.Count(p => Math.Floor(p.Position.X) == 2 && Math.Floor(p.Position.Z) == 2), 3, 9);
            }
            // Removes the lupine so later tests don't find it.
            Ba.SetBlock(0, pos.AddCopy(2, 0, 2));
        }

        [Fact]
        public void ASwarmHasBeesHoveringAtItsFace()
        {
            var host = Program.Host;
            var pos = new BlockPos(820, 10, 700);
            // The swarm block is set against a log on its north side.
            Program.Place("log-grown-oak-ud", pos.NorthCopy(), EnumBlockMaterial.Wood);
            Ba.SetBlock(Get("nornerex:beeswarm-north").Id, pos);
            var swarm = Ba.GetBlockEntity(pos).GetBehavior<BlockEntityBehaviorBeeSwarm>();
            // Twelve seconds of ticks before at least one bee must be hovering.
            host.Advance(12);
            Assert.True(swarm.ActiveHoveringCount > 0);
            Ba.SetBlock(0, pos);
        }

        [Fact]
        public void AFormingSwarmGetsTravellingBeesAndThenScouts()
        {
            var host = Program.Host;
            var pos = new BlockPos(840, 10, 760);
            // The empty hive is a candidate wherever near the wood the swarm settles.
            host.RunCommand("/beehives BeehiveRadius 8");
            host.Server.ModLoader.GetModSystem<BeltaBex.Common.PlantPositionRegistryModSystem2>().BlocksPerTick = 1000;
            // Twelve lupines in a 4x3 grid: x offsets i % 4 - 2 = -2 to 1, z offsets i / 4 + 1 = 1
            // to 3.
            for (int i = 0; i < 12; i++) Ba.SetBlock(Get("flower-lupine").Id, pos.AddCopy(i % 4 - 2, 0, i / 4 + 1));
            // A two-log trunk with leaves on top, four blocks north of pos.
            Program.Place("log-grown-oak-ud", pos.AddCopy(0, 0, -4), EnumBlockMaterial.Wood);
            Program.Place("log-grown-oak-ud", pos.AddCopy(0, 1, -4), EnumBlockMaterial.Wood);
            Program.Place("leaves-grown-oak", pos.AddCopy(0, 2, -4), EnumBlockMaterial.Leaves);
            // An empty hive three east and one north, and a full one of 40000 at pos.
            foreach (var (hive, population) in new[] { (pos.AddCopy(3, 0, -1), 0), (pos, 40000) })
            {
                Ba.SetBlock(Get("nornerex:beehive-north").Id, hive);
                host.Player.CurrentBlockSelection = new BlockSelection { Position = hive };
                host.RunCommand($"/beehives setPopulation {population}");
            }
            host.Advance(6);
            // Three days on and then to the next 09:00: from 15:00 that is 72 + (33 - 15) % 24 =
            // 90 hours.
            host.StartHours += 24 * 3 + (33 - host.Server.World.Calendar.HourOfDay) % 24;
            BlockEntityBehaviorBeeSwarm swarm = null;
            // Up to 60 ticks, each searching a 21x11x21 box around pos, 4851 blocks, for any block
            // entity with a swarm behaviour, since where the swarm settles isn't fixed.
            for (int i = 0; i < 60 && swarm == null; i++)
            {
                host.Advance(1);
                swarm = Enumerable.Range(-10, 21).SelectMany(x => Enumerable.Range(-5, 11).SelectMany(y => Enumerable.Range(-10, 21).Select(z => pos.AddCopy(x, y, z))))
                    .Select(p => Ba.GetBlockEntity(p)?.GetBehavior<BlockEntityBehaviorBeeSwarm>()).FirstOrDefault(b => b != null);
            }
            Assert.NotNull(swarm);
            for (int i = 0; i < 10; i++) host.Advance(1);
            // Ten ticks after it appears the swarm is still building, with travelling bees out.
            Assert.Equal(BeltaBex.Common.SwarmState.BuildingSwarm, swarm.SwarmState);
            Assert.True(swarm.ActiveTravelingCount > 0);

            // Built after its 3 hours, the swarm hangs out and sends scouts to the empty hive.
            host.StartHours += 3.5;
            // Up to 150 ticks until the first scout is out.
            for (int i = 0; i < 150 && swarm.ActiveScoutingCount == 0; i++) host.Advance(1);
            Assert.Equal(BeltaBex.Common.SwarmState.HangingOut, swarm.SwarmState);
            Assert.True(swarm.ActiveScoutingCount > 0);
        }

        [Fact]
        public void APopulatedGameSkepGetsRoamingBeesOnlyWhileTheSettingIsOn()
        {
            var host = Program.Host;
            NorneRex.Config.Instance.BeehiveRadius = 4;
            host.Server.ModLoader.GetModSystem<BeltaBex.Common.PlantPositionRegistryModSystem2>().BlocksPerTick = 1000;
            host.Rainfall = 0;
            try
            {
                foreach (bool enabled in new[] { true, false })
                {
                    // The enabled and disabled runs use separate spots 20 blocks apart.
                    var pos = new BlockPos(enabled ? 860 : 880, 10, 780);
                    host.RunCommand("/roamingbees EnableOnVanillaSkeps " + (enabled ? "true" : "false"));
                    // Four lupines in a column two blocks east, z offsets -2 to 1.
                    for (int i = 0; i < 4; i++) Ba.SetBlock(Get("flower-lupine").Id, pos.AddCopy(2, 0, i - 2));
                    // The base game's populated reed skep, facing east.
                    Ba.SetBlock(Get("skep-reed-populated-east").Id, pos);
                    var bees = Ba.GetBlockEntity(pos).GetBehavior<BlockEntityBehaviorRoamingBees>();
                    Noon();
                    // Up to 20 steps of five seconds, ending at the first active bee; in the
                    // disabled run all 100 seconds pass and the count must still be 0.
                    for (int i = 0; i < 20 && bees.ActiveBeesCount == 0; i++) host.Advance(5);
                    Assert.Equal(enabled, bees.ActiveBeesCount > 0);
                    Ba.SetBlock(0, pos);
                }
            }
            finally
            {
                host.RunCommand("/roamingbees EnableOnVanillaSkeps true");
                host.Rainfall = 0.5f;
            }
        }

        /// <summary>
        /// Bees counted over all hives by the mod system, used to check that removing a hive takes
        /// away only its own.
        /// </summary>
        private static int RoamingBeesModSystemBees() => Program.Host.Server.ModLoader.GetModSystem<RoamingBeesModSystem>().GlobalActiveBees;
    }
}
