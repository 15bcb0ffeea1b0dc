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
        private static string ConfigFile => Path.Combine(Program.DataPath, "ModConfig", "RoamingBees.json");
        private static IBlockAccessor Ba => Program.Host.Server.World.BlockAccessor;
        private static Block Get(string code) => Program.Host.Server.World.GetBlock(new AssetLocation(code));

        /// <summary>Game time moves to the next noon, when bees fly.</summary>
        private static void Noon()
        {
            var host = Program.Host;
            host.StartHours += (36 - host.Server.World.Calendar.HourOfDay) % 24;
        }

        [Fact]
        public void TheConfigCommandsReadSetAndSaveTheSettings()
        {
            var host = Program.Host;
            Assert.Equal(200, (int)JObject.Parse(File.ReadAllText(ConfigFile))["MaxGlobalRoamingBees"]);
            try
            {
                Assert.Equal("MaxGlobalRoamingBees=500", host.RunCommand("/roamingbees MaxGlobalRoamingBees 500"));
                Assert.Equal(500, (int)JObject.Parse(File.ReadAllText(ConfigFile))["MaxGlobalRoamingBees"]);
                Assert.Equal("ReceiveParticles=False", host.RunCommand(".roamingbees ReceiveParticles false"));
                Assert.False(Config.Instance.ReceiveParticles);
                host.Server.ModLoader.GetModSystem<ConfigLibModSystem>().ChangeSetting("roamingbees", "MaxGlobalRoamingBees", 300);
                Assert.Equal(300, Config.Instance.MaxGlobalRoamingBees);
                Assert.Equal("PlantReg BlocksPerTick=20", host.RunCommand("/roamingbees PlantReg BlocksPerTick 20"));
                Assert.Equal("debugpaths=1", host.RunCommand(".roamingbees debugpaths 1"));
                Assert.Equal("debugpaths=1", host.RunCommand(".roamingbees debugpaths"));
            }
            finally
            {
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
            NorneRex.Config.Instance.BeehiveRadius = 4;
            host.Server.ModLoader.GetModSystem<BeltaBex.Common.PlantPositionRegistryModSystem2>().BlocksPerTick = 1000;
            for (int i = 0; i < 4; i++) Ba.SetBlock(Get("flower-lupine").Id, pos.AddCopy(i - 2, 0, 2));
            Ba.SetBlock(Get("nornerex:beehive-north").Id, pos);
            host.Player.CurrentBlockSelection = new BlockSelection { Position = pos };
            host.RunCommand("/beehives setPopulation 30000");
            var bees = Ba.GetBlockEntity(pos).GetBehavior<BlockEntityBehaviorRoamingBees>();

            host.Server.World.EntityDebugMode = true;
            host.Rainfall = 0;
            try
            {
                Noon();
                // The weather is first read after 10 s; from then on a bee may leave at each try.
                host.Advance(40);
                Assert.True(bees.ActiveBeesCount > 0);
                Assert.Equal(4, bees.FlowerCount);
                int drawn = host.Client.World.ParticlesSpawned;
                host.Advance(1);
                Assert.True(host.Client.World.ParticlesSpawned > drawn);
                Assert.Contains($"Roaming bees: {bees.ActiveBeesCount}", Ba.GetBlock(pos).GetPlacedBlockInfo(host.Server.World, pos, host.Player));

                // A client that asks late is sent the flights under way.
                var clientBees = host.Client.World.BlockAccessor.GetBlockEntity(pos).GetBehavior<BlockEntityBehaviorRoamingBees>();
                int seen = clientBees.ActiveBeesCount;
                host.Client.Network.GetChannel("bee particle spawns").SendPacket(new RoamingBees.Particles.Catchup.BeeCatchupRequestPacket { HivePosition = pos });
                Assert.True(clientBees.ActiveBeesCount > seen);

                host.Rainfall = 0.5f;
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
        public void ASwarmHasBeesHoveringAtItsFace()
        {
            var host = Program.Host;
            var pos = new BlockPos(820, 10, 700);
            Program.Place("log-grown-oak-ud", pos.NorthCopy(), EnumBlockMaterial.Wood);
            Ba.SetBlock(Get("nornerex:beeswarm-north").Id, pos);
            var swarm = Ba.GetBlockEntity(pos).GetBehavior<BlockEntityBehaviorBeeSwarm>();
            host.Advance(12);
            Assert.True(swarm.ActiveHoveringCount > 0);
            Ba.SetBlock(0, pos);
        }

        private static int RoamingBeesModSystemBees() => Program.Host.Server.ModLoader.GetModSystem<RoamingBeesModSystem>().GlobalActiveBees;
    }
}
